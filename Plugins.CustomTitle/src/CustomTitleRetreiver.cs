/*
 * Turns a tracked window into a file document by matching its process name and window title
 * against text rules that are read from a local and a common rules file. GetDocument runs under
 * one lock: it first asks RecentFileCache for a stored answer, then tries each rule for the
 * process in order and builds a DocumentInfo from the first rule that yields a non-empty group
 * name. That name may be swapped for a jump-list file path. Rules are parsed lazily on first use,
 * and the first read of the local path also starts a file watcher. The watcher's Changed event
 * clears the parsed rules so the next call rereads both files.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(
          CallOrder = 11
        , DocumentCacheOption = DocumentCacheOption.NoCaching
        )]
    public partial class CustomTitleRetreiver: IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Shared by GetDocument, Dispose and the watcher callback, so rule reloads and document
        /// lookups never interleave.
        /// </summary>
        readonly object _lock = new object();

        readonly string _commonRulesDir;
        readonly string _localRulesDir;
        readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        readonly RecentFileCache _recentFileCache;

        /// <summary>
        /// Created lazily by LocalRulesFilePath and released by Dispose.
        /// </summary>
        CustomTitleFileWatcher _rulesFileWatcher;
        string _localRulesFilePath;
        string _commonRulesFilePath;
        /// <summary>
        /// Null means the rules must be reread; the watcher callback resets it to null.
        /// </summary>
        RuleEntry[] _rules;

        public CustomTitleRetreiver(string commonRulesDir
            , string localRulesDir
            , JumpListRecentFileRetriever jumpListRecentFileRetriever
            )
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDir, CommonRulesFileName);
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDir, LocalRulesFileName);
        }

        /// <summary>
        /// The path is assigned before CreateRulesFileWatcher runs, because that method reads this
        /// property again; with the order reversed the getter would recurse without end.
        /// </summary>
        string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();

                    // start rules file watcher
                    CreateRulesFileWatcher();
                }
                return _localRulesFilePath;
            }
        }

        string CommonRulesFilePath
        {
            get
            {
                if (_commonRulesFilePath == null)
                {
                    _commonRulesFilePath = GetCommonRulesFilePath();
                }
                return _commonRulesFilePath;
            }
        }

        RuleEntry[] Rules
        {
            get
            {
                if (_rules == null)
                {
                    // Local rules come first in the array, so for the same process they are tried
                    // before common rules.
                    _rules =
                        ReadCustomRules(LocalRulesFilePath)
                            .Union(ReadCustomRules(CommonRulesFilePath))
                            .ToArray();
                }
                return _rules;
            }
        }

        /// <summary>
        /// Returns null when no rule for the process yields a non-empty group name.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                if (Rules != null)
                {
                    // A non-null result skips rule evaluation entirely.
                    var document = _recentFileCache.GetOrClearFromCache(application);
                    if (document != null)
                    {
                        return document;
                    }

                    // Rules are tried in array order, and the first one that produces a non-empty
                    // documentGroupName ends the search.
                    foreach (var rule in Rules.Where(customRule => String.Equals(application.ProcessName, customRule.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroupName = "";
                        string documentName = "";

                        // With a replacement template, documentGroupName is the whole title after
                        // replacement, and a pattern that matches nothing rejects this rule.
                        // Example: title "Report.docx - Word", pattern "^(.*) - Word$", template
                        // "$1" gives "Report.docx".
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryReplace(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out documentGroupName))
                                continue;
                        }
                        else
                        {
                            var regExMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            // Groups.Count >= 2 means the pattern has at least one capture group.
                            // The first capture that is non-empty after trimming wins, so with
                            // "(a)?(b)" against "b" the value is "b". With no match or no capture
                            // group the value stays "" and the rule is passed over below.
                            if (regExMatch.Success && regExMatch.Groups.Count >= 2)
                            {
                                for (int groupIndexer = 1; groupIndexer < regExMatch.Groups.Count; groupIndexer++)
                                {
                                    documentGroupName = regExMatch.Groups[groupIndexer].ToString().Trim();
                                    if (!String.IsNullOrEmpty(documentGroupName))
                                        break;
                                }
                            }
                        }

                        // The second name is built the same way from GroupPattern. Without
                        // GroupPattern it copies documentGroupName.
                        if (rule.GroupPattern != null)
                        {
                            if (rule.GroupReplacement != null)
                            {
                                if (!TryReplace(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out documentName))
                                    continue;
                            }
                            else
                            {
                                var regExMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
                                if (regExMatch.Success && regExMatch.Groups.Count >= 2)
                                {
                                    for (int groupIndexer = 1; groupIndexer < regExMatch.Groups.Count; groupIndexer++)
                                    {
                                        documentName = regExMatch.Groups[groupIndexer].ToString().Trim();
                                        if (!String.IsNullOrEmpty(documentName))
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            documentName = documentGroupName;
                        }

                        // Only reached with a usable name; an empty one falls through to the next
                        // rule.
                        if (!String.IsNullOrEmpty(documentGroupName))
                        {
                            if (_jumpListRecentFileRetriever.IsEnabled)
                            {
                                // A non-null path from the jump list replaces documentName, and
                                // documentGroupName stays as matched.
                                var (path, cached) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, (int)application.ProcessId!);
                                document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = path ?? documentName,
                                    DocumentType = "File"
                                };
                                // A cached jump-list result is stored in RecentFileCache when a
                                // path was found, or when CheckJumpListFileRetryExceeded(true)
                                // returns true. Otherwise the document is returned without being
                                // stored, so the next call evaluates it again.
                                if (cached)
                                {
                                    if (path != null || _recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        _recentFileCache.Cache(application, document);
                                    }
                                }
                            }
                            else
                            {
                                document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = "File"
                                };
                                // Without the jump list, every matched document is stored.
                                _recentFileCache.Cache(application, document);
                            }
                            return document;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Regex.Replace hands back the input unchanged when nothing matches, so the evaluator
        /// counts matches to tell "no match" apart from "replacement equals input". Each match is
        /// expanded with Match.Result, so "$1"-style references refer to that match's groups.
        /// </summary>
        bool TryReplace(string input, string pattern, string template, out string result)
        {
            int replacementIndexer = 0;
            result = Regex.Replace(input, pattern, m =>
            {
                replacementIndexer++;
                return m.Result(template);
            });
            return replacementIndexer > 0;
        }

        /// <summary>
        /// Takes the lock so the watcher is not torn down while a lookup is starting it.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                DisposeRulesFileWatcher();
            }
        }

        void CreateRulesFileWatcher()
        {
            try
            {
                // Drops any earlier watcher first, so at most one stays subscribed.
                DisposeRulesFileWatcher();

                _rulesFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _rulesFileWatcher.Start();

                // Errors while creating or starting the watcher are only logged, which leaves
                // rules loaded but no longer reloaded on change.
                _rulesFileWatcher.Changed += RulesFileWatcher_Changed;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        void DisposeRulesFileWatcher()
        {
            if (_rulesFileWatcher != null)
            {
                _rulesFileWatcher.Changed -= RulesFileWatcher_Changed;

                _rulesFileWatcher.Stop();
                _rulesFileWatcher = null;
            }
        }

        /// <summary>
        /// Only marks the rules stale, and the reread happens inside the next GetDocument call.
        /// </summary>
        void RulesFileWatcher_Changed(object sender, EventArgs e)
        {
            lock (_lock)
            {
                _rules = null;
            }
        }

        /// <summary>
        /// A missing file leaves data as "", which yields no rules. Any exception during reading or
        /// parsing is logged and the whole file contributes an empty array.
        /// </summary>
        static RuleEntry[] ReadCustomRules(string path)
        {
            try
            {
                string data = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                    {
                        data = File.ReadAllText(path, Encoding.UTF8);
                    }
                });

                // Keeps a line only when it does not start with the comment sign and contains the
                // delimiter after its first character, so a line that starts with the delimiter or
                // lacks it is dropped.
                return data
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith(Constants.CommentSign) &&
                        line.IndexOfAny(new[] { Constants.Delimiter }) > 0)
                    .Select(line =>
                    {
                        // ProcessName and TitlePattern are read by direct index, so a kept line
                        // with too few fields throws and lands in the catch below. The remaining
                        // fields are optional.
                        var items = line.Split(Constants.Delimiter);
                        return new RuleEntry()
                        {
                            ProcessName = items[ProcessNameIndex].Trim(),
                            TitlePattern = items[RegExIndex].Trim(),
                            GroupPattern = GetRuleField(items, SelectDocumentFromAppTitleRegExIndex),
                            TitleReplacement = GetRuleField(items, InsertDocumentNameIntoRegExIndex),
                            GroupReplacement = GetRuleField(items, SelectFromAppTitleRegExIndex)
                        };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new RuleEntry[0];
            }
        }

        /// <summary>
        /// Returns null both when the line has too few fields and when the field is blank after
        /// trimming, which lets callers test only for null.
        /// </summary>
        static internal string GetRuleField(string[] items, int index)
        {
            if (items.Length <= index)
            {
                return null;
            }
            var item = items[index]?.Trim();
            if (string.IsNullOrEmpty(item))
            {
                return null;
            }
            return item;
        }

        /// <summary>
        /// Holds one parsed line. Null optional fields select the capture-group branches in
        /// GetDocument instead of replacement.
        /// </summary>
        class RuleEntry
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string GroupPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string GroupReplacement { get; set; }
        }
    }
}
