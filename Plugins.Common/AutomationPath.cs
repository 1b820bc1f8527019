using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common
{
    /// <summary>
    /// A path in a window's automation tree: from the window's element down through its children, one rule a level.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] rules;
        private readonly ILogger logger;
        private readonly bool throwOnEmptyChildren;

        public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool throwOnEmptyChildren)
        {
            this.rules = rules;
            this.logger = logger;
            this.throwOnEmptyChildren = throwOnEmptyChildren;
        }

        /// <summary>
        /// Whether the window holds the path; a path that breaks on an element without children counts as not held.
        /// </summary>
        public bool TestPath(IntPtr windowHandle)
        {
            try
            {
                return FindLastElement(windowHandle) != null;
            }
            catch (InvalidOperationException ex)
            {
                logger.LogDebug(ex, "Path not found");
                return false;
            }
        }

        /// <summary>
        /// The value of the path's last element, or null where the path is not found or the element has no value.
        /// </summary>
        public string? GetTextValue(IntPtr windowHandle)
        {
            var element = FindLastElement(windowHandle);
            if (element != null && element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                return ((ValuePattern)pattern).Current.Value;
            }

            return null;
        }

        private AutomationElement? FindLastElement(IntPtr windowHandle)
        {
            var window = AutomationElement.FromHandle(windowHandle);
            return window == null ? null : Find(window, 0);
        }

        // Depth first: where several children hold a level's rule, each is followed until the whole path is found.
        private AutomationElement? Find(AutomationElement element, int level)
        {
            if (level == rules.Length)
            {
                return element;
            }

            var children = element.FindAll(TreeScope.Children, Condition.TrueCondition);
            if (children.Count == 0 && throwOnEmptyChildren)
            {
                throw new InvalidOperationException($"Element at level {level} has no children");
            }

            return children.Where(rules[level].IsMatch)
                .Select(child => Find(child, level + 1))
                .FirstOrDefault(found => found != null);
        }
    }
}
