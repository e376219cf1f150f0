using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Velrinex.Excel.Ribbon
{
    /// <summary>
    /// Loads PNG images from disk and converts them to OLE IPictureDisp, caching the results.
    /// </summary>
    internal static class IconLoader
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Save" and "save" share one entry. Only successful
        /// loads are cached, so a missing or failing image is retried on every call.
        /// </summary>
        private static readonly Dictionary<string, stdole.IPictureDisp> _cache =
            new Dictionary<string, stdole.IPictureDisp>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolved on first access and then reused for the life of the process.
        /// </summary>
        private static string _imageFolder;

        private static string ImageFolder
        {
            get
            {
                if (_imageFolder == null)
                {
                    // Try the assembly's location first
                    var assemblyDir = Path.GetDirectoryName(typeof(IconLoader).Assembly.Location);
                    var imagesPath = Path.Combine(assemblyDir, "Images");
                    if (Directory.Exists(imagesPath))
                    {
                        _imageFolder = imagesPath;
                    }
                    else
                    {
                        // With shadow copying, assemblyDir is the shadow copy folder.
                        // Try to find the Images folder next to the original CodeBase location.
                        try
                        {
                            // CodeBase is a file URI, and LocalPath turns it into a file system
                            // path. Any failure here falls through to the default below.
                            var codeBase = new Uri(typeof(IconLoader).Assembly.CodeBase);
                            var dir = Path.GetDirectoryName(codeBase.LocalPath);
                            imagesPath = Path.Combine(dir, "Images");
                            if (Directory.Exists(imagesPath))
                            {
                                _imageFolder = imagesPath;
                            }
                        }
                        catch { }

                        // Fallback: use assembly dir even if Images doesn't exist (so caching still works)
                        if (_imageFolder == null)
                        {
                            // Always set here, so the folder is never resolved again even if it
                            // appears later.
                            _imageFolder = Path.Combine(assemblyDir, "Images");
                        }
                    }
                }
                return _imageFolder;
            }
        }

        /// <summary>
        /// Loads a PNG image by name (without extension) and converts it to IPictureDisp.
        /// </summary>
        public static stdole.IPictureDisp LoadImage(string imageName)
        {
            stdole.IPictureDisp cachedResult;
            if (_cache.TryGetValue(imageName, out cachedResult))
                return cachedResult;

            try
            {
                var path = Path.Combine(ImageFolder, imageName + ".png");
                if (File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        var original = new Bitmap(fs);
                        // A Bitmap built from a stream needs that stream open for its whole
                        // lifetime. The copy detaches it, so the stream can close when the using
                        // block ends.
                        var clone = new Bitmap(original);
                        original.Dispose();
                        var picture = PictureDispHelper.GetIPictureDisp(clone);
                        _cache[imageName] = picture;
                        return picture;
                    }
                }
            }
            catch (Exception)
            {
                // Loading failed; no image is returned.
            }

            // Returned when the file is absent or any step of loading throws.
            return null;
        }
    }
}
