using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("custom-title").FullName;
    readonly string jumpLists;

    public CustomTitleTests()
    {
        // The plug-in reads jump lists from the application data folder, which is XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        jumpLists = Directory.CreateDirectory(Path.Combine(root, "config", @"Microsoft\Windows\Recent\AutomaticDestinations")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    string LocalRules => Path.Combine(root, "Content", "Plugins.CustomTitle", "title-analyzer.rules");

    string DataDirRules => Path.Combine(root, "Data", "title-analyzer.rules");

    PluginHost LoadHost(bool jumpLists = false)
    {
        var host = new PluginHost(root, new Dictionary<string, object> { ["custom_titles_jump_list_toggle"] = jumpLists });
        host.Load(typeof(CustomTitlePlugin).Assembly);
        return host;
    }

    CustomTitleRetreiver Retriever(string localRules, string commonRules = "")
    {
        Directory.CreateDirectory(Path.Combine(root, "local"));
        Directory.CreateDirectory(Path.Combine(root, "common"));
        File.WriteAllText(Path.Combine(root, "local", "title-analyzer.rules"), localRules);
        File.WriteAllText(Path.Combine(root, "common", "title-analyzer.common.rules"), commonRules);
        return new CustomTitleRetreiver(Path.Combine(root, "common"), Path.Combine(root, "local"), new JumpListRecentFileRetriever());
    }

    static ApplicationInfo App(string process, string title, int window = 1) =>
        new ApplicationInfo { ProcessName = process, WindowTitle = title, WindowHandle = new IntPtr(window), ProcessId = window };

    void WriteJumpList(string appId, params (TimeSpan age, string path)[] entries) =>
        File.WriteAllLines(Path.Combine(jumpLists, appId + ".automaticDestinations-ms"),
            entries.Select(e => $"{DateTimeOffset.Now - e.age:O}\t{e.path}"));

    [Fact]
    public void Start_WritesDefaultRulesThatGiveNoDocument_AndFollowsJumpListSetting()
    {
        using var host = LoadHost();
        Assert.All(File.ReadAllLines(LocalRules).Where(l => l.Length > 0), line => Assert.StartsWith("#", line));

        var jumpListRetriever = host.Plugins[0].Services.GetRequiredService<JumpListRecentFileRetriever>();
        Assert.False(jumpListRetriever.IsEnabled);
        host.Settings.Set("custom_titles_jump_list_toggle", true);
        Assert.True(jumpListRetriever.IsEnabled);
    }

    [Fact]
    public void Document_FromWindowTitleByRules()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules)!);
        File.WriteAllText(LocalRules, "notepad;^(.*) - Notepad$\n");
        using var host = LoadHost();

        var document = host.GetDocument(App("Notepad", "report.txt - Notepad"));
        Assert.Equal(("report.txt", "report.txt", "File"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(host.GetDocument(App("notepad", "Untitled")));
        Assert.Null(host.GetDocument(App("wordpad", "report.txt - Notepad")));
    }

    [Fact]
    public void Document_WithJumpListsOn_IsFullPathOfRecentFile()
    {
        WriteJumpList("9b9cdc69c1c24e2b", (TimeSpan.FromMinutes(5), "/home/me/docs/report.txt"));
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules)!);
        File.WriteAllText(LocalRules, "notepad;^(.*) - Notepad$\n");
        using var host = LoadHost(jumpLists: true);

        var document = host.GetDocument(App("notepad", "report.txt - Notepad"));
        Assert.Equal(("report.txt", "/home/me/docs/report.txt"), (document.DocumentGroupName, document.DocumentName));
    }

    [Fact]
    public void RuleLines_SkipCommentsLinesWithoutDelimiterAndLeadingDelimiter_EmptyFieldsAreMissing()
    {
        using var retriever = Retriever("#edit;^(.*)$\nedit\n;^(.*)$\nnotepad;^(.*) - Notepad$; ;;\n");
        Assert.Null(retriever.GetDocument(App("#edit", "a")));
        Assert.Null(retriever.GetDocument(App("edit", "a")));
        Assert.Null(retriever.GetDocument(App("", "a")));
        var document = retriever.GetDocument(App("notepad", "a.txt - Notepad"));
        Assert.Equal(("a.txt", "a.txt"), (document.DocumentGroupName, document.DocumentName));
    }

    [Fact]
    public void TitlePattern_TakesFirstNonEmptyGroup_ReplacementOnlyWhereItMatches()
    {
        using var retriever = Retriever("app;^(?:(\\d+)|(\\w+))\\.txt - App$\nrepl;^(.*) - Repl$;;doc:$1\nrepl;^(.*)$\n");
        Assert.Equal("notes", retriever.GetDocument(App("app", "notes.txt - App")).DocumentGroupName);
        Assert.Equal("doc:a", retriever.GetDocument(App("repl", "a - Repl", 2)).DocumentGroupName);
        Assert.Equal("b - Other", retriever.GetDocument(App("repl", "b - Other", 3)).DocumentGroupName);
    }

    [Fact]
    public void GroupPattern_GivesDocumentNameFromSameTitle_WithOrWithoutReplacement()
    {
        using var retriever = Retriever("word;^(.*) - Word$;^(\\S+)\nword2;^(.*) - Word$;^(.*) - Word$;;[$1]\nword2;^(.*)$\n");
        var plain = retriever.GetDocument(App("word", "final report.docx - Word"));
        Assert.Equal(("final report.docx", "final"), (plain.DocumentGroupName, plain.DocumentName));
        var replaced = retriever.GetDocument(App("word2", "final report.docx - Word", 2));
        Assert.Equal(("final report.docx", "[final report.docx]"), (replaced.DocumentGroupName, replaced.DocumentName));
        Assert.Equal("x.docx - Writer", retriever.GetDocument(App("word2", "x.docx - Writer", 3)).DocumentName);
    }

    [Fact]
    public void LocalRules_ComeBeforeCommonOnes()
    {
        using var retriever = Retriever("notepad;^(.*) - Notepad$\n", "notepad;^(.*)$\ncalc;^(.*)$\n");
        Assert.Equal("a.txt", retriever.GetDocument(App("notepad", "a.txt - Notepad")).DocumentGroupName);
        Assert.Equal("Calculator", retriever.GetDocument(App("calc", "Calculator", 2)).DocumentGroupName);
    }

    [Fact]
    public void Rules_AreReloadedAfterTheRulesFileChanges()
    {
        using var retriever = Retriever("notepad;^(.*) - Notepad$\n");
        Assert.Equal("a.txt", retriever.GetDocument(App("notepad", "a.txt - Notepad")).DocumentGroupName);

        File.WriteAllText(Path.Combine(root, "local", "title-analyzer.rules"), "notepad;^(.*)$\n");
        string group = null;
        for (int window = 2; window < 100 && group != "a.txt - Notepad"; window++)
        {
            Thread.Sleep(50);
            group = retriever.GetDocument(App("notepad", "a.txt - Notepad", window)).DocumentGroupName;
        }
        Assert.Equal("a.txt - Notepad", group);
    }

    [Fact]
    public void Document_IsCachedForTheSameWindowAndTitle()
    {
        WriteJumpList("app", (TimeSpan.FromMinutes(5), "/first/a.txt"));
        var jumpListRetriever = new JumpListRecentFileRetriever();
        jumpListRetriever.SetIsEnabled(true);
        Directory.CreateDirectory(Path.Combine(root, "local"));
        File.WriteAllText(Path.Combine(root, "local", "title-analyzer.rules"), "notepad;^(.*) - Notepad$\n");
        using var retriever = new CustomTitleRetreiver(Path.Combine(root, "local"), Path.Combine(root, "local"), jumpListRetriever);
        Assert.Equal("/first/a.txt", retriever.GetDocument(App("notepad", "a.txt - Notepad")).DocumentName);

        WriteJumpList("app", (TimeSpan.FromMinutes(1), "/second/a.txt"));
        File.SetLastWriteTime(Path.Combine(jumpLists, "app.automaticDestinations-ms"), DateTime.Now.AddMinutes(1));
        Assert.Equal("/first/a.txt", retriever.GetDocument(App("notepad", "a.txt - Notepad")).DocumentName);
        Assert.Equal("/second/a.txt", retriever.GetDocument(App("notepad", "a.txt - Notepad", 2)).DocumentName);
    }

    [Fact]
    public void Start_MigratesRulesFileFromDataFolder()
    {
        using (LoadHost()) { }
        var defaultText = File.ReadAllText(LocalRules);
        Directory.CreateDirectory(Path.GetDirectoryName(DataDirRules)!);

        // a changed file moves in where there is none
        File.Delete(LocalRules);
        File.WriteAllText(DataDirRules, "mine;(.*)");
        using (LoadHost()) { }
        Assert.Equal("mine;(.*)", File.ReadAllText(LocalRules));
        Assert.False(File.Exists(DataDirRules));

        // the default text is deleted
        File.WriteAllText(DataDirRules, defaultText);
        using (LoadHost()) { }
        Assert.False(File.Exists(DataDirRules));
        Assert.Equal("mine;(.*)", File.ReadAllText(LocalRules));

        // a changed local file is kept
        File.WriteAllText(DataDirRules, "other;(.*)");
        using (LoadHost()) { }
        Assert.Equal("mine;(.*)", File.ReadAllText(LocalRules));
        Assert.True(File.Exists(DataDirRules));

        // a default local file gives way
        File.WriteAllText(LocalRules, defaultText);
        using (LoadHost()) { }
        Assert.Equal("other;(.*)", File.ReadAllText(LocalRules));
        Assert.False(File.Exists(DataDirRules));
    }

    [Fact]
    public void RecentFilePath_OnlyForTheFileItself_CachedWhileNew()
    {
        WriteJumpList("app", (TimeSpan.FromMinutes(1), "/x/report.txt.bak"), (TimeSpan.FromHours(10), "/z/old.txt"));
        var retriever = new JumpListRecentFileRetriever();

        Assert.Equal((null, true), retriever.GetRecentFilePathDocument("report.txt", 5));
        Assert.Equal(("/z/old.txt", false), retriever.GetRecentFilePathDocument("old.txt", 6));
    }
}
