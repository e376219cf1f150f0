// Stand-in host (host code, not project code): starts an Office add-in on the Office stand-in the way Office does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;

namespace Microsoft.Office.Host
{
    /// <summary>
    /// OfficeHost excel|powerpoint [--open FILE] [--select REF] [--ribbon] [--click ID[=VALUE]]... [--dump] [--save FILE]
    /// --select, --ribbon, --click, --dump and --save run in the order given, after the add-in has started.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: OfficeHost excel|powerpoint [--open FILE] [--select REF] [--ribbon] [--click ID[=VALUE]]... [--dump] [--save FILE]";

        [STAThread]
        private static int Main(string[] args)
        {
            string open = null;
            var steps = new List<(string option, string value)>();
            for (int i = 1; i < args.Length; i++)
            {
                string option = args[i];
                bool takesValue = option == "--open" || option == "--select" || option == "--click" || option == "--save";
                if (!takesValue && option != "--ribbon" && option != "--dump" || takesValue && i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
                string value = takesValue ? args[++i] : null;
                if (option == "--open") open = value; else steps.Add((option, value));
            }

            HostedApplication app;
            switch (args.Length == 0 ? "" : args[0].ToLowerInvariant())
            {
                case "excel":
                    ComRuntime.Install();
                    app = new ExcelHost();
                    break;
                case "powerpoint":
                    Console.WriteLine("PowerPoint is not available: the PowerPoint add-in and its stand-in do not exist yet.");
                    return 2;
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
            int rc = new Session(app).Run(open, steps);
            // Office ends the process whatever threads an add-in left running.
            Console.Out.Flush();
            Environment.Exit(rc);
            return rc;
        }
    }

    /// <summary>What the host needs of one Office application stand-in.</summary>
    internal abstract class HostedApplication
    {
        /// <summary>The add-in's assembly file, beside the exe.</summary>
        public abstract string AddInAssembly { get; }
        /// <summary>The [ProgId] of the add-in class.</summary>
        public abstract string ProgId { get; }
        /// <summary>The ribbon ID Office passes to GetCustomUI.</summary>
        public abstract string RibbonId { get; }
        /// <summary>The Application object handed to OnConnection.</summary>
        public abstract object Application { get; }
        /// <summary>The IRibbonControl.Context Office gives: the active window.</summary>
        public abstract object Context { get; }
        public abstract void Open(string file);
        public abstract void New();
        public abstract void Select(string reference);
        public abstract void Dump(TextWriter output);
        public abstract void Save(string file);
        public abstract void Quit();
    }

    /// <summary>One run: load the add-in, start it, do the steps, shut it down.</summary>
    internal sealed class Session
    {
        private readonly HostedApplication _app;
        private RibbonHost _ribbon;

        public Session(HostedApplication app)
        {
            _app = app;
        }

        public int Run(string open, List<(string option, string value)> steps)
        {
            object addIn = CreateAddIn(out string error);
            var extensibility = addIn as IDTExtensibility2;
            if (extensibility == null)
            {
                Console.WriteLine(error ?? "add-in " + _app.ProgId + " does not implement IDTExtensibility2");
                return 1;
            }

            Array custom = new object[0];
            try
            {
                // Real Office passes a COMAddIn object for the add-in as the third argument of
                // OnConnection; this host passes the add-in object itself.
                extensibility.OnConnection(_app.Application, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
                extensibility.OnStartupComplete(ref custom);
            }
            catch (Exception e)
            {
                Console.WriteLine("add-in failed to start: " + e);
                return 1;
            }
            Console.WriteLine("add-in started: " + addIn.GetType().FullName);

            int rc = 0;
            try
            {
                if (open != null) _app.Open(open); else _app.New();
                if (addIn is IRibbonExtensibility ribbonExtensibility)
                {
                    _ribbon = new RibbonHost(addIn, ribbonExtensibility.GetCustomUI(_app.RibbonId), () => _app.Context);
                    _ribbon.Load();
                }
                Pump();

                foreach (var (option, value) in steps)
                {
                    switch (option)
                    {
                        case "--select": _app.Select(value); break;
                        case "--ribbon": _ribbon?.Print(Console.Out); break;
                        case "--click":
                            int eq = value.IndexOf('=');
                            if (_ribbon == null || !_ribbon.Click(eq < 0 ? value : value.Substring(0, eq), eq < 0 ? null : value.Substring(eq + 1), Console.Out))
                                rc = 1;
                            break;
                        case "--dump": _app.Dump(Console.Out); break;
                        case "--save": _app.Save(value); Console.WriteLine("saved " + Path.GetFullPath(value)); break;
                    }
                    Pump();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("host error: " + e.Message);
                rc = 1;
            }
            finally
            {
                try
                {
                    extensibility.OnBeginShutdown(ref custom);
                    extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                }
                catch (Exception e)
                {
                    Console.WriteLine("add-in failed to shut down: " + e.Message);
                    rc = 1;
                }
                _app.Quit();
            }
            return rc;
        }

        /// <summary>Finds the class with the application's ProgId in the add-in assembly beside the exe and creates it.</summary>
        private object CreateAddIn(out string error)
        {
            error = null;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _app.AddInAssembly);
            if (!File.Exists(path))
            {
                error = "add-in assembly not found: " + path;
                return null;
            }
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == _app.ProgId);
            if (type == null)
            {
                error = "no class with ProgId " + _app.ProgId + " in " + path;
                return null;
            }
            return Activator.CreateInstance(type);
        }

        /// <summary>Runs the message loop a moment, as Office's UI thread does between commands, so the add-in's timers fire.</summary>
        private void Pump()
        {
            try
            {
                // Office's UI thread pumps messages all the time, but this host pumps for only 400
                // ms after start-up and after each step. A timer that is due later than that fires
                // only during a later step's pump, or never if no step follows.
                var until = DateTime.UtcNow.AddMilliseconds(400);
                while (DateTime.UtcNow < until)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }
            catch (Exception)
            {
            }
            if (_ribbon == null) return;
            foreach (string call in _ribbon.UI.TakeCalls()) Console.WriteLine("ribbon: " + call);
        }
    }
}
