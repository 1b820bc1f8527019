// Stand-in for the host: its shared helpers (file access with retries, a bounded cache, the clock,
// work off the caller's thread, colours, dates, collections, activity descriptions).
using System.Globalization;
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    /// <summary>Colours as the host keeps them: RGB 0xRRGGBB, or ARGB 0xAARRGGBB, from "#RRGGBB" text.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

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

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    /// <summary>What reports and tooltips show of a plug-in's activity: its name, and the description where that adds to it.</summary>
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || (displayName ?? "").Contains(description)
                ? displayName
                : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || (displayName ?? "").Contains(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour (RGB) picked by the text, the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            int hash = 17;
            foreach (var c in text ?? "")
                hash = unchecked(hash * 31 + c);
            return hash & 0xFFFFFF;
        }
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running instance of a COM server. There is no COM here: it fails as where the server is not running.</summary>
        public static object GetActiveObject(string progId) =>
            throw new System.Runtime.InteropServices.COMException($"{progId} is not running (operation unavailable)", unchecked((int)0x800401E3));
    }
}
