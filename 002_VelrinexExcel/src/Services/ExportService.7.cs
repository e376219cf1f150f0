/*
 * Pastes an Excel range onto a PowerPoint slide as an editable table, making up to three attempts.
 * Each attempt prepares the clipboard from the range, pastes, and keeps the result only if it is a
 * single table shape.
 */
using System;
using System.Threading;
using HC = Velrinex.Core;
using OfficeInterop = Microsoft.Office.Interop.Excel;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        internal object PasteFormattedTable(dynamic slide, OfficeInterop.Range range)
        {
            dynamic pastedObject = null;
            Exception pasteException = null;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    // Pauses 100 ms before the second and third attempts.
                    Thread.Sleep(100);
                }

                dynamic clipboard = null;
                try
                {
                    HC.Utilities.NativeTableClipboard.Prepare(range);
                    clipboard = slide.Shapes.Paste();
                    // -1 is the Office true value; a picture or several shapes fails this check.
                    if (Convert.ToInt32(clipboard.Count) == 1
                        && Convert.ToInt32(clipboard[1].HasTable) == -1)
                    {
                        pastedObject = clipboard[1];
                        break;
                    }

                    // Throwing sends an unusable paste to the catch, which deletes it and records
                    // the error.
                    throw new InvalidOperationException("PowerPoint did not create an editable table.");
                }
                catch (Exception error)
                {
                    pasteException = error;
                    if (clipboard != null)
                    {
                        // Errors from deleting are ignored so the next attempt still runs.
                        try { clipboard.Delete(); } catch { }
                    }
                }
            }

            if (pastedObject == null)
            {
                // The last attempt's error becomes the inner exception.
                throw new InvalidOperationException(
                    "Could not paste a formatted table. Please copy the range again and retry. You can also use Export Image to preserve its appearance.",
                    pasteException);
            }

            return pastedObject;
        }
    }
}
