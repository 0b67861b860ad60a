// Stand-in of the host program: the timeline, activity and registry API that the plug-ins use
// (only the members they call).
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Tags
{
    public class Tag
    {
        /// <summary>A pattern the activity fetchers match against an activity's name.</summary>
        public string Value { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public DateTimeOffset Time { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Tags;

    public class Activity
    {
        public string DisplayName { get; set; }
        /// <summary>The same value as DisplayName under its other name.</summary>
        public string Title { get => DisplayName; set => DisplayName = value; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string SourceId { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public bool IsActive { get; set; }
        public Group Group { get; set; }
        public List<Tag> Tags { get; } = new();
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    public class TimelineType
    {
        public TimelineType(PluginSpec spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public Func<string> GetDefaultDisplayName { get; }
        public bool AllowMultipleInstances { get; private set; } = true;

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        /// <summary>Set once the host has stored the timeline.</summary>
        public long? Id { get; set; }
        public bool HasPrimaryKey => Id.HasValue;
        public long Timestamp { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName?.Invoke(this);
            set => displayName = value;
        }
        public string AlphaNumericName => DisplayName;

        /// <summary>Settings of the timeline, keyed by name; stored values may be JSON.</summary>
        public Dictionary<string, object> Properties { get; } = new();

        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            return (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string typeName, Func<Finkit.ManicTime.Plugins.Activities.Activity> factory);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Timelines;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object state)
        {
            Activities = activities;
            Folders = folders;
            State = state;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object State { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Timelines;

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Client.Views.DayView;

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int sortWeight)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            SortWeight = sortWeight;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int SortWeight { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }
}
