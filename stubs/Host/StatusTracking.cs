// Stand-in for the host: the types of its application status tracking and of its browser document
// tracking through UI Automation.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    using global::ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public enum ApplicationStatus
    {
        Inferred,
        Explicit
    }

    public enum ApplicationStatusCacheOption
    {
        DoNotCache
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>The status of the window, or null where the provider does not know the process.</summary>
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }

        public int? ProductMajorPart { get; set; }
    }
}

namespace ManicTime.Api.EventTracking.Settings
{
    public static class DocumentTypes
    {
        public const string Web = "Web";
    }
}

namespace Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking
{
    using global::ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Reads the document of a browser window from its automation tree.</summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(IntPtr windowHandle);

        DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking;
    using global::ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>The host's handler for a browser window: the first retriever whose rules the window holds gives the document.</summary>
    public static class AutomationDocumentHandler
    {
        public static DocumentInfo GetDocument(IEnumerable<IAutomationDocumentRetreiver> retrievers, IntPtr windowHandle)
        {
            foreach (var retriever in retrievers)
            {
                try
                {
                    if (retriever.TestRules(windowHandle))
                        return retriever.GetDocumentFromProcess(windowHandle);
                }
                catch (Exception ex)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
            }
            return null;
        }
    }
}
