// Stand-in for the JumpList package (not served here). It does not parse Windows' own jump-list
// format; it reads a plain text file of its own instead, one entry a line:
//
//   <last modified, ISO 8601><TAB><path of the recent file>
//
// Blank lines and lines that start with '#' are skipped. The application id is the file's name
// without its extension, as with Windows' "<app id>.automaticDestinations-ms" files.
using System.Globalization;
using JumpList.Automatic;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            var entries = File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line =>
                {
                    var fields = line.Split('\t', 2);
                    if (fields.Length < 2)
                        throw new FormatException($"{path}: a line needs a time and a path, parted by a tab: {line}");
                    return new DestListEntry(fields[1].Trim(), DateTimeOffset.Parse(fields[0], CultureInfo.InvariantCulture));
                })
                .ToList();
            return new AutomaticDestination(new AppIdInfo(Path.GetFileNameWithoutExtension(path)), path, entries);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(AppIdInfo appId, string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
        {
            AppId = appId;
            SourceFile = sourceFile;
            DestListEntries = destListEntries;
        }

        public AppIdInfo AppId { get; }

        public string SourceFile { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }
}
