// Stand-in for the host: its application settings, a set of named values with the data folder,
// read as snapshots and followed by subscribers.
using System.Globalization;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);

        string DataDir();
    }

    public class GlobalAppSettings
    {
        readonly object _lock = new object();
        readonly string _dataDir;
        Dictionary<string, object> _values;
        event Action<IGlobalAppSettingsSnapshot> _changed;

        public GlobalAppSettings(string dataDir, IDictionary<string, object> values = null)
        {
            _dataDir = dataDir;
            _values = new Dictionary<string, object>(values ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_lock)
            {
                return new Snapshot(_dataDir, new Dictionary<string, object>(_values, StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>Calls <paramref name="onChanged"/> with each new snapshot until the result is disposed; a failing subscriber does not stop the others.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    Logging.ApplicationLog.WriteError(ex);
                }
            };
            _changed += safe;
            return new Subscription(() => _changed -= safe);
        }

        public void Set(string name, object value)
        {
            lock (_lock)
            {
                _values = new Dictionary<string, object>(_values, StringComparer.OrdinalIgnoreCase) { [name] = value };
            }
            _changed?.Invoke(GetSnapshot());
        }

        class Snapshot : IGlobalAppSettingsSnapshot
        {
            readonly string _dataDir;
            readonly Dictionary<string, object> _values;

            public Snapshot(string dataDir, Dictionary<string, object> values)
            {
                _dataDir = dataDir;
                _values = values;
            }

            public string DataDir() => _dataDir;

            public T Get<T>(string name)
            {
                if (!_values.TryGetValue(name, out var value) || value == null)
                    return default;
                if (value is T typed)
                    return typed;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(TimeSpan))
                    return (T)(object)TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }

        class Subscription : IDisposable
        {
            readonly Action _dispose;

            public Subscription(Action dispose) => _dispose = dispose;

            public void Dispose() => _dispose();
        }
    }
}
