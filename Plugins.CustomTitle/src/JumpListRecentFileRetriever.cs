/*
 * Finds the full path of the document an application used most recently by reading Windows
 * automatic jump list files from the user's Recent\AutomaticDestinations folder.
 * GetRecentFilePathDocument is the entry point. Under one lock it finds the jump list that
 * answered for the window handle before, or else uses all jump lists, refreshes them from disk
 * into a dictionary, and picks the newest matching entry. A jump list file is parsed again only
 * when its last-write time has moved past the timestamp cached with it. SetIsEnabled(true)
 * registers the code-page encoding provider once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;
using JumpList;
using JumpList.Automatic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using DocumentInfo = ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever
{
  /// <summary>
  /// Jump list files last written before the start of today minus this span (7 days) are not
  /// loaded, and loaded lists with such a timestamp are purged.
  /// </summary>
  private readonly TimeSpan ageLimit;
  /// <summary>
  /// A found entry counts as cached only while its timestamp is older than now minus this span (7
  /// hours).
  /// </summary>
  private readonly TimeSpan newJumpListsAgeLimit;
  /// <summary>
  /// File names, without extension, that the folder scan skips.
  /// </summary>
  private readonly string[] additionalFileFormats;
  /// <summary>
  /// Per window handle, the app id of the jump list whose entry was last returned, so the next
  /// lookup for that handle searches that list first.
  /// </summary>
  private readonly LruCache<int, string> lruCache;
  private readonly object lockObject;
  /// <summary>
  /// Parsed jump lists keyed by file name without extension, each kept with the file's last-write
  /// time at load.
  /// </summary>
  private readonly Dictionary<string, AutomaticDestinationWithTimestamp> automaticDestinationsCache;
  private bool initialized;

  public bool IsEnabled { get; private set; }

  public void SetIsEnabled(bool enabled)
  {
    IsEnabled = enabled;
    if (!enabled)
      return;
    EnsureInitialized();
  }

  /// <summary>
  /// Full path: rescans the whole folder, then searches every cached list.
  /// </summary>
  private (string? applicationId, string? filePath, DateTimeOffset? timestamp) GetMostRecentlyModifiedDocumentWithTitle(
    string applicationNamePartToMatch)
  {
    CheckAutomaticDestinations();
    return GetMostRecentlyModifiedDocumentWithTitle(
      applicationNamePartToMatch,
      automaticDestinationsCache.Values.ToArray());
  }

  /// <summary>
  /// Fast path: refreshes only this list's source file and searches it alone; when nothing matches
  /// it falls back to the full scan.
  /// </summary>
  private (string? applicationId, string? filePath, DateTimeOffset? timestamp) GetMostRecentlyModifiedDocumentWithTitle(
    AutomaticDestinationWithTimestamp oldestDestinationUpdate,
    string applicationNamePartToMatch)
  {
    CheckAutomaticDestinations(oldestDestinationUpdate);
    (string? applicationId, string? filePath, DateTimeOffset? timestamp) modifiedDocumentWithTitle =
      GetMostRecentlyModifiedDocumentWithTitle(
        applicationNamePartToMatch,
        oldestDestinationUpdate);
    return !modifiedDocumentWithTitle.IsNull()
      ? modifiedDocumentWithTitle
      : GetMostRecentlyModifiedDocumentWithTitle(applicationNamePartToMatch);
  }

  /// <summary>
  /// The full path of the most recently used file whose name starts with <paramref name="applicationNamePartToMatch" />,
  /// from the jump list last found for <paramref name="windowHandle" />, else from all of them;
  /// cached is false while that entry is older than the new jump lists' age limit, so the host asks again.
  /// </summary>
  public (string? path, bool cached) GetRecentFilePathDocument(string applicationNamePartToMatch, int windowHandle)
  {
    lock (lockObject)
    {
      try
      {
        AutomaticDestinationWithTimestamp? lastUpdate = GetLastOldestDestinationUpdate(windowHandle);
        (string? applicationId, string? filePath, DateTimeOffset? timestamp) document = lastUpdate is null
          ? GetMostRecentlyModifiedDocumentWithTitle(applicationNamePartToMatch)
          : GetMostRecentlyModifiedDocumentWithTitle(lastUpdate, applicationNamePartToMatch);
        if (document.IsNull())
          return (null, true);
        // Stores the app id of the list that answered, so the next call for this handle takes the
        // fast path.
        lruCache.Set(windowHandle, document.applicationId!);
        // A null timestamp compares as false. Worked example: modified 2 hours ago is later than 7
        // hours ago, so true; modified 9 hours ago gives false.
        return (document.filePath, document.timestamp > Clock.System.Now.Subtract(newJumpListsAgeLimit));
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
        // Any failure is logged and reported the same way as no match.
        return (null, true);
      }
    }
  }

  /// <summary>
  /// Resolves handle to stored id to cached list; null when the handle is unknown or no list has
  /// that key.
  /// </summary>
  private AutomaticDestinationWithTimestamp? GetLastOldestDestinationUpdate(int windowHandle)
  {
    string? file = lruCache.GetValueOrDefault(windowHandle);
    return file is null ? null : automaticDestinationsCache.GetValueOrDefault(file);
  }

  /// <summary>
  /// Flattens the entries of all given lists and keeps those whose path contains the match text,
  /// ignoring case. Entries whose file name can't be taken from the path are dropped. The rest are
  /// sorted newest first, and the first one that passes IsDirectChild wins. With no winner all
  /// three values are null, which IsNull detects.
  /// </summary>
  private (string? applicationId, string? filePath, DateTimeOffset? timestamp) GetMostRecentlyModifiedDocumentWithTitle(
    string applicationNamePartToMatch,
    params AutomaticDestinationWithTimestamp?[] oldestAllowedDestinationUpdates)
  {
    (string path, string file, DateTimeOffset timestamp, string applicationId)?[] entries = oldestAllowedDestinationUpdates
      .SelectMany(d => d!.AutomaticDestination.DestListEntries.Select(e => new
      {
        destListEntry = e,
        applicationId = d.AutomaticDestination.AppId.AppId
      })).Where(entry => entry.destListEntry.Path.Contains(applicationNamePartToMatch, StringComparison.OrdinalIgnoreCase)).Select(entry =>
      {
        try
        {
          return (entry.destListEntry.Path, Path.GetFileName(entry.destListEntry.Path), entry.destListEntry.LastModified,
            entry.applicationId);
        }
        catch (Exception)
        {
          return ((string path, string file, DateTimeOffset timestamp, string applicationId)?)null;
        }
      }).Where(t => t is not null).OrderByDescending(t => t!.Value.timestamp).ToArray();
    (string path, string file, DateTimeOffset timestamp, string applicationId)? mostRecent = entries.FirstOrDefault(t =>
      IsDirectChild(t!.Value.file, applicationNamePartToMatch));

    return (mostRecent?.applicationId, mostRecent?.path, mostRecent?.timestamp);
  }

  /// <summary>
  /// Worked example with "Word": "word" gives an empty rest, so true; "Word-draft v2" gives "-draft
  /// v2", which has one space, so true; "Word-a b c" has two spaces, so false; "Wordpad" gives
  /// "pad", so false. "-abc" is true because both index lookups return -1.
  /// </summary>
  internal static bool IsDirectChild(string? fileName, string applicationNamePartToMatch)
  {
    if (string.IsNullOrEmpty(fileName))
      return false;
    if (!fileName.StartsWith(applicationNamePartToMatch, StringComparison.OrdinalIgnoreCase))
      return false;
    string rest = fileName.Substring(applicationNamePartToMatch.Length);
    if (rest.StartsWith("-") && rest.LastIndexOf(' ') == rest.IndexOf(' '))
    {
      return true;
    }
    return rest == string.Empty;
  }

  private bool OlderThanOfInterest(AutomaticDestinationWithTimestamp destination)
  {
    return destination.Timestamp < Clock.System.DateTimeToday().Subtract(ageLimit);
  }

  private bool NewerThanOfInterest(JumpListFileInfo fileInfo)
  {
    return fileInfo.LastWriteTime > Clock.System.DateTimeToday().Subtract(ageLimit) &&
           !additionalFileFormats.Contains(fileInfo.FileName);
  }

  /// <summary>
  /// Given a list, checks only its source file; otherwise checks every recent file in the folder.
  /// An entry is reloaded only when the file's last-write time is later than the cached timestamp.
  /// </summary>
  private void CheckAutomaticDestinations(AutomaticDestinationWithTimestamp? list = null)
  {
    JumpListFileInfo[] sourceInformation =
      GetSourceInformation(list?.AutomaticDestination.SourceFile);
    foreach (JumpListFileInfo fileInfo in sourceInformation)
    {
      AutomaticDestinationWithTimestamp? withTimestamp =
        automaticDestinationsCache.GetValueOrDefault(fileInfo.FileName);
      if (withTimestamp != null && fileInfo.LastWriteTime <= withTimestamp.Timestamp)
        continue;
      AutomaticDestination automaticDestination =
        JumpList.JumpList.LoadAutoJumplist(fileInfo.FilePath);
      automaticDestinationsCache[fileInfo.FileName] = new AutomaticDestinationWithTimestamp(
        automaticDestination,
        fileInfo.LastWriteTime);
    }

    // Ids are collected into an array first, because removing from the dictionary while
    // enumerating its Values would throw.
    string[] outdatedAppIds = automaticDestinationsCache.Values.Where(OlderThanOfInterest)
      .Select(d => d.AutomaticDestination.AppId.AppId).ToArray();
    foreach (string appId in outdatedAppIds)
      automaticDestinationsCache.Remove(appId);
  }

  /// <summary>
  /// Returns a one-element array for a known file. Otherwise it returns the folder's files,
  /// filtered by NewerThanOfInterest.
  /// </summary>
  private JumpListFileInfo[] GetSourceInformation(string? updatedFilePath)
  {
    if (updatedFilePath != null)
    {
      var fileInfo = new FileInfo(updatedFilePath);
      return new[] { JumpListFileInfo.Create(updatedFilePath, fileInfo.LastWriteTime) };
    }

    return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft\\Windows\\Recent\\AutomaticDestinations")).GetFiles("*.*")
      .Select(fi => JumpListFileInfo.Create(fi.FullName, fi.LastWriteTime))
      .Where(NewerThanOfInterest).ToArray();
  }

  private void EnsureInitialized()
  {
    // Lock and flag make the provider registration happen at most once even with concurrent calls.
    lock (lockObject)
    {
      if (initialized)
        return;
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      initialized = true;
    }
  }

  public JumpListRecentFileRetriever()
  {
    ageLimit = TimeSpan.FromDays(7.0);
    newJumpListsAgeLimit = TimeSpan.FromHours(7.0);
    additionalFileFormats = new[] { "f01b4d95cf55d32a", "f01b4d95cf55d32b" };
    automaticDestinationsCache =
      new Dictionary<string, AutomaticDestinationWithTimestamp>();
    lruCache = new LruCache<int, string>(20, TimeSpan.FromHours(1.0));
    lockObject = new object();
  }

  /// <summary>
  /// FileName is the path's name without extension; it serves as the cache key and is what the skip
  /// list is compared against.
  /// </summary>
  internal class JumpListFileInfo
  {
    public string FilePath { get; }

    public string FileName { get; }

    public DateTime LastWriteTime { get; }

    public JumpListFileInfo(
      string filePath,
      string fileName,
      DateTime lastWriteTime)
    {
      FilePath = filePath;
      FileName = fileName;
      LastWriteTime = lastWriteTime;
    }

    public static JumpListFileInfo Create(
      string filePath,
      DateTime lastWriteTime)
    {
      return new JumpListFileInfo(filePath,
        Path.GetFileNameWithoutExtension(filePath), lastWriteTime);
    }
  }
}

internal static class DocumentWithTitleExtensions
{
  /// <summary>
  /// True only when all three parts are null, which is the no-match result.
  /// </summary>
  public static bool IsNull(this (string? applicationId, string? filePath, DateTimeOffset? timestamp) document)
  {
    return document.applicationId is null && document.filePath is null && document.timestamp is null;
  }
}
