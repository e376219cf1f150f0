// Stand-in for the Office object model (host code, not project code): the non-chart Excel enums, with Excel's numeric values.
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Excel's XlAutoFillType also has day, weekday, month, year, trend and flash fills (xlFillDays
    /// and others), which this stub leaves out.
    /// </summary>
    public enum XlAutoFillType { xlFillDefault = 0, xlFillCopy = 1, xlFillSeries = 2, xlFillFormats = 3, xlFillValues = 4 }
    public enum XlBordersIndex { xlDiagonalDown = 5, xlDiagonalUp = 6, xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }
    public enum XlLineStyle { xlContinuous = 1, xlDash = -4115, xlDashDot = 4, xlDashDotDot = 5, xlDot = -4118, xlDouble = -4119, xlSlantDashDot = 13, xlLineStyleNone = -4142 }
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlCellType { xlCellTypeBlanks = 4, xlCellTypeConstants = 2, xlCellTypeFormulas = -4123, xlCellTypeComments = -4144, xlCellTypeLastCell = 11, xlCellTypeVisible = 12, xlCellTypeAllFormatConditions = -4172, xlCellTypeSameFormatConditions = -4173, xlCellTypeAllValidation = -4174, xlCellTypeSameValidation = -4175 }
    public enum XlSpecialCellsValue { xlNumbers = 1, xlTextValues = 2, xlLogical = 4, xlErrors = 16 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlCutCopyMode { xlCopy = 1, xlCut = 2 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignCenterAcrossSelection = 7, xlHAlignDistributed = -4117, xlHAlignFill = 5, xlHAlignGeneral = 1, xlHAlignJustify = -4130, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignDistributed = -4117, xlVAlignJustify = -4130, xlVAlignTop = -4160 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlDirection { xlDown = -4121, xlToLeft = -4159, xlToRight = -4161, xlUp = -4162 }
    public enum XlLinkType { xlLinkTypeExcelLinks = 1, xlLinkTypeOLELinks = 2 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationAdd = 2, xlPasteSpecialOperationSubtract = 3, xlPasteSpecialOperationMultiply = 4, xlPasteSpecialOperationDivide = 5, xlPasteSpecialOperationNone = -4142 }
    public enum XlPasteType { xlPasteAll = -4104, xlPasteAllExceptBorders = 7, xlPasteColumnWidths = 8, xlPasteComments = -4144, xlPasteFormats = -4122, xlPasteFormulas = -4123, xlPasteFormulasAndNumberFormats = 11, xlPasteValidation = 6, xlPasteValues = -4163, xlPasteValuesAndNumberFormats = 12, xlPasteAllUsingSourceTheme = 13, xlPasteAllMergingConditionalFormats = 14 }
    /// <summary>
    /// Excel also defines the gradient patterns xlPatternLinearGradient and
    /// xlPatternRectangularGradient, which are absent from this stub.
    /// </summary>
    public enum XlPattern { xlPatternAutomatic = -4105, xlPatternChecker = 9, xlPatternCrissCross = 16, xlPatternDown = -4121, xlPatternGray16 = 17, xlPatternGray25 = -4124, xlPatternGray50 = -4125, xlPatternGray75 = -4126, xlPatternGray8 = 18, xlPatternGrid = 15, xlPatternHorizontal = -4128, xlPatternLightDown = 13, xlPatternLightHorizontal = 11, xlPatternLightUp = 14, xlPatternLightVertical = 12, xlPatternNone = -4142, xlPatternSemiGray75 = 10, xlPatternSolid = 1, xlPatternUp = -4162, xlPatternVertical = -4166 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2, xlUnderlineStyleDouble = -4119, xlUnderlineStyleSingleAccounting = 4, xlUnderlineStyleDoubleAccounting = 5 }
}
