// Stand-in for the Office object model (host code, not project code).
// Holds the Microsoft.Office.Interop.PowerPoint namespace open so the Excel add-in's
// `using PowerPoint = Microsoft.Office.Interop.PowerPoint;` resolves; the PowerPoint stand-in fills it.
namespace Microsoft.Office.Interop.PowerPoint
{
    internal static class NamespaceMarker
    {
    }
}
