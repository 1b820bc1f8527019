// Stand-in for the host: its shared helpers (file access with retries, a bounded cache, the clock).
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs <paramref name="action"/>, trying again a few times while the file is busy.</summary>
        public static void PerformIOActionWithRetry(Action action, int retries = 5)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retries)
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    using Finkit.ManicTime.Shared.TimeProviders;

    /// <summary>A cache that keeps the most recently used values, at most <c>capacity</c> of them, each for a limited time.</summary>
    public class LruCache<TKey, TValue>
    {
        readonly object _lock = new object();
        readonly int? _capacity;
        readonly TimeSpan? _valueExpirationTime;
        readonly LinkedList<(TKey key, TValue value, DateTimeOffset added)> _order = new();
        readonly Dictionary<TKey, LinkedListNode<(TKey key, TValue value, DateTimeOffset added)>> _nodes = new();

        public LruCache(int? capacity, TimeSpan? valueExpirationTime)
        {
            _capacity = capacity;
            _valueExpirationTime = valueExpirationTime;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_lock)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                if (_valueExpirationTime != null && node.Value.added + _valueExpirationTime.Value < Clock.System.Now)
                {
                    Remove(node);
                    return default;
                }
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_lock)
            {
                if (_nodes.TryGetValue(key, out var existing))
                    Remove(existing);
                _nodes[key] = _order.AddFirst((key, value, Clock.System.Now));
                if (_capacity != null && _order.Count > _capacity.Value)
                    Remove(_order.Last);
            }
        }

        void Remove(LinkedListNode<(TKey key, TValue value, DateTimeOffset added)> node)
        {
            _order.Remove(node);
            _nodes.Remove(node.Value.key);
        }
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        public static Clock System { get; } = new Clock();

        public DateTimeOffset Now => DateTimeOffset.Now;

        public DateTime DateTimeToday() => DateTime.Today;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
    }
}
