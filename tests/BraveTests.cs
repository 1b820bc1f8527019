using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Brave;
using Plugins.Common;
using UIAComWrapper;
using Xunit;

namespace Tests;

public class BraveTests : PluginHostTest
{
    static readonly string[] AddressBarPath = { "Pane", "Pane", "Pane", "Pane", "Pane", "ToolBar", "Pane", "Group" };

    public BraveTests() : base(typeof(Brave142Automation).Assembly)
    {
    }

    static string Node(string controlType, string children = "", string extra = "") =>
        $"{{\"controlType\":\"{controlType}\"{extra},\"children\":[{children}]}}";

    static string Chain(string leaf, params string[] controlTypes) =>
        controlTypes.Reverse().Aggregate(leaf, (inner, controlType) => Node(controlType, inner));

    static string Window(int handle, string title, string children = "") =>
        $"{{\"handle\":{handle},\"className\":\"Chrome_WidgetWin_1\",\"name\":\"{title}\",\"children\":[{children}]}}";

    void LoadDesktop(params string[] windows)
    {
        var path = Path.Combine(root, "desktop.json");
        File.WriteAllText(path, "[" + string.Join(",", windows) + "]");
        Desktop.Load(path);
    }

    ApplicationStatus? Status(int window, string process = "brave", int version = 100) =>
        host.GetApplicationStatus(new ActiveProcess { ProcessName = process, ProductMajorPart = version }, window);

    [Fact]
    public void Status_ExplicitWhereTitleWasSetExplicitly_ElseInferred()
    {
        LoadDesktop(Window(1, "Example Domain - Brave"), Window(2, "Example Domain"));
        Assert.Equal(ApplicationStatus.Explicit, Status(1));
        Assert.Equal(ApplicationStatus.Inferred, Status(2));
    }

    [Fact]
    public void Document_IsActiveTabUrl_HostAsGroup()
    {
        LoadDesktop(Window(3, "Example", Chain(Node("Edit", extra: ",\"value\":\"example.com/docs?id=7\""), AddressBarPath)));
        var document = host.GetDocument(new ApplicationInfo { ProcessName = "brave", WindowTitle = "Example", WindowHandle = 3 });
        Assert.Equal(("example.com", "https://example.com/docs?id=7", "Web"),
            (document.DocumentGroupName, document.DocumentName, document.DocumentType));
    }

    [Fact]
    public void Status_NoneForOtherProcessOrBrave110AndLater()
    {
        LoadDesktop(Window(1, "Example Domain - Brave"));
        Assert.Null(Status(1, process: "chrome"));
        Assert.Null(Status(1, version: 110));
    }

    [Theory]
    [InlineData("Chrome_WidgetWin_1 Поиск", ApplicationStatus.Explicit)]
    [InlineData("Chrome_WidgetWin_1 動画", ApplicationStatus.Inferred)]
    [InlineData("Chrome_WidgetWin_1 Page 2", ApplicationStatus.Inferred)]
    public void Status_TitleStartingWithWindowClass(string title, ApplicationStatus expected)
    {
        LoadDesktop(Window(1, title));
        Assert.Equal(expected, Status(1));
    }

    [Fact]
    public void Status_StandaloneAppFoundByItsCloseButton()
    {
        var closeButton = Chain(Node("Button", extra: ",\"name\":\"Закрыть\""), "Pane", "Pane", "Pane");
        var otherButton = Chain(Node("Button", extra: ",\"name\":\"Other\""), "Pane", "Pane", "Pane");
        LoadDesktop(Window(1, "Chrome_WidgetWin_1 My App - Brave", otherButton + "," + closeButton),
            Window(2, "Chrome_WidgetWin_1 Поиск", closeButton));
        Assert.Equal(ApplicationStatus.Explicit, Status(1));
        Assert.Equal(ApplicationStatus.Inferred, Status(2));
    }

    [Fact]
    public void Path_BreaksOnMissingLevelOrEmptyChildren()
    {
        var edit = Node("Edit", extra: ",\"value\":\"example.com\"");
        LoadDesktop(Window(1, "a", Chain(edit, AddressBarPath.Where((_, i) => i != 7).ToArray())),
            Window(2, "b", Chain(Node("Pane"), "Pane", "Pane")));
        var automation = new Brave142Automation(NullLoggerFactory.Instance);
        Assert.False(automation.TestRules(1));
        Assert.Null(automation.GetDocumentFromProcess(1));
        Assert.False(automation.TestRules(2));

        var rules = AddressBarPath.Select(_ => new AutomationNodeRule(ControlType.Pane)).ToArray();
        Assert.Throws<InvalidOperationException>(() => new AutomationPath(rules, NullLogger.Instance, throwOnEmptyChildren: true).GetTextValue(2));
    }

    [Theory]
    [InlineData("http://example.com/a?b=1", "http://example.com/a?b=1")]
    [InlineData("search words", null)]
    [InlineData("word", null)]
    public void ParseUrl_WithOrWithoutScheme_ElseNull(string text, string expected)
    {
        Assert.Equal(expected, UriHelpers.ParseUrl(text)?.ToString());
    }
}
