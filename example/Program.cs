// The start: does the host's part and no more. It loads the plug-ins through the stand-in host,
// makes the one host call that the command line names and prints the result.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

const string Usage = @"usage: example [--root <folder>] [--settings <file.json>] [--set <name>=<value>]... [--desktop <file.json>] <verb> ...
  plugins                                       what each loaded plug-in registered
  document <process> <window title> [<window handle> <process id>]
                                                the document that the registered retrievers give
  status <process> <major version> <window handle>
                                                the application status that the registered providers give
  dayview <timeline file> <from> <to>           the day view that the loader registered for the timeline's type gives
  activities <timeline file> <first day> <last day>
                                                the activities that the fetcher registered for the timeline's type gives";

string[] pluginAssemblies = { "Plugins.CustomTitle", "Plugins.Brave", "ClientPlugins.Timelines.ExchangeCalendar",
    "ClientPlugins.Timelines.GoogleCalendar",
    "ClientPlugins.Timelines.OutlookCalendar" };

var root = Path.Combine(Environment.CurrentDirectory, "host");
var settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
var rest = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--root" && i + 1 < args.Length)
        root = args[++i];
    else if (args[i] == "--settings" && i + 1 < args.Length)
        foreach (var property in JsonDocument.Parse(File.ReadAllText(args[++i])).RootElement.EnumerateObject())
            settings[property.Name] = ToValue(property.Value);
    else if (args[i] == "--desktop" && i + 1 < args.Length)
        UIAComWrapper.Desktop.Load(args[++i]);
    else if (args[i] == "--set" && i + 1 < args.Length && args[i + 1].Contains('='))
    {
        var pair = args[++i].Split('=', 2);
        settings[pair[0]] = bool.TryParse(pair[1], out var flag) ? flag : pair[1];
    }
    else
        rest.Add(args[i]);
}

if (rest.Count == 0)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

using var host = new PluginHost(root, settings);
var registered = new Dictionary<string, List<string>>();
foreach (var name in pluginAssemblies)
{
    var before = Registrations().ToHashSet();
    host.Load(Assembly.Load(name));
    registered[name] = Registrations().Where(r => !before.Contains(r)).ToList();
}

switch (rest[0])
{
    case "plugins":
        foreach (var plugin in host.Plugins)
        {
            Console.WriteLine(plugin.Name);
            foreach (var instance in plugin.Plugins)
                Console.WriteLine($"  plugin: {instance.GetType().FullName}");
            foreach (var retriever in plugin.Services.GetServices<IDocumentRetreiver>())
                Console.WriteLine($"  document retriever: {retriever.GetType().FullName} (call order {retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder})");
            foreach (var retriever in plugin.Services.GetServices<IAutomationDocumentRetreiver>())
                Console.WriteLine($"  automation document retriever: {retriever.GetType().FullName}");
            foreach (var provider in plugin.Services.GetServices<IApplicationStatusProvider>())
                Console.WriteLine($"  application status provider: {provider.GetType().FullName}");
            foreach (var registration in registered[plugin.Name])
                Console.WriteLine("  " + registration);
        }
        return 0;

    case "document" when rest.Count is 3 or 5:
        var application = new ApplicationInfo
        {
            ProcessName = rest[1],
            WindowTitle = rest[2],
            WindowHandle = rest.Count == 5 ? new IntPtr(long.Parse(rest[3])) : IntPtr.Zero,
            ProcessId = rest.Count == 5 ? int.Parse(rest[4]) : 0
        };
        var document = host.GetDocument(application);
        Console.WriteLine(document == null
            ? "no document"
            : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
        return 0;

    case "status" when rest.Count == 4:
        var status = host.GetApplicationStatus(
            new ActiveProcess { ProcessName = rest[1], ProductMajorPart = int.Parse(rest[2]) }, (nint)long.Parse(rest[3]));
        Console.WriteLine(status?.ToString() ?? "no status");
        return 0;

    case "dayview" when rest.Count == 4:
    case "activities" when rest.Count == 4:
        var timeline = LoadTimeline(rest[1]);
        var from = DateTime.Parse(rest[2], CultureInfo.InvariantCulture);
        var to = DateTime.Parse(rest[3], CultureInfo.InvariantCulture);
        try
        {
            var activities = rest[0] == "dayview"
                ? host.LoadDayView(timeline, from, to).Activities
                : host.FetchActivities(timeline, from, to).ToArray();
            foreach (var activity in activities)
                Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm}  {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName}  " +
                                  $"[{activity.Group?.DisplayName} #{activity.Group?.Color:X6}]{(activity.IsActive ? "" : "  inactive")}");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.GetBaseException().Message);
            return 1;
        }

    default:
        Console.Error.WriteLine(Usage);
        return 2;
}

// what the host's registries hold
IEnumerable<string> Registrations() =>
    host.TimelineTypes.TimelineTypes.Keys.Select(k => "timeline type: " + k)
        .Concat(host.TimelineTypes.TimelineFactories.Keys.Select(k => "timeline factory: " + k))
        .Concat(host.TimelineTypes.EntityFactories.Keys.Select(k => "activity type: " + k))
        .Concat(host.SourceTypes.SourceTypes.Values.Select(t => $"source type: {t.Name} (icon {t.Icon32Path})"))
        .Concat(host.SourceTypes.AddTimelineViewModelFactories.Keys.Select(k => "add-timeline wizard: " + k))
        .Concat(host.SourceTypes.DayViewLoaders.Select(l => $"day view loader: {l.Key} ({l.Value.GetType().FullName})"))
        .Concat(host.SourceTypes.ActivityFetchers.Select(f => $"activity fetcher: {f.Key} ({f.Value.GetType().FullName})"));

// a timeline file: { "type": "...", "displayName": "...", "properties": { ... } }, made by the factory registered for its type
Timeline LoadTimeline(string path)
{
    using var file = JsonDocument.Parse(File.ReadAllText(path));
    var type = file.RootElement.GetProperty("type").GetString();
    var timeline = host.TimelineTypes.Create(type, type);
    if (file.RootElement.TryGetProperty("displayName", out var displayName))
        timeline.DisplayName = displayName.GetString();
    if (file.RootElement.TryGetProperty("timelineKey", out var timelineKey))
        timeline.TimelineKey = timelineKey.GetString();
    foreach (var property in file.RootElement.GetProperty("properties").EnumerateObject())
        timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
    return timeline;
}

static object ToValue(JsonElement value) => value.ValueKind switch
{
    JsonValueKind.True => true,
    JsonValueKind.False => false,
    JsonValueKind.Number => value.GetDouble(),
    JsonValueKind.Null => null,
    _ => value.ToString()
};
