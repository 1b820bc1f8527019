using Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking;
using ManicTime.Api.EventTracking.Settings;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;
using DocumentInfo = ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo;

namespace Plugins.Brave
{
    public class Brave142Automation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath automationPath;
        private readonly ILogger<Brave142Automation> logger;

        public Brave142Automation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave142Automation>();
            automationPath = new AutomationPath(
                new[]
                {
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.ToolBar),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Group),
                    new AutomationNodeRule(ControlType.Edit),
                },
                logger,
                throwOnEmptyChildren: true
            );
        }

        public bool TestRules(IntPtr windowHandle)
        {
            logger.LogDebug("Testing path");
            return automationPath.TestPath(windowHandle);
        }

        public DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            Uri? uri = UriHelpers.ParseUrl(automationPath.GetTextValue(windowHandle));
            if (uri != null)
            {
                return new DocumentInfo()
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = DocumentTypes.Web
                };
            }

            return null;
        }
    }
}
