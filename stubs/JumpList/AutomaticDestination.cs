// Stand-in for the JumpList library's AutomaticDestination (not served here). It reads a plain
// list of the files an application opened, one full path a line, newest first, instead of the
// Windows binary format.
namespace JumpList.Automatic;

public class DestListEntry
{
    public string Path { get; init; }
}

public class AutomaticDestination
{
    public AutomaticDestination(string sourceFile)
    {
        SourceFile = sourceFile;
        DestListEntries = File.ReadAllLines(sourceFile)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => new DestListEntry { Path = line.Trim() })
            .ToList();
    }

    public string SourceFile { get; }

    public List<DestListEntry> DestListEntries { get; }
}
