// Stand-in for the host: the types of its document tracking, through which plug-ins tell the
// document that an application's window shows.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        NoCaching,
        Uri
    }

    /// <summary>The order in which the host asks a retriever, and how long it may keep its answer.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }

        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }
    }

    /// <summary>The active application: its process and the window in front.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }

        public IntPtr WindowHandle { get; set; }

        public int? ProcessId { get; set; }
    }

    /// <summary>A document kept for a window; it matches the same window while that shows the same title.</summary>
    public class DocumentCache
    {
        readonly ApplicationInfo _application;
        readonly DocumentCacheOption _documentCacheOption;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption documentCacheOption)
        {
            _application = application;
            Document = document;
            _documentCacheOption = documentCacheOption;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => _documentCacheOption != DocumentCacheOption.NoCaching;

        public bool IsMatch(ApplicationInfo application) =>
            application.WindowHandle == _application.WindowHandle
            && string.Equals(application.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.WindowTitle == _application.WindowTitle;
    }
}
