// Stand-in for the Office object model (host code, not project code): the parts of the COM runtime Office gives an add-in.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace Microsoft.Office
{
    /// <summary>
    /// Makes Marshal.ReleaseComObject/FinalReleaseComObject answer 0 for stand-in objects,
    /// Marshal.GetActiveObject return the running stand-in application, and
    /// AxHost.GetIPictureDispFromPicture wrap an image as an OLE picture (Mono implements none).
    /// Call Install() once at start.
    /// </summary>
    public static class ComRuntime
    {
        private static readonly object _gate = new object();
        private static readonly Dictionary<string, object> _running = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static bool _installed;

        /// <summary>Patches Marshal once; later calls do nothing.</summary>
        public static void Install()
        {
            lock (_gate)
            {
                if (_installed) return;
                var harmony = new Harmony("velrinex.stand-in.comruntime");
                var self = typeof(ComRuntime);
                harmony.Patch(typeof(Marshal).GetMethod(nameof(Marshal.ReleaseComObject), new[] { typeof(object) }),
                    prefix: new HarmonyMethod(self.GetMethod(nameof(ReleasePrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                harmony.Patch(typeof(Marshal).GetMethod(nameof(Marshal.FinalReleaseComObject), new[] { typeof(object) }),
                    prefix: new HarmonyMethod(self.GetMethod(nameof(ReleasePrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                harmony.Patch(typeof(Marshal).GetMethod(nameof(Marshal.GetActiveObject), new[] { typeof(string) }),
                    prefix: new HarmonyMethod(self.GetMethod(nameof(GetActiveObjectPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                harmony.Patch(typeof(System.Windows.Forms.AxHost).GetMethod("GetIPictureDispFromPicture", BindingFlags.NonPublic | BindingFlags.Static),
                    prefix: new HarmonyMethod(self.GetMethod(nameof(PictureDispPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                _installed = true;
            }
        }

        /// <summary>Registers a stand-in application as the running instance for a ProgID ("Excel.Application", ...).</summary>
        public static void RegisterRunning(string progId, object application)
        {
            lock (_gate) { _running[progId] = application; }
        }

        /// <summary>Removes the registration if it still names this application.</summary>
        public static void UnregisterRunning(string progId, object application)
        {
            lock (_gate)
            {
                if (_running.TryGetValue(progId, out var current) && ReferenceEquals(current, application))
                    _running.Remove(progId);
            }
        }

        /// <summary>The running stand-in application for a ProgID, or null.</summary>
        public static object GetRunning(string progId)
        {
            lock (_gate) { return _running.TryGetValue(progId, out var app) ? app : null; }
        }

        private static bool IsStandIn(object o)
        {
            return o != null && o.GetType().Assembly == typeof(ComRuntime).Assembly;
        }

        private static bool ReleasePrefix(object o, ref int __result)
        {
            if (o == null || !IsStandIn(o)) return true;
            __result = 0;
            return false;
        }

        private static bool PictureDispPrefix(System.Drawing.Image image, ref object __result)
        {
            __result = image == null ? null : new StandInPicture(image);
            return false;
        }

        private static bool GetActiveObjectPrefix(string progID, ref object __result)
        {
            var app = GetRunning(progID ?? "");
            if (app == null)
                throw new COMException("Operation unavailable (Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))", unchecked((int)0x800401E3));
            __result = app;
            return false;
        }
    }

    /// <summary>An OLE picture over an image, as Office receives ribbon images.</summary>
    public class StandInPicture : stdole.IPictureDisp
    {
        public StandInPicture(System.Drawing.Image image) { Image = image; }

        /// <summary>The picture's image.</summary>
        public System.Drawing.Image Image { get; }

        public int Handle => 0;
        public int hPal { get; set; }
        public short Type => 1;
        public int Width => Image.Width;
        public int Height => Image.Height;
        public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds) { }
    }
}
