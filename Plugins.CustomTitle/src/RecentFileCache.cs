/*
 * Remembers the document found for one window together with a retry counter for jump list lookups;
 * a lookup for another window or application clears both.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
  private DocumentCacheEntry? cache;
  /// <summary>
  /// Reset to zero when the cache is dropped for a mismatch, raised by
  /// CheckJumpListFileRetryExceeded.
  /// </summary>
  public int _retryCount;

  public void Cache(ApplicationInfo applicationInfo, DocumentInfo? documentInfo)
  {
    cache = new DocumentCacheEntry(applicationInfo, documentInfo, DocumentCacheOption.Uri);
  }

  public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
  {
    if (cache == null)
      return null;
    if (cache.MatchesApplication(applicationInfo))
      return cache.Document;
    cache = null;
    _retryCount = 0;
    return null;
  }

  /// <summary>
  /// When counting, it also drops the cached document; after a reset the eighth counted call is the
  /// first to return true (8 &gt; 7). With false it only reads the counter.
  /// </summary>
  public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
  {
    if (incrementCounter)
    {
      cache = null;
      ++_retryCount;
    }

    return _retryCount > 7;
  }

  internal class DocumentCacheEntry : DocumentCache
  {
    public IntPtr WindowHandle { get; set; }

    public DocumentCacheEntry(ApplicationInfo info, DocumentInfo? document, DocumentCacheOption documentCacheOption)
      : base(info, document, documentCacheOption)
    {
      WindowHandle = info.WindowHandle;
    }

    public bool MatchesApplication(ApplicationInfo info)
    {
      // Matches only while the base entry is up to date, the window handle is the same and the
      // base IsMatch accepts the info.
      return IsUpToDate() && info.WindowHandle.Equals(WindowHandle) && IsMatch(info);
    }
  }
}
