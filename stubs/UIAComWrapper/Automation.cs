// Stand-in for UIAComWrapper, the wrapper of Windows UI Automation (not served here, and Windows'
// automation tree does not exist on this machine). The desktop is read from a JSON file instead:
// an array of windows, each { "handle", "className", "name", "children" }, and each element below
// them { "controlType", "name", "value", "children" } ("value" is what an edit holds). The file is
// named by Desktop.Load(path).
using System.Text.Json;

namespace UIAComWrapper
{
    public static class Desktop
    {
        static List<AutomationElement> windows;

        public static void Load(string path)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            windows = document.RootElement.EnumerateArray().Select(w => Read(w, ControlType.Window)).ToList();
        }

        internal static IEnumerable<AutomationElement> Windows => windows ?? new List<AutomationElement>();

        static AutomationElement Read(JsonElement json, ControlType controlType)
        {
            string Text(string name) => json.TryGetProperty(name, out var value) ? value.GetString() : null;
            var children = json.TryGetProperty("children", out var list)
                ? list.EnumerateArray().Select(c => Read(c, ControlType.Named(c.GetProperty("controlType").GetString()))).ToList()
                : new List<AutomationElement>();
            var handle = json.TryGetProperty("handle", out var h) ? new IntPtr(h.GetInt64()) : IntPtr.Zero;
            return new AutomationElement(handle, new AutomationElementInformation(Text("name"), Text("className") ?? "", controlType), Text("value"), children);
        }
    }

    /// <summary>An element of the desktop; the stand-in finds only its children.</summary>
    public sealed class AutomationElement
    {
        readonly IntPtr handle;
        readonly string value;
        readonly IReadOnlyList<AutomationElement> children;

        internal AutomationElement(IntPtr handle, AutomationElementInformation current, string value, IReadOnlyList<AutomationElement> children)
        {
            this.handle = handle;
            Current = current;
            this.value = value;
            this.children = children;
        }

        public AutomationElementInformation Current { get; }

        /// <summary>The window with this handle, or null where there is none.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd) => Desktop.Windows.FirstOrDefault(w => w.handle == hwnd);

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection(children.Where(condition.Matches).ToList());
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern && value != null ? new ValuePattern(value) : null;
            return patternObject != null;
        }
    }

    public sealed class AutomationElementInformation
    {
        internal AutomationElementInformation(string name, string className, ControlType controlType)
        {
            Name = name;
            ClassName = className;
            ControlType = controlType;
        }

        public string Name { get; }

        public string ClassName { get; }

        public ControlType ControlType { get; }
    }

    public sealed class AutomationElementCollection : IEnumerable<AutomationElement>
    {
        readonly IReadOnlyList<AutomationElement> elements;

        internal AutomationElementCollection(IReadOnlyList<AutomationElement> elements) => this.elements = elements;

        public int Count => elements.Count;

        public IEnumerator<AutomationElement> GetEnumerator() => elements.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TreeScope
    {
        Children
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();

        internal virtual bool Matches(AutomationElement element) => true;
    }

    public sealed class ControlType
    {
        public static readonly ControlType Window = new ControlType("Window");
        public static readonly ControlType Pane = new ControlType("Pane");
        public static readonly ControlType ToolBar = new ControlType("ToolBar");
        public static readonly ControlType Group = new ControlType("Group");
        public static readonly ControlType Edit = new ControlType("Edit");
        public static readonly ControlType Button = new ControlType("Button");

        ControlType(string programmaticName) => ProgrammaticName = "ControlType." + programmaticName;

        public string ProgrammaticName { get; }

        internal static ControlType Named(string name) =>
            new[] { Window, Pane, ToolBar, Group, Edit, Button }.FirstOrDefault(t => t.ProgrammaticName == "ControlType." + name)
            ?? throw new FormatException("unknown control type: " + name);
    }

    public sealed class AutomationPattern
    {
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        internal ValuePattern(string value) => Current = new ValuePatternInformation(value);

        public ValuePatternInformation Current { get; }

        public sealed class ValuePatternInformation
        {
            internal ValuePatternInformation(string value) => Value = value;

            public string Value { get; }
        }
    }
}
