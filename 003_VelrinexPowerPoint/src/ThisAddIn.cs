using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using Extensibility;
using Microsoft.Office.Core;

namespace Velrinex.PowerPoint
{
    [ComVisible(true)]
    [Guid("c7a4d6e3-4b5f-6a7b-0c9e-1f3d5a6b7c8d")]
    [ProgId("Velrinex.PowerPoint.ThisAddIn")]
    public partial class ThisAddIn : IDTExtensibility2, IRibbonExtensibility
    {
        #region Private Fields

        /// <summary>
        /// Null until the host supplies the application object; every public accessor below passes
        /// this field through unchanged.
        /// </summary>
        private Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        /// <summary>
        /// Created in GetCustomUI, so it stays null until the host asks for ribbon XML. Every
        /// ribbon callback checks it with ?. and does nothing while it is null.
        /// </summary>
        private PowerPointRibbon _ribbon;
        private Services.LinkManagerService _linkManagerService;
        private Services.ShapeToolsService _shapeToolsService;
        private Services.ColorToolsService _colorToolsService;
        private Services.DeckCheckService _deckCheckService;
        private Services.PresentationAutomationService _automationService;
        private Services.StyleService _styleService;
        private Services.ExplorerPaneService _explorerPaneService;
        private Services.KeyboardHookManager _keyboardHook;
        /// <summary>
        /// Keyed by the presentation's FullName, or "Untitled" when that is null. Two presentations
        /// with the same key share one entry, and the second is not added.
        /// </summary>
        private Dictionary<string, Presentation> _openPresentations;

        #endregion

        #region Windows API for DPI Awareness

        /// <summary>
        /// P/Invoke for SetProcessDpiAwareness (Windows 8.1+).
        /// Make the process DPI-aware so that we get accurate screen coordinates.
        /// </summary>
        [DllImport("shcore.dll", SetLastError = true)]
        private static extern int SetProcessDpiAwareness(int awareness);

        /// <summary>
        /// P/Invoke for SetProcessDPIAware (all Windows versions).
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the PowerPoint Application instance.
        /// </summary>
        public Microsoft.Office.Interop.PowerPoint.Application Application => _pptApp;

        /// <summary>
        /// Gets the Link Manager service for handling linked content operations.
        /// </summary>
        public Services.LinkManagerService LinkManager => _linkManagerService;

        /// <summary>
        /// Gets the Shape Tools service for shape operations.
        /// </summary>
        public Services.ShapeToolsService ShapeTools => _shapeToolsService;

        /// <summary>
        /// Gets the Color Tools service for color cycle and recolor operations.
        /// </summary>
        public Services.ColorToolsService ColorTools => _colorToolsService;

        /// <summary>
        /// Gets the Deck Check service for presentation checking operations.
        /// </summary>
        public Services.DeckCheckService DeckCheck => _deckCheckService;

        /// <summary>
        /// Gets the Presentation Automation service for presentation automation operations.
        /// </summary>
        public Services.PresentationAutomationService Automation => _automationService;

        /// <summary>
        /// Gets the Style service for style gallery operations.
        /// </summary>
        public Services.StyleService Styles => _styleService;

        /// <summary>
        /// Gets the Explorer Pane service for managing a dockable Links panel.
        /// </summary>
        public Services.ExplorerPaneService ExplorerPane => _explorerPaneService;

        #endregion

        #region IRibbonExtensibility Implementation

        /// <summary>
        /// Gets the custom Ribbon XML markup for the PowerPoint Ribbon interface.
        /// </summary>
        /// <param name="RibbonID">The ID of the Ribbon requesting XML</param>
        /// <returns>Ribbon XML markup</returns>
        public string GetCustomUI(string RibbonID)
        {
            // Each call replaces the previous ribbon instance, so callbacks always go to the one
            // created most recently.
            _ribbon = new PowerPointRibbon();
            return _ribbon.GetCustomUI(RibbonID);
        }

        /// <summary>
        /// Called when the Ribbon has finished loading.
        /// </summary>
        /// <param name="ribbonUI">The IRibbonUI interface for the loaded Ribbon</param>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            // Forward to the ribbon instance
            _ribbon?.Ribbon_Load(ribbonUI);
        }

        /// <summary>
        /// Loads an image from the Images folder next to the add-in.
        /// Used by Ribbon to define control images.
        /// </summary>
        /// <param name="imageName">Name of the image file (without extension)</param>
        /// <returns>IPictureDisp interface or null if not found</returns>
        public stdole.IPictureDisp LoadImage(string imageName)
        {
            // Any failure, such as an unreadable file or a bad image format, returns null, and the
            // control shows no image instead of raising an error into the host.
            try
            {
                // Try to get the image from the assembly location
                string imagePath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(ThisAddIn).Assembly.Location),
                    "Images",
                    imageName + ".png"
                );
                // A missing file returns null without an exception. The name gets ".png" appended,
                // so imageName must not include an extension.
                if (!System.IO.File.Exists(imagePath))
                    return null;

                // Image.FromFile keeps the file open for as long as the image exists, and this
                // image is never disposed here.
                System.Drawing.Image image = System.Drawing.Image.FromFile(imagePath);
                return PictureDispHelper.GetIPictureDisp(image);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region Ribbon Event Handlers

        /// <summary>
        /// Handles the Refresh All Links button click from the Ribbon.
        /// Refreshes all linked content in the current presentation.
        /// </summary>
        public void RefreshAllLinks_Click(IRibbonControl control)
        {
            _ribbon?.RefreshAllLinks_Click(control);
        }

        /// <summary>
        /// Handles the Refresh Selected button click from the Ribbon.
        /// Refreshes only the currently selected linked content.
        /// </summary>
        public void RefreshSelected_Click(IRibbonControl control)
        {
            _ribbon?.RefreshSelected_Click(control);
        }

        /// <summary>
        /// Handles the Manage Links button click from the Ribbon.
        /// Shows a dialog for managing linked content in the presentation.
        /// </summary>
        public void ManageLinks_Click(IRibbonControl control)
        {
            _ribbon?.ManageLinks_Click(control);
        }

        /// <summary>
        /// Handles the Highlight Links toggle button click from the Ribbon.
        /// Toggles visual highlighting of linked content in the presentation.
        /// </summary>
        public void HighlightLinks_Click(IRibbonControl control, bool pressed)
        {
            _ribbon?.HighlightLinks_Click(control, pressed);
        }

        /// <summary>
        /// Gets the pressed state for the Highlight Links toggle button.
        /// </summary>
        public bool HighlightLinks_GetPressed(IRibbonControl control)
        {
            // Reports not pressed until the ribbon exists, so the toggle starts unpressed.
            return _ribbon?.HighlightLinks_GetPressed(control) ?? false;
        }

        /// <summary>
        /// Handles the Import from Excel button click from the Ribbon.
        /// </summary>
        public void ImportFromExcel_Click(IRibbonControl control)
        {
            _ribbon?.ImportFromExcel_Click(control);
        }

        /// <summary>
        /// Handles the Import Range menu item click from the Ribbon.
        /// </summary>
        public void ImportRange_Click(IRibbonControl control)
        {
            _ribbon?.ImportRange_Click(control);
        }

        /// <summary>
        /// Handles the Import Chart menu item click from the Ribbon.
        /// </summary>
        public void ImportChart_Click(IRibbonControl control)
        {
            _ribbon?.ImportChart_Click(control);
        }

        /// <summary>
        /// Handles the Import as Image menu item click from the Ribbon.
        /// </summary>
        public void ImportAsImage_Click(IRibbonControl control)
        {
            _ribbon?.ImportAsImage_Click(control);
        }

        /// <summary>
        /// Handles the Page Ref button click from the Ribbon.
        /// </summary>
        public void InsertPageRef_Click(IRibbonControl control)
        {
            _ribbon?.InsertPageRef_Click(control);
        }

        /// <summary>
        /// Handles the Align Left button click from the Ribbon.
        /// </summary>
        public void AlignLeft_Click(IRibbonControl control)
        {
            _ribbon?.AlignLeft_Click(control);
        }

        /// <summary>
        /// Handles the Align Center button click from the Ribbon.
        /// </summary>
        public void AlignCenter_Click(IRibbonControl control)
        {
            _ribbon?.AlignCenter_Click(control);
        }

        /// <summary>
        /// Handles the Align Right button click from the Ribbon.
        /// </summary>
        public void AlignRight_Click(IRibbonControl control)
        {
            _ribbon?.AlignRight_Click(control);
        }

        /// <summary>
        /// Handles the Align Top button click from the Ribbon.
        /// </summary>
        public void AlignTop_Click(IRibbonControl control)
        {
            _ribbon?.AlignTop_Click(control);
        }

        /// <summary>
        /// Handles the Align Middle button click from the Ribbon.
        /// </summary>
        public void AlignMiddle_Click(IRibbonControl control)
        {
            _ribbon?.AlignMiddle_Click(control);
        }

        /// <summary>
        /// Handles the Align Bottom button click from the Ribbon.
        /// </summary>
        public void AlignBottom_Click(IRibbonControl control)
        {
            _ribbon?.AlignBottom_Click(control);
        }

        /// <summary>
        /// Handles the Center on Slide button click from the Ribbon.
        /// </summary>
        public void CenterOnSlide_Click(IRibbonControl control)
        {
            _ribbon?.CenterOnSlide_Click(control);
        }

        /// <summary>
        /// Handles the Stack Left button click from the Ribbon.
        /// </summary>
        public void StackLeft_Click(IRibbonControl control)
        {
            _ribbon?.StackLeft_Click(control);
        }

        /// <summary>
        /// Handles the Stack Right button click from the Ribbon.
        /// </summary>
        public void StackRight_Click(IRibbonControl control)
        {
            _ribbon?.StackRight_Click(control);
        }

        /// <summary>
        /// Handles the Stack Up button click from the Ribbon.
        /// </summary>
        public void StackUp_Click(IRibbonControl control)
        {
            _ribbon?.StackUp_Click(control);
        }

        /// <summary>
        /// Handles the Stack Down button click from the Ribbon.
        /// </summary>
        public void StackDown_Click(IRibbonControl control)
        {
            _ribbon?.StackDown_Click(control);
        }

        /// <summary>
        /// Handles the Distribute Horizontal button click from the Ribbon.
        /// </summary>
        public void DistributeHorizontal_Click(IRibbonControl control)
        {
            _ribbon?.DistributeHorizontal_Click(control);
        }

        /// <summary>
        /// Handles the Distribute Vertical button click from the Ribbon.
        /// </summary>
        public void DistributeVertical_Click(IRibbonControl control)
        {
            _ribbon?.DistributeVertical_Click(control);
        }

        /// <summary>
        /// Handles the Swap Top Left button click from the Ribbon.
        /// </summary>
        public void SwapTopLeft_Click(IRibbonControl control)
        {
            _ribbon?.SwapTopLeft_Click(control);
        }

        /// <summary>
        /// Handles the Swap Top Right button click from the Ribbon.
        /// </summary>
        public void SwapTopRight_Click(IRibbonControl control)
        {
            _ribbon?.SwapTopRight_Click(control);
        }

        /// <summary>
        /// Handles the Swap Bottom Left button click from the Ribbon.
        /// </summary>
        public void SwapBottomLeft_Click(IRibbonControl control)
        {
            _ribbon?.SwapBottomLeft_Click(control);
        }

        /// <summary>
        /// Handles the Swap Bottom Right button click from the Ribbon.
        /// </summary>
        public void SwapBottomRight_Click(IRibbonControl control)
        {
            _ribbon?.SwapBottomRight_Click(control);
        }

        /// <summary>
        /// Handles the Swap Center button click from the Ribbon.
        /// </summary>
        public void SwapCenter_Click(IRibbonControl control)
        {
            _ribbon?.SwapCenter_Click(control);
        }

        /// <summary>
        /// Handles the Copy Properties button click from the Ribbon.
        /// </summary>
        public void CopyProperties_Click(IRibbonControl control)
        {
            _ribbon?.CopyProperties_Click(control);
        }

        /// <summary>
        /// Handles the Apply Size button click from the Ribbon.
        /// </summary>
        public void ApplySize_Click(IRibbonControl control)
        {
            _ribbon?.ApplySize_Click(control);
        }

        /// <summary>
        /// Handles the Apply Height button click from the Ribbon.
        /// </summary>
        public void ApplyHeight_Click(IRibbonControl control)
        {
            _ribbon?.ApplyHeight_Click(control);
        }

        /// <summary>
        /// Handles the Apply Width button click from the Ribbon.
        /// </summary>
        public void ApplyWidth_Click(IRibbonControl control)
        {
            _ribbon?.ApplyWidth_Click(control);
        }

        /// <summary>
        /// Handles the Apply Position button click from the Ribbon.
        /// </summary>
        public void ApplyPosition_Click(IRibbonControl control)
        {
            _ribbon?.ApplyPosition_Click(control);
        }

        /// <summary>
        /// Handles the Apply Top button click from the Ribbon.
        /// </summary>
        public void ApplyTop_Click(IRibbonControl control)
        {
            _ribbon?.ApplyTop_Click(control);
        }

        /// <summary>
        /// Handles the Apply Left button click from the Ribbon.
        /// </summary>
        public void ApplyLeft_Click(IRibbonControl control)
        {
            _ribbon?.ApplyLeft_Click(control);
        }

        /// <summary>
        /// Handles the Apply V. Midpoint button click from the Ribbon.
        /// </summary>
        public void ApplyVMidpoint_Click(IRibbonControl control)
        {
            _ribbon?.ApplyVMidpoint_Click(control);
        }

        /// <summary>
        /// Handles the Apply H. Midpoint button click from the Ribbon.
        /// </summary>
        public void ApplyHMidpoint_Click(IRibbonControl control)
        {
            _ribbon?.ApplyHMidpoint_Click(control);
        }

        /// <summary>
        /// Handles the Apply Rotation button click from the Ribbon.
        /// </summary>
        public void ApplyRotation_Click(IRibbonControl control)
        {
            _ribbon?.ApplyRotation_Click(control);
        }

        /// <summary>
        /// Handles the Apply Bullets button click from the Ribbon.
        /// </summary>
        public void ApplyBullets_Click(IRibbonControl control)
        {
            _ribbon?.ApplyBullets_Click(control);
        }

        /// <summary>
        /// Handles the Apply Indents button click from the Ribbon.
        /// </summary>
        public void ApplyIndents_Click(IRibbonControl control)
        {
            _ribbon?.ApplyIndents_Click(control);
        }

        /// <summary>
        /// Handles the Apply Line Spacing button click from the Ribbon.
        /// </summary>
        public void ApplyLineSpacing_Click(IRibbonControl control)
        {
            _ribbon?.ApplyLineSpacing_Click(control);
        }

        /// <summary>
        /// Handles the Apply Margins button click from the Ribbon.
        /// </summary>
        public void ApplyMargins_Click(IRibbonControl control)
        {
            _ribbon?.ApplyMargins_Click(control);
        }

        /// <summary>
        /// Handles the Apply Shape Adj button click from the Ribbon.
        /// </summary>
        public void ApplyShapeAdj_Click(IRibbonControl control)
        {
            _ribbon?.ApplyShapeAdj_Click(control);
        }

        /// <summary>
        /// Handles the Apply Shape Type button click from the Ribbon.
        /// </summary>
        public void ApplyShapeType_Click(IRibbonControl control)
        {
            _ribbon?.ApplyShapeType_Click(control);
        }

        /// <summary>
        /// Handles the Apply Points button click from the Ribbon.
        /// </summary>
        public void ApplyPoints_Click(IRibbonControl control)
        {
            _ribbon?.ApplyPoints_Click(control);
        }

        #region Outline Controls Event Handlers

        /// <summary>
        /// Handles the Shape Outline Weight gallery click from the Ribbon.
        /// </summary>
        public void ShapeOutlineWeightGallery_Click(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _ribbon?.ShapeOutlineWeightGallery_Click(control, selectedId, selectedIndex);
        }

        /// <summary>
        /// Handles the Shape Outline Dash gallery click from the Ribbon.
        /// </summary>
        public void ShapeOutlineDashGallery_Click(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _ribbon?.ShapeOutlineDashGallery_Click(control, selectedId, selectedIndex);
        }

        /// <summary>
        /// Handles the Shape Outline Arrow gallery click from the Ribbon.
        /// </summary>
        public void ShapeOutlineArrowGallery_Click(IRibbonControl control, string selectedId, int selectedIndex)
        {
            _ribbon?.ShapeOutlineArrowGallery_Click(control, selectedId, selectedIndex);
        }

        /// <summary>
        /// Handles the More Lines dropdown button click from the Ribbon.
        /// </summary>
        public void OutlineMoreLines_Click(IRibbonControl control)
        {
            _ribbon?.OutlineMoreLines_Click(control);
        }

        /// <summary>
        /// Handles the More Arrows dropdown button click from the Ribbon.
        /// </summary>
        public void OutlineMoreArrows_Click(IRibbonControl control)
        {
            _ribbon?.OutlineMoreArrows_Click(control);
        }

        #endregion

        #region Nudge Event Handlers

        /// <summary>
        /// Handles the Nudge Up button click from the Ribbon.
        /// </summary>
        public void NudgeUp_Click(IRibbonControl control)
        {
            _ribbon?.NudgeUp_Click(control);
        }

        /// <summary>
        /// Handles the Nudge Down button click from the Ribbon.
        /// </summary>
        public void NudgeDown_Click(IRibbonControl control)
        {
            _ribbon?.NudgeDown_Click(control);
        }

        /// <summary>
        /// Handles the Nudge Left button click from the Ribbon.
        /// </summary>
        public void NudgeLeft_Click(IRibbonControl control)
        {
            _ribbon?.NudgeLeft_Click(control);
        }

        /// <summary>
        /// Handles the Nudge Right button click from the Ribbon.
        /// </summary>
        public void NudgeRight_Click(IRibbonControl control)
        {
            _ribbon?.NudgeRight_Click(control);
        }

        #endregion

        #region Color Cycle Event Handlers

        /// <summary>
        /// Handles the Font Color cycle button click from the Ribbon.
        /// </summary>
        public void PPTFontColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.PPTFontColorCycle_Click(control);
        }

        /// <summary>
        /// Handles the Font Color pick button click from the Ribbon.
        /// </summary>
        public void PPTFontColorPick_Click(IRibbonControl control)
        {
            _ribbon?.PPTFontColorPick_Click(control);
        }

        /// <summary>
        /// Handles the Font Color remove button click from the Ribbon.
        /// </summary>
        public void PPTFontColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.PPTFontColorRemove_Click(control);
        }

        /// <summary>
        /// Handles the Fill Color cycle button click from the Ribbon.
        /// </summary>
        public void PPTFillColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.PPTFillColorCycle_Click(control);
        }

        /// <summary>
        /// Handles the Fill Color pick button click from the Ribbon.
        /// </summary>
        public void PPTFillColorPick_Click(IRibbonControl control)
        {
            _ribbon?.PPTFillColorPick_Click(control);
        }

        /// <summary>
        /// Handles the Fill Color remove button click from the Ribbon.
        /// </summary>
        public void PPTFillColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.PPTFillColorRemove_Click(control);
        }

        /// <summary>
        /// Handles the Border Color cycle button click from the Ribbon.
        /// </summary>
        public void PPTBorderColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.PPTBorderColorCycle_Click(control);
        }

        /// <summary>
        /// Handles the Border Color pick button click from the Ribbon.
        /// </summary>
        public void PPTBorderColorPick_Click(IRibbonControl control)
        {
            _ribbon?.PPTBorderColorPick_Click(control);
        }

        /// <summary>
        /// Handles the Border Color remove button click from the Ribbon.
        /// </summary>
        public void PPTBorderColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.PPTBorderColorRemove_Click(control);
        }

        /// <summary>
        /// Gets the image for the PPT Font Color button.
        /// </summary>
        public stdole.IPictureDisp PPTFontColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.PPTFontColorImage_Get(control);
        }

        /// <summary>
        /// Gets the image for the PPT Fill Color button.
        /// </summary>
        public stdole.IPictureDisp PPTFillColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.PPTFillColorImage_Get(control);
        }

        /// <summary>
        /// Gets the image for the PPT Border Color button.
        /// </summary>
        public stdole.IPictureDisp PPTBorderColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.PPTBorderColorImage_Get(control);
        }

        /// <summary>
        /// Handles PPT color menu item label requests.
        /// </summary>
        public string PPTColorItem_GetLabel(IRibbonControl control)
        {
            // Falls back to the label "Color" when no ribbon exists yet.
            return _ribbon?.PPTColorItem_GetLabel(control) ?? "Color";
        }

        /// <summary>
        /// Handles PPT color menu item visibility requests.
        /// </summary>
        public bool PPTColorItem_GetVisible(IRibbonControl control)
        {
            // Items stay hidden until the ribbon exists.
            return _ribbon?.PPTColorItem_GetVisible(control) ?? false;
        }

        /// <summary>
        /// Handles PPT color menu item screentip requests.
        /// </summary>
        public string PPTColorItem_GetScreentip(IRibbonControl control)
        {
            return _ribbon?.PPTColorItem_GetScreentip(control) ?? "";
        }

        /// <summary>
        /// Handles PPT color menu item image requests.
        /// </summary>
        public stdole.IPictureDisp PPTColorItem_GetImage(IRibbonControl control)
        {
            return _ribbon?.PPTColorItem_GetImage(control);
        }

        /// <summary>
        /// Handles PPT color menu item keytip requests.
        /// </summary>
        public string PPTColorItem_GetKeytip(IRibbonControl control)
        {
            return _ribbon?.PPTColorItem_GetKeytip(control) ?? "";
        }

        /// <summary>
        /// Handles the Recolor (Extend) button click from the Ribbon.
        /// </summary>
        public void RecolorShapes_Click(IRibbonControl control)
        {
            _ribbon?.RecolorShapes_Click(control);
        }

        /// <summary>
        /// Handles the Freeze/Lock Colors button click from the Ribbon.
        /// </summary>
        public void FreezeColors_Click(IRibbonControl control)
        {
            _ribbon?.FreezeColors_Click(control);
        }

        /// <summary>
        /// Handles the Convert to Grayscale button click from the Ribbon.
        /// </summary>
        public void FixGrayscale_Click(IRibbonControl control)
        {
            _ribbon?.FixGrayscale_Click(control);
        }

        #endregion

        #region Deck Check Event Handlers

        /// <summary>
        /// Handles the Reformat View button click from the Ribbon.
        /// </summary>
        public void ReformatView_Click(IRibbonControl control)
        {
            _ribbon?.ReformatView_Click(control);
        }

        /// <summary>
        /// Handles the Deck Check button click from the Ribbon.
        /// </summary>
        public void DeckCheck_Click(IRibbonControl control)
        {
            _ribbon?.DeckCheck_Click(control);
        }

        /// <summary>
        /// Handles the Corporate Dictionary button click from the Ribbon.
        /// </summary>
        public void CorporateDictionary_Click(IRibbonControl control)
        {
            _ribbon?.CorporateDictionary_Click(control);
        }

        /// <summary>
        /// Handles the Set Proofing Language button click from the Ribbon.
        /// </summary>
        public void SetProofingLanguage_Click(IRibbonControl control)
        {
            _ribbon?.SetProofingLanguage_Click(control);
        }

        /// <summary>
        /// Handles the AI Review button click from the Ribbon.
        /// </summary>
        public void AiReview_Click(IRibbonControl control)
        {
            _ribbon?.AiReview_Click(control);
        }

        /// <summary>
        /// Handles the AI Review Settings button click from the Ribbon.
        /// </summary>
        public void AiReviewSettings_Click(IRibbonControl control)
        {
            _ribbon?.AiReviewSettings_Click(control);
        }

        /// <summary>
        /// Gets the image for the AI Review button.
        /// </summary>
        public stdole.IPictureDisp AiReviewImage_Get(IRibbonControl control)
        {
            return _ribbon?.AiReviewImage_Get(control);
        }

        /// <summary>
        /// Handles the Generate Agenda button click from the Ribbon.
        /// </summary>
        public void GenerateAgenda_Click(IRibbonControl control)
        {
            _ribbon?.GenerateAgenda_Click(control);
        }

        #endregion

        #region Generate Elements Event Handlers

        /// <summary>
        /// Handles the Confidential stamp button click from the Ribbon.
        /// </summary>
        public void AddConfidentialStamp_Click(IRibbonControl control)
        {
            _ribbon?.AddConfidentialStamp_Click(control);
        }

        /// <summary>
        /// Handles the Draft stamp button click from the Ribbon.
        /// </summary>
        public void AddDraftStamp_Click(IRibbonControl control)
        {
            _ribbon?.AddDraftStamp_Click(control);
        }

        /// <summary>
        /// Handles the Internal stamp button click from the Ribbon.
        /// </summary>
        public void AddInternalStamp_Click(IRibbonControl control)
        {
            _ribbon?.AddInternalStamp_Click(control);
        }

        /// <summary>
        /// Handles the Custom stamp button click from the Ribbon.
        /// </summary>
        public void AddCustomStamp_Click(IRibbonControl control)
        {
            _ribbon?.AddCustomStamp_Click(control);
        }

        /// <summary>
        /// Handles the Sticky Memo button click from the Ribbon.
        /// </summary>
        public void AddStickyMemo_Click(IRibbonControl control)
        {
            _ribbon?.AddStickyMemo_Click(control);
        }

        /// <summary>
        /// Handles the Turbo Shape button click from the Ribbon.
        /// </summary>
        public void InsertTurboShape_Click(IRibbonControl control)
        {
            _ribbon?.InsertTurboShape_Click(control);
        }

        /// <summary>
        /// Handles the Harvey Ball button click from the Ribbon.
        /// </summary>
        public void InsertHarveyBall_Click(IRibbonControl control)
        {
            _ribbon?.InsertHarveyBall_Click(control);
        }

        /// <summary>
        /// Handles the Progress Bar button click from the Ribbon.
        /// </summary>
        public void InsertProgressBar_Click(IRibbonControl control)
        {
            _ribbon?.InsertProgressBar_Click(control);
        }

        /// <summary>
        /// Handles the Rating Bar button click from the Ribbon.
        /// </summary>
        public void InsertRatingBar_Click(IRibbonControl control)
        {
            _ribbon?.InsertRatingBar_Click(control);
        }

        /// <summary>
        /// Handles the Thermometer button click from the Ribbon.
        /// </summary>
        public void InsertThermometer_Click(IRibbonControl control)
        {
            _ribbon?.InsertThermometer_Click(control);
        }

        /// <summary>
        /// Handles the Traffic Light button click from the Ribbon.
        /// </summary>
        public void InsertTrafficLight_Click(IRibbonControl control)
        {
            _ribbon?.InsertTrafficLight_Click(control);
        }

        /// <summary>
        /// Handles the Toggle button click from the Ribbon.
        /// </summary>
        public void InsertToggle_Click(IRibbonControl control)
        {
            _ribbon?.InsertToggle_Click(control);
        }

        /// <summary>
        /// Handles the Arrow button click from the Ribbon.
        /// </summary>
        public void InsertArrow_Click(IRibbonControl control)
        {
            _ribbon?.InsertArrow_Click(control);
        }

        /// <summary>
        /// Handles the Checkbox button click from the Ribbon.
        /// </summary>
        public void InsertCheckbox_Click(IRibbonControl control)
        {
            _ribbon?.InsertCheckbox_Click(control);
        }

        /// <summary>
        /// Handles the Notice button click from the Ribbon.
        /// </summary>
        public void InsertNotice_Click(IRibbonControl control)
        {
            _ribbon?.InsertNotice_Click(control);
        }

        /// <summary>
        /// Handles the Callout button click from the Ribbon.
        /// </summary>
        public void InsertCallout_Click(IRibbonControl control)
        {
            _ribbon?.InsertCallout_Click(control);
        }

        /// <summary>
        /// Handles the Generate Tombstone button click from the Ribbon.
        /// </summary>
        public void GenerateTombstone_Click(IRibbonControl control)
        {
            _ribbon?.GenerateTombstone_Click(control);
        }

        #endregion

        #region Styles Event Handlers

        /// <summary>
        /// Handles the Apply Style button click from the Ribbon.
        /// </summary>
        public void ApplyStyle_Click(IRibbonControl control)
        {
            _ribbon?.ApplyStyle_Click(control);
        }

        /// <summary>
        /// Handles the Define Style button click from the Ribbon.
        /// </summary>
        public void DefineStyle_Click(IRibbonControl control)
        {
            _ribbon?.DefineStyle_Click(control);
        }

        /// <summary>
        /// Handles the Manage Styles button click from the Ribbon.
        /// </summary>
        public void ManageStyles_Click(IRibbonControl control)
        {
            _ribbon?.ManageStyles_Click(control);
        }

        #endregion

        #region Library Event Handlers

        /// <summary>
        /// Handles the Library dropdown button click from the Ribbon.
        /// </summary>
        public string LibraryMenu_GetContent(IRibbonControl control)
        {
            // With no ribbon, returns a valid empty menu in the customUI namespace, because
            // dynamic menu content must be well-formed XML.
            return _ribbon?.LibraryMenu_GetContent(control) ?? "<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"/>";
        }

        /// <summary>
        /// Handles the Library item click from the Ribbon.
        /// </summary>
        public void LibraryInsertItem_Click(IRibbonControl control)
        {
            _ribbon?.LibraryInsertItem_Click(control);
        }

        /// <summary>
        /// Handles the Save to Library button click from the Ribbon.
        /// </summary>
        public void SaveToLibrary_Click(IRibbonControl control)
        {
            _ribbon?.SaveToLibrary_Click(control);
        }

        /// <summary>
        /// Handles the Manage Library button click from the Ribbon.
        /// </summary>
        public void ManageLibrary_Click(IRibbonControl control)
        {
            _ribbon?.ManageLibrary_Click(control);
        }

        /// <summary>
        /// Handles the Insert from Library button click from the Ribbon.
        /// </summary>
        public void InsertFromLibrary_Click(IRibbonControl control)
        {
            _ribbon?.InsertFromLibrary_Click(control);
        }

        /// <summary>
        /// Handles the Publish to Library button click from the Ribbon.
        /// </summary>
        public void PublishToLibrary_Click(IRibbonControl control)
        {
            _ribbon?.PublishToLibrary_Click(control);
        }

        #endregion

        #region Links Event Handlers

        /// <summary>
        /// Handles the Manage Links button click from the Ribbon Links group.
        /// </summary>
        public void ManageSlideLinks_Click(IRibbonControl control)
        {
            _ribbon?.ManageSlideLinks_Click(control);
        }

        #endregion

        #region Share Event Handlers

        /// <summary>
        /// Handles the Prepare to Share button click from the Ribbon.
        /// </summary>
        public void PrepareToShare_Click(IRibbonControl control)
        {
            _ribbon?.PrepareToShare_Click(control);
        }

        /// <summary>
        /// Handles the Sanitize button click from the Ribbon.
        /// </summary>
        public void Sanitize_Click(IRibbonControl control)
        {
            _ribbon?.Sanitize_Click(control);
        }

        /// <summary>
        /// Handles the Lock Slides button click from the Ribbon.
        /// </summary>
        public void LockSlides_Click(IRibbonControl control)
        {
            _ribbon?.LockSlides_Click(control);
        }

        /// <summary>
        /// Handles the Airplane Mode toggle button click from the Ribbon.
        /// </summary>
        public void AirplaneMode_Click(IRibbonControl control)
        {
            _ribbon?.AirplaneMode_Click(control);
        }

        /// <summary>
        /// Gets the pressed state for the Airplane Mode toggle button.
        /// </summary>
        public bool AirplaneMode_GetPressed(IRibbonControl control)
        {
            return _ribbon?.AirplaneMode_GetPressed(control) ?? false;
        }

        #endregion

        #region Finalize Event Handlers

        /// <summary>
        /// Handles the Save Up button click from the Ribbon.
        /// </summary>
        public void SaveUp_Click(IRibbonControl control)
        {
            _ribbon?.SaveUp_Click(control);
        }

        /// <summary>
        /// Handles the PDF to Folder button click from the Ribbon.
        /// </summary>
        public void PDFtoFolder_Click(IRibbonControl control)
        {
            _ribbon?.PDFtoFolder_Click(control);
        }

        /// <summary>
        /// Handles the Toggle Links Panel button click from the Ribbon.
        /// </summary>
        public void ToggleExplorerPane_Click(IRibbonControl control)
        {
            _ribbon?.ToggleExplorerPane_Click(control);
        }

        /// <summary>
        /// Handles the Show Color Palette button click from the Ribbon.
        /// </summary>
        public void ShowColorPalette_Click(IRibbonControl control)
        {
            _ribbon?.ShowColorPalette_Click(control);
        }

        /// <summary>
        /// Handles the Show Color Cycles button click from the Ribbon.
        /// </summary>
        public void ShowColorCycles_Click(IRibbonControl control)
        {
            _ribbon?.ShowColorCycles_Click(control);
        }

        /// <summary>
        /// Handles the PPT Shortcuts button click from the Ribbon.
        /// </summary>
        public void ShowShortcuts_Click(IRibbonControl control)
        {
            _ribbon?.ShowShortcuts_Click(control);
        }

        /// <summary>
        /// Gets the label for the License button.
        /// </summary>
        public string License_GetLabel(IRibbonControl control)
        {
            // Shows "Activate" until the ribbon supplies its own label.
            return _ribbon?.License_GetLabel(control) ?? "Activate";
        }

        /// <summary>
        /// Handles the License button click from the Ribbon.
        /// </summary>
        public void License_Click(IRibbonControl control)
        {
            _ribbon?.License_Click(control);
        }

        /// <summary>
        /// Gets whether a button is enabled.
        /// </summary>
        public bool Button_GetEnabled(IRibbonControl control)
        {
            // Controls that use this callback stay disabled until the ribbon exists.
            return _ribbon?.Button_GetEnabled(control) ?? false;
        }

        #endregion

        #region IDTExtensibility2 Event Handlers

        /// <summary>
        /// Required by IDTExtensibility2. Nothing needs to happen when the set of loaded add-ins
        /// changes.
        /// </summary>
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>
        /// Required by IDTExtensibility2. Startup needs no extra work here.
        /// </summary>
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>
        /// Required by IDTExtensibility2. Shutdown needs no extra work here.
        /// </summary>
        public void OnBeginShutdown(ref System.Array custom)
        {
        }

        #endregion
        #endregion
        #endregion

        #region Application Event Handlers


        /// <summary>
        /// Handles the PresentationOpen event.
        /// </summary>
        /// <param name="Pres">The opened presentation</param>
        private void Application_PresentationOpen(Presentation Pres)
        {
            // Exceptions are swallowed so that a failure in tracking or scanning never stops the
            // presentation from opening.
            try
            {
                // Track the presentation for more control
                TrackPresentation(Pres);

                // Scan for any existing links in the presentation
                ScanForExistingLinks(Pres);
            }
            catch (Exception)
            {
                // Silent failure for presentation opening
            }
        }

        /// <summary>
        /// Handles the PresentationClose event.
        /// </summary>
        /// <param name="Pres">The closing presentation</param>
        private void Application_PresentationClose(Presentation Pres)
        {
            // Exceptions are swallowed so that cleanup never disrupts the host while a
            // presentation closes.
            try
            {
                // Clean up resources for this presentation
                UntrackPresentation(Pres);
            }
            catch (Exception)
            {
                // Silent failure for presentation closing
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Tracks a presentation for management purposes.
        /// </summary>
        /// <param name="pres">The presentation to track</param>
        private void TrackPresentation(Presentation pres)
        {
            try
            {
                if (pres == null)
                    return;

                // Unsaved presentations all fall back to the same "Untitled" key, so only the
                // first one is tracked.
                string presPath = pres.FullName ?? "Untitled";
                // The first presentation stored under a key is kept; a later one with the same key
                // does not replace it.
                if (!_openPresentations.ContainsKey(presPath))
                {
                    _openPresentations[presPath] = pres;
                }
            }
            catch (Exception)
            {
                // Silent failure for tracking
            }
        }

        /// <summary>
        /// Removes a presentation from tracking.
        /// </summary>
        /// <param name="pres">The presentation to stop tracking</param>
        private void UntrackPresentation(Presentation pres)
        {
            try
            {
                if (pres == null)
                    return;

                // The key must be built exactly as in TrackPresentation, or the entry will not be
                // found and removed.
                string presPath = pres.FullName ?? "Untitled";
                if (_openPresentations.ContainsKey(presPath))
                {
                    _openPresentations.Remove(presPath);
                }
            }
            catch (Exception)
            {
                // Silent failure for cleanup
            }
        }

        /// <summary>
        /// Scans a presentation for existing linked content.
        /// </summary>
        /// <param name="pres">The presentation to scan</param>
        private void ScanForExistingLinks(Presentation pres)
        {
            try
            {
                // Returns early when the presentation or its slide collection is null.
                if (pres?.Slides == null)
                    return;

                // Scan for shapes with link tags
                foreach (Slide slide in pres.Slides)
                {
                    if (slide?.Shapes != null)
                    {
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                        {
                            // Each shape has its own try block, so one failing shape does not stop
                            // the scan of the rest.
                            try
                            {
                                // Check for our link tags
                                if (shape?.Tags != null && shape.Tags.Count > 0)
                                {
                                    // COM tag collections are 1-based, so i runs from 1 through
                                    // Count.
                                    for (int i = 1; i <= shape.Tags.Count; i++)
                                    {
                                        try
                                        {
                                            // Tag names are compared by exact match, and the loop
                                            // stops at the first "FT_LinkId".
                                            string tagName = shape.Tags.Name(i);
                                            if (tagName == "FT_LinkId")
                                            {
                                                // Found our link tag - this is a linked object
                                                break;
                                            }
                                        }
                                        catch
                                        {
                                            // A tag that cannot be read is skipped and the next
                                            // index is tried.
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // Continue scanning other shapes
                                continue;
                            }
                            finally
                            {
                                // The RCW is released on every path, including continue, because
                                // the finally block always runs.
                                if (shape != null)
                                    Marshal.ReleaseComObject(shape);
                            }
                        }
                        // The slide is released only when its Shapes collection was non-null.
                        // Slides without one are not released here.
                        if (slide != null)
                            Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception)
            {
                // Silent failure for link scanning
            }
        }

        #endregion

        #region Hook Event Handlers

        /// <summary>
        /// Handles the Insert Page Ref hotkey.
        /// </summary>
        private void HookInsertPageRef()
        {
            try
            {
                // A null control is passed because the hotkey has no ribbon control. The handler
                // must accept null.
                _ribbon?.InsertPageRef_Click(null);
            }
            catch (Exception)
            {
                // Silent failure
            }
        }

        /// <summary>
        /// Handles the Highlight Links hotkey.
        /// </summary>
        private void HookHighlightLinks()
        {
            try
            {
                // Always passes false, so the hotkey does not reflect the current toggle state of
                // the button.
                _ribbon?.HighlightLinks_Click(null, false);
            }
            catch (Exception)
            {
                // Silent failure
            }
        }

        #endregion
    }
}
