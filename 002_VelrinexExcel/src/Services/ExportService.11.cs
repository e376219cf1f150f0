/*
 * Moves a shape's unindexed FT_ tags into index-0 text-link tags, and pastes the clipboard into
 * the active Word document. The migration reads all FT_ tags into a case-insensitive map, then
 * writes each known key under the FT_TextLink_0_ prefix, and any failure is silently ignored. The
 * paste attaches to an already running Word instance through COM and shows a message box if Word
 * is absent, has no document, or the paste throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Velrinex.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        private void MigrateSingleTextLinkToIndexed(dynamic shape)
        {
            try
            {
                // Names are stored upper-cased so the later "FT_" + key.ToUpperInvariant() lookup
                // matches any original casing; with duplicate names the last value wins.
                var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int count = (int)shape.Tags.Count;
                // The COM Tags collection is 1-based, so indices run from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    string name = shape.Tags.Name(i);
                    string val = shape.Tags.Value(i);
                    if (name != null && name.StartsWith("FT_", StringComparison.OrdinalIgnoreCase))
                       tags[name.ToUpperInvariant()] = val ?? "";
                }
                
                string newPrefix = "FT_TextLink_0_"; // Defaulting to 0 for single links
                
                // For example, "SourcePath" is read from FT_SOURCEPATH and written as
                // FT_TextLink_0_SourcePath.
                string[] keys = { "LinkId", "SourcePath", "SourceSheet", "SourceRange", "ExportFormat", "LastRefresh", "TextStart", "TextLength", "TableRow", "TableCol" };
                
                foreach (var key in keys)
                {
                    string oldKey = "FT_" + key.ToUpperInvariant();
                    // Missing or empty old values are skipped so no blank indexed tags are
                    // written; the old FT_ tags are left in place.
                    if (tags.ContainsKey(oldKey) && !string.IsNullOrEmpty(tags[oldKey]))
                       shape.Tags.Add(newPrefix + key, tags[oldKey]);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Records a slide, a position and size in the slide's float units, and a shape to remove.
        /// </summary>
        private class ShapeReplacementTarget
        {
            public dynamic Slide;
            public float Left;
            public float Top;
            public float Width;
            public float Height;
            public dynamic ShapeToDelete;
        }
        
        private void PasteToWord()
        {
            dynamic wordApp = null;
            try
            {
                // Throws COMException when no running Word instance is registered, which ends the
                // method after a warning.
                wordApp = Marshal.GetActiveObject("Word.Application");
            }
            catch (COMException)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Microsoft Word is not open.\n\nPlease open a Word document first, then try again.",
                    "Velrinex - Export to Word",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var doc = wordApp.ActiveDocument;
                if (doc == null)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "No active Word document found.\n\nPlease open or create a Word document first.",
                        "Velrinex - Export to Word",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                var selection = wordApp.Selection;
                // Pastes at the current selection of the active document, then brings Word to the
                // front.
                selection.Paste();
                wordApp.Activate();
            }
            catch (Exception ex)
            {
                // Any other COM or runtime failure is reported with its message instead of
                // propagating.
                System.Windows.Forms.MessageBox.Show(
                    "Error pasting to Word: " + ex.Message,
                    "Velrinex - Export to Word",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
