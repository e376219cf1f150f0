using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Velrinex.Excel.Services;
using Velrinex.Core.Models;
using Newtonsoft.Json;





namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// Returns the slide to export onto, or null when no presentation is open; callers must
        /// handle null. Slide choice order is the active window's slide, then the last slide, then
        /// a new blank slide.
        /// </summary>
        private dynamic GetCurrentSlide(dynamic pptApp)
        {
            // Simple check - if no presentations are open, show error message
            if ((int)pptApp.Presentations.Count == 0)
            {
                MessageBox.Show("No active PowerPoint presentation found.\n\n" +
                              "Please open or create a presentation first.",
                              "Velrinex - Export to PowerPoint",
                              MessageBoxButtons.OK,
                              MessageBoxIcon.Warning);
                // Null here means the user was already warned, so the caller should stop without a
                // second message.
                return null;
            }
            
            // Get the active presentation
            dynamic pres = pptApp.ActivePresentation;
            dynamic slide = null;
            
            // Wrap the entire slide access in a try-catch
            try
            {
                // Get the current slide from the active window
                slide = pptApp.ActiveWindow.View.Slide;
            }
            catch
            {
                // Fall back to last slide or add new slide if needed
                if ((int)pres.Slides.Count > 0)
                {
                    // Access the last slide
                    slide = pres.Slides[pres.Slides.Count];
                }
                else
                {
                    // Add a new slide at first position
                    slide = pres.Slides.Add(1, 12); // 12 is ppLayoutBlank
                }
            }
            
            // When the view has no single slide the fallback runs, so the result can differ from
            // what the user sees.
            return slide;
        }
        
    }
}
