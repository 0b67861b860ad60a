// Stand-in of the host program: the shared helpers the plug-ins call, computing what their names
// say (day-start shift arithmetic, colour packing, retries, caching, URL parsing, logging).
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"log error: {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string message) => Console.Error.WriteLine("info: " + message);
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new() { MissingMemberHandling = MissingMemberHandling.Ignore };
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class TimeExtensions
    {
        /// <summary>An unspecified time is taken as local time.</summary>
        public static DateTimeOffset ToDateTimeOffset(this DateTime time) =>
            new(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Local) : time);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>The time of day at which a day starts for the user.</summary>
    public class DayStartShift
    {
        public DayStartShift(TimeSpan shift) => Shift = shift;

        public TimeSpan Shift { get; }
        public int StartHour => Shift.Hours;
        public int StartMinute => Shift.Minutes;
        public int StartSecond => Shift.Seconds;

        /// <summary>Length of the given day from its start to the next day's start, in local time.</summary>
        public int GetDurationInSeconds(DateTime day)
        {
            var start = DateTime.SpecifyKind(day.Date + Shift, DateTimeKind.Local);
            return (int)(start.AddDays(1).ToUniversalTime() - start.ToUniversalTime()).TotalSeconds;
        }
    }

    public class AppSettingsSnapshot
    {
        private readonly TimeSpan dayStartShift;

        public AppSettingsSnapshot(TimeSpan dayStartShift) => this.dayStartShift = dayStartShift;

        public TimeSpan GetDayStartShift() => dayStartShift;
    }

    public class GlobalAppSettings
    {
        public GlobalAppSettings(TimeSpan dayStartShift = default) => DayStartShift = new DayStartShift(dayStartShift);

        public DayStartShift DayStartShift { get; }

        /// <summary>Today, as the user's day.</summary>
        public DateTime Day => (Clock.Now() - DayStartShift.Shift).Date;

        public AppSettingsSnapshot GetSnapshot(object user = null, bool refresh = false) => new(DayStartShift.Shift);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DateTimeHelper
    {
        /// <summary>A day packed as yyyyMMdd, starting at the shift.</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            new DateTime(day / 10000, day / 100 % 100, day % 100) + dayStartShift;

        /// <summary>The day a time belongs to when days start at the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The start of the given day moved by the shift.</summary>
        public static DateTime GetShiftedTime(this DateTime day, TimeSpan dayStartShift) => day.Date + dayStartShift;

        /// <summary>The calendar day of a time that carries no shift (all-day items).</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    using Finkit.ManicTime.Shared.Logging;

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>"#rrggbb" to a packed RGB value.</summary>
        public static int ToRgb(this string hex) => Convert.ToInt32(hex.TrimStart('#'), 16) & 0xFFFFFF;

        /// <summary>"#rrggbb" to a packed opaque ARGB value.</summary>
        public static int ToArgb(this string hex) => unchecked((int)0xFF000000) | hex.ToRgb();
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same name always gives the same colour.</summary>
        public static int GetRandomColor(string name)
        {
            uint hash = 2166136261;
            foreach (var c in name ?? "")
                hash = (hash ^ c) * 16777619;
            return ColorHelper.RgbValuesToColor((byte)(hash >> 16), (byte)(hash >> 8), (byte)hash);
        }
    }

    public static class ThreadHelper
    {
        private static int running;

        /// <summary>Work items queued and not yet finished.</summary>
        public static int Running => Volatile.Read(ref running);

        public static void QueueUserWorkItem(Action action)
        {
            Interlocked.Increment(ref running);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { action(); }
                catch (Exception ex) { ApplicationLog.WriteError(ex); }
                finally { Interlocked.Decrement(ref running); }
            });
        }
    }

    public static class IOHelper
    {
        /// <summary>Retries an action that fails with an I/O error, such as a file still being written.</summary>
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class UrlHelper
    {
        private static readonly Regex UrlPattern = new(@"\b[a-z][a-z0-9+.-]*://[^\s""'<>]+", RegexOptions.IgnoreCase);

        /// <summary>The first absolute URL in the text, or the text itself when it is a bare host and path; else null.</summary>
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var match = UrlPattern.Match(text);
            var candidate = match.Success ? match.Value : text.Trim();
            if (!match.Success && (candidate.Contains(' ') || !candidate.Contains('.')))
                return null;
            return Uri.TryCreate(match.Success ? candidate : "http://" + candidate, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    /// <summary>A cache that keeps at most capacity entries, dropping the least recently used, and
    /// forgets entries older than the expiry (counted from the last use when sliding).</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int capacity;
        private readonly TimeSpan? expiry;
        private readonly Func<DateTime> now;
        private readonly Action<TKey, TValue> onRemoved;
        private readonly bool sliding;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Stamp)>> map;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Stamp)> order = new();

        public LruCache(int? capacity, TimeSpan? expiry, IEqualityComparer<TKey> comparer, Func<DateTime> now,
            Action<TKey, TValue> onRemoved, bool slidingExpiration)
        {
            this.capacity = capacity ?? int.MaxValue;
            this.expiry = expiry;
            this.now = now ?? (() => DateTime.UtcNow);
            this.onRemoved = onRemoved;
            sliding = slidingExpiration;
            map = new Dictionary<TKey, LinkedListNode<(TKey, TValue, DateTime)>>(comparer);
        }

        public TValue this[TKey key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();
            set
            {
                lock (order)
                {
                    Remove(key);
                    map[key] = order.AddFirst((key, value, now()));
                    while (map.Count > capacity)
                        Remove(order.Last!.Value.Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key) => TryGetValue(key, out var value) ? value : default;

        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default;
            if (key == null)
                return false;
            lock (order)
            {
                if (!map.TryGetValue(key, out var node))
                    return false;
                if (expiry.HasValue && now() - node.Value.Stamp > expiry.Value)
                {
                    Remove(key);
                    return false;
                }
                order.Remove(node);
                node.Value = (key, node.Value.Value, sliding ? now() : node.Value.Stamp);
                order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        private void Remove(TKey key)
        {
            if (!map.Remove(key, out var node))
                return;
            order.Remove(node);
            onRemoved?.Invoke(key, node.Value.Value);
        }
    }
}
