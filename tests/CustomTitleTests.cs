using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

[Collection("host")]
public class CustomTitleTests(HostFixture fixture)
{
    private static ApplicationInfo Window(string process, string title) =>
        new() { ProcessName = process, ProcessId = Environment.ProcessId, WindowTitle = title };

    [Fact]
    public void Document_comes_from_the_title_by_per_user_rules_before_shared_ones()
    {
        // Shared rules sit beside the plug-in assembly. Per-user rules sit under
        // data/Plugins.CustomTitle.
        var sharedDir = Path.GetDirectoryName(typeof(CustomTitleRetreiver).Assembly.Location)!;
        File.WriteAllText(Path.Combine(sharedDir, "CustomTitleRules.txt"), "notepad\t^(.*) - Notepad$\t(report)\nwordpad\t^(.*) - WordPad$\n");
        File.WriteAllText(Path.Combine(fixture.Dir, "data", "Plugins.CustomTitle", "LocalCustomTitleRules.txt"), "# per user\nnotepad\t^(.*) - Notepad$\n");
        var retreiver = fixture.Host.DocumentRetreivers.Single(r => r is CustomTitleRetreiver);

        // Process "Notepad" matches the rule "notepad", so process names are compared ignoring
        // case.
        var notepad = retreiver.GetDocument(Window("Notepad", "report.txt - Notepad"));
        Assert.Equal(("report.txt", "report.txt", "CustomTitle"), (notepad.DocumentName, notepad.DocumentGroupName, notepad.DocumentType));
        // wordpad has only a shared rule, which applies when no per-user rule matches.
        Assert.Equal("notes", retreiver.GetDocument(Window("wordpad", "notes - WordPad")).DocumentName);
        // A process with no rule yields no document.
        Assert.Null(retreiver.GetDocument(Window("calc", "Calculator")));
    }

    private static CustomTitleRetreiver Retreiver(string rules, string jumpListDir)
    {
        var dir = Directory.CreateTempSubdirectory("rules-").FullName;
        File.WriteAllText(Path.Combine(dir, "LocalCustomTitleRules.txt"), rules);
        // Both rule directories point at the same temporary folder.
        return new CustomTitleRetreiver(dir, dir, new JumpListRecentFileRetriever(jumpListDir));
    }

    [Fact]
    public void Replacement_patterns_form_the_name_and_group_and_a_rule_that_does_not_match_is_skipped()
    {
        // Fields are tab-separated: process, two title patterns, then the name and group
        // replacement patterns using $1.
        var retreiver = Retreiver("app\t^(\\w+) - App$\t^(\\w+) - App$\tDoc $1\tGroup $1\n", "/nonexistent");

        var document = retreiver.GetDocument(Window("app", "alpha - App"));
        Assert.Equal(("Doc alpha", "Group alpha"), (document.DocumentGroupName, document.DocumentName));
        Assert.Null(retreiver.GetDocument(Window("app", "alpha - Other")));
    }

    private static string JumpList(params string[] paths)
    {
        var dir = Directory.CreateTempSubdirectory("jumplist-").FullName;
        // The jump list is stubbed as a file named after the process, with one path per line.
        File.WriteAllLines(Path.Combine(dir, "notepad.automaticDestinations-ms"), paths);
        return dir;
    }

    [Fact]
    public void Full_path_comes_from_the_jump_list()
    {
        // The title's file name "report.txt" is resolved to the matching jump-list path, not the
        // older entry.
        var retreiver = Retreiver("notepad\t^(.*) - Notepad$\n", JumpList("/home/ann/old.txt", "/home/ann/docs/report.txt"));

        Assert.Equal("/home/ann/docs/report.txt", retreiver.GetDocument(Window("notepad", "report.txt - Notepad")).DocumentName);
    }

    [Fact]
    public void A_file_missing_from_the_jump_list_is_asked_for_again_until_the_retry_limit_then_kept()
    {
        var jumpList = JumpList("/home/ann/old.txt");
        var retreiver = Retreiver("notepad\t^(.*) - Notepad$\n", jumpList);
        var window = Window("notepad", "report.txt - Notepad");
        // While under the retry limit, a file missing from the jump list gives the bare name from
        // the title.
        for (var i = 0; i < RecentFileCache.MaxJumpListFileRetries; i++)
            Assert.Equal("report.txt", retreiver.GetDocument(window).DocumentName);

        var list = Path.Combine(jumpList, "notepad.automaticDestinations-ms");
        File.WriteAllLines(list, new[] { "/home/ann/docs/report.txt" });
        // The write time is moved forward so the changed list is seen as newer.
        File.SetLastWriteTimeUtc(list, DateTime.UtcNow.AddSeconds(5));
        Assert.Equal("/home/ann/docs/report.txt", retreiver.GetDocument(window).DocumentName);

        var other = Window("notepad", "other.txt - Notepad");
        // One call past the limit (<=) exhausts the retries, so "other.txt" keeps its bare name
        // even after it is added to the list.
        for (var i = 0; i <= RecentFileCache.MaxJumpListFileRetries; i++)
            retreiver.GetDocument(other);
        File.AppendAllLines(list, new[] { "/home/ann/docs/other.txt" });
        File.SetLastWriteTimeUtc(list, DateTime.UtcNow.AddSeconds(10));
        Assert.Equal("other.txt", retreiver.GetDocument(other).DocumentName);
    }
}
