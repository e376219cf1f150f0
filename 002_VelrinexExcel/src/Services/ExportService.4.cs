/*
 * Places a shape over a target rectangle, either scaled uniformly to fit inside it and centred, or
 * stretched to its exact bounds, and removes the shape the target marks for deletion. Each Office
 * property is set in its own try/catch, so one failed assignment does not stop the others, and all
 * failures are swallowed.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Velrinex.Core.Models;
using System.Windows.Forms;
using Velrinex.Core;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        // --- Fit shape to target preserving aspect + center it ---
        private void FitShapeToTargetPreserveAspect(dynamic shape, ExportService.ShapeReplacementTarget target)
        {
            if (shape == null || target == null) return;

            try
            {
                float shapeW = (float)(double)shape.Width;
                float shapeH = (float)(double)shape.Height;
                // A zero or negative size would break the scale division, so the shape is left
                // untouched.
                if (shapeW <= 0 || shapeH <= 0) return;

                // The smaller ratio keeps both sides inside the target: a 200x100 shape in a
                // 100x100 target gives scale 0.5, so 100x50, and a Top offset of 25.
                float scale = Math.Min(target.Width / shapeW, target.Height / shapeH);
                float newW = shapeW * scale;
                float newH = shapeH * scale;

                // Aspect koru, sonra boyutlar
                try { shape.LockAspectRatio = (int)Microsoft.Office.Core.MsoTriState.msoTrue; } catch { }

                try { shape.Width = newW; } catch { }
                try { shape.Height = newH; } catch { }

                try { shape.Left = target.Left + (target.Width - newW) / 2f; } catch { }
                try { shape.Top = target.Top + (target.Height - newH) / 2f; } catch { }
            }
            catch (Exception)
            {
                // Loglama yapılmıyor
            }
        }
        // --- Stretch shape to target bounds ---
        private void StretchShapeToTarget(dynamic shape, ExportService.ShapeReplacementTarget target)
        {
            if (shape == null || target == null) return;

            try
            {
                // The aspect lock is released first because, while it is on, setting Height would
                // also rescale the Width just assigned.
                try { shape.LockAspectRatio = (int)Microsoft.Office.Core.MsoTriState.msoFalse; } catch { }

                try { shape.Left = target.Left; } catch { }
                try { shape.Top = target.Top; } catch { }
                try { shape.Width = target.Width; } catch { }
                try { shape.Height = target.Height; } catch { }
            }
            catch (Exception)
            {
                // Loglama yapılmıyor
            }
        }
        private void DeleteReplacementTarget(ExportService.ShapeReplacementTarget target)
        {
            // A null target, or a target with no shape to delete, is a no-op.
            if (target?.ShapeToDelete == null) return;

            try
            {
                target.ShapeToDelete.Delete();
            }
            catch (Exception)
            {
                // Loglama yapılmıyor
            }
        }
    }
}
