using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace Plugins.Brave
{
    [ApplicationStatusProvider(ApplicationStatusCacheOption = ApplicationStatusCacheOption.DoNotCache)]
    public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
    {
        private readonly ILogger<Brave70ApplicationStatusProvider> logger;
        private readonly Brave70RussianClientAutomation russianClientAutomation;

        public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
            russianClientAutomation = new Brave70RussianClientAutomation(loggerFactory);
        }

        private bool Brave70ExplicitlySetWindowTitleWithSuffix(nint windowHandle)
        {
            var element = AutomationElement.FromHandle(windowHandle);
            if (element == null || string.IsNullOrEmpty(element.Current.Name))
            {
                return false;
            }

            try
            {
                return IsFormattedWindowTitleForClient(windowHandle, element.Current.Name);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error on getting element value");
            }

            return false;
        }

        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            if (!IsBraveBrowser(process.ProcessName, process.ProductMajorPart))
            {
                return null;
            }

            return Brave70ExplicitlySetWindowTitleWithSuffix(windowHandle) ? ApplicationStatus.Explicit : ApplicationStatus.Inferred;
        }

        private bool IsFormattedWindowTitleForClient(nint windowHandle, string title)
        {
            string windowClassName = UriHelpers.GetWindowClassName(windowHandle);
            if (windowClassName == null)
            {
                return false;
            }

            if (!title.StartsWith(windowClassName, StringComparison.OrdinalIgnoreCase))
            {
                return title.EndsWith("- Brave", StringComparison.OrdinalIgnoreCase);
            }

            var otherPart = title.Substring(windowClassName.Length).Trim();

            if (IsBraveStandaloneApp(windowHandle))
            {
                return otherPart.EndsWith("- Brave", StringComparison.OrdinalIgnoreCase);
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(otherPart, @"^[\p{L}]+$"))
            {
                return !otherPart[0].IsAnyOf('動', '打');
            }

            return false;
        }

        private static bool IsBraveBrowser(string processName, int? productMajorPart)
        {
            if (!UriHelpers.IsBraveProcess(processName))
            {
                return false;
            }

            return productMajorPart < 110;
        }

        private bool IsBraveStandaloneApp(nint windowHandle)
        {
            return russianClientAutomation.TestRules(windowHandle);
        }

        public class Brave70RussianClientAutomation
        {
            private readonly AutomationPath automationPath;
            private readonly ILogger<Brave70RussianClientAutomation> logger;

            public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
            {
                logger = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();
                automationPath = new AutomationPath(
                    new[]
                    {
                        new AutomationNodeRule(ControlType.Pane),
                        new AutomationNodeRule(ControlType.Pane),
                        new AutomationNodeRule(ControlType.Pane),
                        new AutomationNodeRule(ControlType.Button, element =>
                        element.Current.Name == "Закрыть"),
                    },
                    logger,
                    true
                );
            }

            public bool TestRules(nint windowHandle)
            {
                logger.LogDebug("Testing path");
                return automationPath.TestPath(windowHandle);
            }
        }
    }
}
