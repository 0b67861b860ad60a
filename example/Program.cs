// The example host: loads the six plug-ins as the host program does (through stubs/Host) and runs
// one command: plugins, dayview, activities or track.
using System.Globalization;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

var arguments = args.ToList();
var dataDir = "data";
var dataIndex = arguments.IndexOf("--data");
// "--data" may stand anywhere and is taken out before the command is read. Only its first
// occurrence counts. Without a following value it stays in the arguments and fails the count
// checks below.
if (dataIndex >= 0 && dataIndex + 1 < arguments.Count)
{
    dataDir = arguments[dataIndex + 1];
    arguments.RemoveRange(dataIndex, 2);
}

if (arguments.Count == 0)
{
    Console.Error.WriteLine("usage: example plugins | dayview <timeline.json> <from> <to> | activities <timeline.json> <yyyyMMdd> <yyyyMMdd> | track  [--data DIR]");
    // The exit codes are 2 for usage, 1 for a failed command and 0 for success.
    return 2;
}

using var host = new PluginHost(Path.GetFullPath(dataDir));
foreach (var plugin in new[]
         {
             "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar",
             "Plugins.Acrobat", "Plugins.CustomTitle", "Plugins.Socket"
         })
    host.Load(plugin);

switch (arguments[0])
{
    case "plugins":
        var registries = host.Registries;
        foreach (var type in registries.TimelineTypes.Values)
            Console.WriteLine($"timeline type: {type.TypeName} ({type.Spec.Name})");
        foreach (var sourceType in registries.SourceTypes.Values)
            Console.WriteLine($"source type: {sourceType.Name}");
        foreach (var (name, loader) in registries.DayViewLoaders)
            Console.WriteLine($"day-view loader: {name} -> {loader.GetType().Name}");
        foreach (var (name, fetcher) in registries.ActivityFetchers)
            Console.WriteLine($"activity fetcher: {name} -> {fetcher.GetType().Name}");
        foreach (var name in registries.Wizards.Keys)
            Console.WriteLine($"wizard: {name}");
        foreach (var retreiver in host.DocumentRetreivers)
            Console.WriteLine($"document retriever: {retreiver.GetType().FullName}");
        foreach (var provider in host.StatusProviders)
            Console.WriteLine($"status provider: {provider.GetType().FullName}");
        foreach (var (plugin, error) in host.Failures)
            Console.WriteLine($"failed to load: {plugin}: {error.GetType().Name}: {error.Message}");
        return 0;

    // The "when" guards send a wrong argument count to the default case.
    case "dayview" when arguments.Count == 4:
    {
        var timeline = ReadTimeline(arguments[1]);
        // ReadTimeline uses the type name as the source type name too. A type with no registered
        // loader throws KeyNotFoundException here.
        var loader = host.Registries.DayViewLoaders[timeline.SourceTypeName];
        var reported = 0;
        loader.BeginLoad(new Dictionary<Timeline, object> { { timeline, null } },
            DateTime.Parse(arguments[2], CultureInfo.InvariantCulture), DateTime.Parse(arguments[3], CultureInfo.InvariantCulture),
            (results, error) =>
            {
                if (error != null)
                    Console.WriteLine($"error: {error.GetType().Name}: {error.Message.Split('\n')[0]}");
                // A timeline that produced no result has a null entry, which is skipped.
                foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
                    Console.WriteLine(Format(activity));
                Interlocked.Increment(ref reported);
            });
        // The loader reports on a worker thread; one that ends without reporting has logged why.
        while (Volatile.Read(ref reported) == 0 && ThreadHelper.Running > 0)
            Thread.Sleep(20);
        if (reported == 0)
            Console.WriteLine("no result: the loader ended without reporting");
        return reported > 0 ? 0 : 1;
    }

    case "activities" when arguments.Count == 4:
    {
        var timeline = ReadTimeline(arguments[1]);
        var fetcher = host.Registries.ActivityFetchers[timeline.SourceTypeName];
        try
        {
            // The dates are yyyyMMdd numbers, such as 20240131. Non-numeric text throws
            // FormatException, which the catch prints.
            foreach (var activity in fetcher.Enumerate(timeline, int.Parse(arguments[2]), int.Parse(arguments[3]), null, false))
                Console.WriteLine(Format(activity) + "\t[" + string.Join(", ", activity.Tags.Select(t => t.Value)) + "]");
        }
        catch (Exception error)
        {
            // The service's response follows the message's first line, so all its lines are kept on one.
            Console.WriteLine($"error: {error.GetType().Name}: {string.Join(" ", error.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries))}");
            return 1;
        }
        return 0;
    }

    case "track":
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var fields = line.Split('\t');
            // A line needs at least three tab-separated fields. Extra fields are ignored, so a
            // title containing a tab is cut at that tab.
            if (fields.Length < 3 || !int.TryParse(fields[1], out var processId))
            {
                Console.WriteLine("expected: process<TAB>pid<TAB>window title");
                continue;
            }

            var application = new ApplicationInfo { ProcessName = fields[0], ProcessId = processId, WindowTitle = fields[2] };
            // Select is lazy, so retrievers are asked in order and the first non-null document
            // stops the search. The same holds for status providers below.
            var document = host.DocumentRetreivers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
            var process = new ActiveProcess { ProcessName = fields[0], ProcessId = processId };
            var status = host.StatusProviders.Select(p => p.GetApplicationStatus(process, IntPtr.Zero)).FirstOrDefault(s => s != null);
            Console.WriteLine(document == null
                ? "no document"
                : $"document: {document.DocumentName}\tgroup: {document.DocumentGroupName}\ttype: {document.DocumentType}");
            Console.WriteLine("status: " + (status?.ToString() ?? "none"));
        }
        return 0;

    default:
        Console.Error.WriteLine("unknown command or wrong arguments: " + string.Join(" ", arguments));
        return 2;
}

// A timeline as the user added it: created through the registered factory, with its stored properties.
Timeline ReadTimeline(string path)
{
    var json = JObject.Parse(File.ReadAllText(path));
    var typeName = (string)json["typeName"];
    var timeline = host.Registries.Create(typeName, typeName);
    // The fixed Id 1 is enough because each run reads only one timeline.
    timeline.Id = 1;
    timeline.DisplayName = (string)json["displayName"];
    // A missing "properties" object leaves the timeline without stored properties. Values are
    // stored as JSON tokens.
    foreach (var property in (JObject)json["properties"] ?? new JObject())
        timeline.Properties[property.Key] = property.Value;
    return timeline;
}

// The group colour prints as six hex digits. Without a group, the name is blank and only "#" is
// printed.
static string Format(Activity activity) =>
    $"{activity.StartTime:yyyy-MM-dd HH:mm zzz}\t{activity.EndTime:yyyy-MM-dd HH:mm zzz}\t{activity.Group?.DisplayName} #{activity.Group?.Color:x6}\t{activity.DisplayName}";
