using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Velrinex.PowerPoint.Ribbon
{
    /// <summary>
    /// Loads ribbon icons from PNG files in the Images/ folder.
    /// Falls back to null if file doesn't exist (ribbon will show placeholder).
    /// </summary>
    internal static class IconLoader
    {
        // --- Caches ---
        private static readonly Dictionary<string, stdole.IPictureDisp> _cache =
            new Dictionary<string, stdole.IPictureDisp>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Image folder path – same folder as the assembly/DLL.
        /// </summary>
        private static string _imageFolder;
        /// <summary>
        /// Resolved once and cached for the process; a later change on disk is not picked up until
        /// the add-in reloads.
        /// </summary>
        private static string ImageFolder
        {
            get
            {
                if (_imageFolder == null)
                {
                    string dllFolder = Path.GetDirectoryName(typeof(IconLoader).Assembly.Location);
                    string imageDir = Path.Combine(dllFolder, "Images");
                    if (Directory.Exists(imageDir))
                    {
                        _imageFolder = imageDir;
                    }
                    else
                    {
                        // Fallback: check alongside code base (for shadow-copied add-ins)
                        try
                        {
                            // CodeBase is a file URI, so it goes through Uri.LocalPath to get a
                            // usable path; any parse failure is swallowed and the default below is
                            // used.
                            var uri = new Uri(typeof(IconLoader).Assembly.CodeBase);
                            string codeBase = uri.LocalPath;
                            string searchDir = Path.GetDirectoryName(codeBase);
                            imageDir = Path.Combine(searchDir, "Images");
                            if (Directory.Exists(imageDir))
                                _imageFolder = imageDir;
                        }
                        catch { }
                    }

                    // When neither folder exists the path still points at dllFolder\Images, so
                    // callers always get a non-null folder and File.Exists simply fails later.
                    if (_imageFolder == null)
                        _imageFolder = Path.Combine(dllFolder, "Images");
                }
                return _imageFolder;
            }
        }

        /// <summary>
        /// Loads an image by logical name (e.g. "new_deck_setup_32").
        /// Looks for a PNG file with matching name in the Images folder.
        /// Returns IPictureDisp compatible with VSTO ribbon controls.
        /// Returns null if the PNG file is not found (control shows blank).
        /// </summary>
        public static stdole.IPictureDisp LoadImage(string imageName)
        {
            // The cache is keyed case-insensitively, so "Icon_32" and "icon_32" share one entry.
            // Misses are not cached, so a missing file is looked up again on every call.
            if (_cache.TryGetValue(imageName, out var cached))
                return cached;

            try
            {
                string path = Path.Combine(ImageFolder, imageName + ".png");
                if (File.Exists(path))
                {
                    // Copy the loaded image into a standalone Bitmap so it no longer
                    // depends on the file stream before it is converted.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        Bitmap extBitmap = new Bitmap(fs);
                        // The copy is made while the stream is still open; a Bitmap built from a
                        // stream needs that stream for its whole lifetime, so the copy is what may
                        // outlive the using block.
                        Bitmap stdBitmap = new Bitmap(extBitmap);
                        extBitmap.Dispose();
                        var picDisp = PictureConverter.ImageToPictureDisp(stdBitmap);
                        _cache[imageName] = picDisp;
                        return picDisp;
                    }
                }
            }
            catch (Exception)
            {
                // File not found or load error – silent for production
            }

            // Null is the only result for a missing file or any load or conversion error.
            return null;
        }
    }

    /// <summary>
    /// Converts System.Drawing.Image to stdole.IPictureDisp
    /// This is the required type for IRibbonControl.getImage callback.
    /// Uses AxHost.GetIPictureDispFromPicture to create a properly marshallable IPictureDisp.
    /// </summary>
    internal static class PictureConverter
    {
        public static stdole.IPictureDisp ImageToPictureDisp(System.Drawing.Image image)
        {
            return AxHostConverter.GetIPictureDispFromImage(image);
        }

        /// <summary>
        /// Internal AxHost subtype used only for the static GetIPictureDispFromPicture call.
        /// AxHost.GetIPictureDispFromPicture is protected in the abstract AxHost, so calling
        /// it requires a type that can see the method from inside; an empty subclass gives us
        /// that access without needing an OLE container or hosting overhead.
        /// </summary>
        private class AxHostConverter : System.Windows.Forms.AxHost
        {
            /// <summary>
            /// Never called; it exists only so the nested type can reach the protected static
            /// converter.
            /// </summary>
            private AxHostConverter() : base(string.Empty) { }

            public static stdole.IPictureDisp GetIPictureDispFromImage(System.Drawing.Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }
    }
}
