using System;
using System.Linq;
using UIAComWrapper;

namespace Plugins.Common
{
    public static class UriHelpers
    {
        /// <summary>
        /// The URL in a browser's address bar, with or without its scheme (https is assumed), else null.
        /// </summary>
        public static Uri? ParseUrl(string? text)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text) || text.Any(char.IsWhiteSpace))
            {
                return null;
            }

            if (text.Contains("://"))
            {
                return Uri.TryCreate(text, UriKind.Absolute, out var absolute) ? absolute : null;
            }

            return Uri.TryCreate("https://" + text, UriKind.Absolute, out var uri)
                   && (uri.Host.Contains('.') || uri.IsLoopback)
                ? uri
                : null;
        }

        /// <summary>
        /// The class name of the window, read through UI Automation; null where the window is not found.
        /// </summary>
        public static string? GetWindowClassName(IntPtr windowHandle)
        {
            return AutomationElement.FromHandle(windowHandle)?.Current.ClassName;
        }

        public static bool IsBraveProcess(string? processName)
        {
            return string.Equals(processName, "brave", StringComparison.OrdinalIgnoreCase);
        }
    }
}
