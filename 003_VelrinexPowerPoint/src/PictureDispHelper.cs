using System.Drawing;
using stdole;

namespace Velrinex.PowerPoint
{
    /// <summary>
    /// Helper class for converting .NET Image objects to IPictureDisp (OLE Picture) for Ribbon XML loadImage.
    /// Based on the Microsoft VSTO Ribbon pattern.
    /// </summary>
    internal class PictureDispHelper : System.Windows.Forms.AxHost
    {
        /// <summary>
        /// Passing an empty CLSID is enough, because the class is only used to reach the protected
        /// static converter in AxHost.
        /// </summary>
        private PictureDispHelper() : base(string.Empty) {}

        /// <summary>
        /// Converts a System.Drawing.Image to IPictureDisp for use in Ribbon XML
        /// </summary>
        /// <param name="image">The image to convert</param>
        /// <returns>IPictureDisp interface that Ribbon XML loadImage can use</returns>
        public static IPictureDisp GetIPictureDisp(System.Drawing.Image image)
        {
            // GetIPictureDispFromPicture is protected on AxHost, which is why this helper inherits
            // from AxHost. The cast assumes the returned object implements IPictureDisp.
            return (IPictureDisp)GetIPictureDispFromPicture(image);
        }
    }
}
