// The start: does the host's part and no more. It loads the plug-ins through the stand-in host,
// makes the one host call that the command line names and prints the result.
using System.Reflection;
using System.Text.Json;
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
                                                the application status that the registered providers give";

string[] pluginAssemblies = { "Plugins.CustomTitle", "Plugins.Brave" };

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
foreach (var name in pluginAssemblies)
    host.Load(Assembly.Load(name));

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

    default:
        Console.Error.WriteLine(Usage);
        return 2;
}

static object ToValue(JsonElement value) => value.ValueKind switch
{
    JsonValueKind.True => true,
    JsonValueKind.False => false,
    JsonValueKind.Number => value.GetDouble(),
    JsonValueKind.Null => null,
    _ => value.ToString()
};
