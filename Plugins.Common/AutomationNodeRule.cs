using System;
using UIAComWrapper;

namespace Plugins.Common
{
    /// <summary>
    /// One level of an <see cref="AutomationPath"/>: an element of the control type, and the condition where one is given.
    /// </summary>
    public class AutomationNodeRule
    {
        private readonly ControlType controlType;
        private readonly Func<AutomationElement, bool>? condition;

        public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool>? condition = null)
        {
            this.controlType = controlType;
            this.condition = condition;
        }

        public bool IsMatch(AutomationElement element)
        {
            return element.Current.ControlType == controlType && (condition == null || condition(element));
        }
    }
}
