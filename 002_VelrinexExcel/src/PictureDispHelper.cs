/*
 * Converts System.Drawing images to OLE IPictureDisp objects using AxHost's protected static
 * converter.
 */
using stdole;
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.Excel
{
    internal class PictureDispHelper : AxHost
    {
        /// <summary>
        /// The constructor is private because the subclass exists only to reach AxHost's protected
        /// static members.
        /// </summary>
        private PictureDispHelper() : base(string.Empty)
        {
        }

        public static IPictureDisp GetIPictureDisp(System.Drawing.Image image)
        {
            return (IPictureDisp)GetIPictureDispFromPicture(image);
        }
    }
}
