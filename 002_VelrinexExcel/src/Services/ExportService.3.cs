/*
 * Reads the current PowerPoint selection through late-bound COM calls and, for a shape selection
 * on a slide, captures the first selected shape's slide, position and size, keeping the shape
 * itself as ShapeToDelete. Any missing object or failed call yields null instead of an exception.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Microsoft.CSharp.RuntimeBinder;
using System.Drawing;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        #region Image Replacement for Shapes

        /// <summary>
        /// Gets information about the target shape for image replacement using late binding.
        /// </summary>
        private ShapeReplacementTarget? TryGetShapeReplacementTarget(dynamic pptApp)
        {
            if (pptApp == null) return null;

            try
            {
                dynamic? activeWindow = pptApp.ActiveWindow;
                if (activeWindow == null) return null;

                dynamic? selection = activeWindow.Selection;
                if (selection == null) return null;

                // Check if a shape is selected
                int selectionType = (int)selection.Type;
                // Only a shape selection continues; any other selection type returns null.
                if (selectionType != 2) // ppSelectionShapes = 2
                    return null;

                dynamic? shapeRange = selection.ShapeRange;
                if (shapeRange == null || (int)shapeRange.Count < 1) return null;

                // COM collections are 1-based, so this takes the first shape when several are
                // selected.
                dynamic shape = shapeRange[1];
                dynamic? slide = null;

                // View.Slide can throw in views without a current slide; slide then stays null and
                // the method returns null.
                try { slide = activeWindow.View.Slide; } catch { }

                if (slide == null) return null;

                return new ShapeReplacementTarget
                {
                    Slide = slide,
                    Left = (float)(double)shape.Left,
                    Top = (float)(double)shape.Top,
                    Width = (float)(double)shape.Width,
                    Height = (float)(double)shape.Height,
                    ShapeToDelete = shape
                };
            }
            catch
            {
                // Any COM or binder failure ends the lookup as no target.
                return null;
            }
        }
        #endregion
    }
}
