// Stand-in host (host code, not project code): the ribbon part of Office — reads the add-in's ribbon XML and calls its callbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Host
{
    /// <summary>The control a callback is called for: the XML's id and tag, and the active window as context.</summary>
    internal sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag, object context)
        {
            Id = id;
            Tag = tag;
            Context = context;
        }

        public string Id { get; }
        public object Context { get; }
        public string Tag { get; }
    }

    /// <summary>The loaded ribbon handed to onLoad: records what the add-in invalidates.</summary>
    internal sealed class RibbonUI : IRibbonUI
    {
        private readonly List<string> _calls = new List<string>();

        public void Invalidate() => _calls.Add("Invalidate()");
        public void InvalidateControl(string ControlID) => _calls.Add("InvalidateControl(" + ControlID + ")");
        public void InvalidateControlMso(string ControlID) => _calls.Add("InvalidateControlMso(" + ControlID + ")");
        public void ActivateTab(string ControlID) => _calls.Add("ActivateTab(" + ControlID + ")");
        public void ActivateTabMso(string ControlID) => _calls.Add("ActivateTabMso(" + ControlID + ")");
        public void ActivateTabQ(string ControlID, string Namespace) => _calls.Add("ActivateTabQ(" + ControlID + ", " + Namespace + ")");

        /// <summary>The calls since the last time, oldest first.</summary>
        public List<string> TakeCalls()
        {
            var calls = _calls.ToList();
            _calls.Clear();
            return calls;
        }
    }

    /// <summary>Shows and clicks the controls of a ribbon XML, calling the add-in's callbacks by name as Office does.</summary>
    internal sealed class RibbonHost
    {
        private readonly object _addIn;
        private readonly XElement _root;
        private readonly Func<object> _context;

        public RibbonHost(object addIn, string xml, Func<object> context)
        {
            _addIn = addIn;
            _root = XDocument.Parse(xml).Root;
            _context = context;
        }

        public RibbonUI UI { get; } = new RibbonUI();

        /// <summary>Calls the customUI's onLoad with the ribbon.</summary>
        public void Load()
        {
            string onLoad = (string)_root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, new object[] { UI }, new[] { typeof(IRibbonUI) });
        }

        /// <summary>One line a control: kind, id, label, enabled state; indented by depth.</summary>
        public void Print(TextWriter output)
        {
            foreach (var e in _root.Descendants().Where(x => Id(x) != null))
            {
                var control = Control(e);
                var notes = new StringWriter();
                string label = (string)e.Attribute("label");
                if (label == null && e.Attribute("getLabel") != null) label = Get<string>(e, "getLabel", control, null, notes);
                bool enabled = Enabled(e, control, notes);
                output.WriteLine("{0}{1} {2} \"{3}\" {4}{5}", new string(' ', 2 * e.Ancestors().Count(x => Id(x) != null)), e.Name.LocalName, Id(e),
                    label ?? "", enabled ? "enabled" : "disabled", notes.ToString().TrimEnd());
            }
        }

        /// <summary>
        /// Clicks a control: asks getEnabled, then calls onAction with the signature of the control's kind.
        /// False when the control or its callback is missing or the callback failed.
        /// </summary>
        public bool Click(string id, string value, TextWriter output)
        {
            var e = _root.Descendants().FirstOrDefault(x => Id(x) == id);
            if (e == null)
            {
                output.WriteLine("click " + id + ": no control with this id");
                return false;
            }
            var control = Control(e);
            if (!Enabled(e, control, output))
            {
                output.WriteLine("click " + id + ": refused, the control is disabled");
                return true;
            }
            string onAction = (string)e.Attribute("onAction");
            if (onAction == null)
            {
                output.WriteLine("click " + id + ": the control has no onAction");
                return false;
            }

            object[] args;
            Type[] types;
            switch (e.Name.LocalName)
            {
                case "toggleButton":
                case "checkBox":
                    bool pressed = value != null ? value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                        : !(e.Attribute("getPressed") != null && Get<bool>(e, "getPressed", control, false, output));
                    args = new object[] { control, pressed };
                    types = new[] { typeof(IRibbonControl), typeof(bool) };
                    break;
                case "gallery":
                case "dropDown":
                    int index = value == null ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
                    string selectedId = (string)e.Elements().Where(x => x.Name.LocalName == "item").ElementAtOrDefault(index)?.Attribute("id");
                    if (selectedId == null && e.Attribute("getItemID") != null)
                        selectedId = (string)Call((string)e.Attribute("getItemID"), new object[] { control, index }, new[] { typeof(IRibbonControl), typeof(int) });
                    args = new object[] { control, selectedId ?? "", index };
                    types = new[] { typeof(IRibbonControl), typeof(string), typeof(int) };
                    break;
                default:
                    args = new object[] { control };
                    types = new[] { typeof(IRibbonControl) };
                    break;
            }

            output.WriteLine("click {0}: {1}({2})", id, onAction, string.Join(", ", args.Skip(1).Select(a => a is string s ? "\"" + s + "\"" : Convert.ToString(a, CultureInfo.InvariantCulture)).Prepend("control")));
            try
            {
                Call(onAction, args, types);
                return true;
            }
            catch (Exception ex)
            {
                output.WriteLine("click " + id + ": " + ex.Message);
                return false;
            }
        }

        private static string Id(XElement e) => (string)e.Attribute("id") ?? (string)e.Attribute("idQ");

        private RibbonControl Control(XElement e) => new RibbonControl(Id(e), (string)e.Attribute("tag") ?? "", _context());

        /// <summary>getEnabled when the control has it, else the enabled attribute (default true).</summary>
        private bool Enabled(XElement e, RibbonControl control, TextWriter output)
        {
            bool fallback = !string.Equals((string)e.Attribute("enabled"), "false", StringComparison.OrdinalIgnoreCase);
            return e.Attribute("getEnabled") == null ? fallback : Get(e, "getEnabled", control, fallback, output);
        }

        /// <summary>Calls a get* callback; when it fails, Office keeps the default and so does the host (with a line that says so).</summary>
        private T Get<T>(XElement e, string attribute, RibbonControl control, T fallback, TextWriter output)
        {
            try
            {
                object result = Call((string)e.Attribute(attribute), new object[] { control }, new[] { typeof(IRibbonControl) });
                return result is T t ? t : fallback;
            }
            catch (Exception ex)
            {
                output.WriteLine(" (" + attribute + " failed: " + ex.Message + ")");
                return fallback;
            }
        }

        /// <summary>Calls the add-in's public method of that name and signature, as Office's IDispatch call does.</summary>
        private object Call(string name, object[] args, Type[] types)
        {
            var method = _addIn.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, types, null);
            if (method == null)
                throw new MissingMethodException("callback " + name + "(" + string.Join(", ", types.Select(t => t.Name)) + ") not found");
            try
            {
                return method.Invoke(_addIn, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new InvalidOperationException(name + " threw " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, ex.InnerException);
            }
        }
    }
}
