// Stand-in for the Office object model (host code, not project code): the ribbon callback types of Office.
namespace Microsoft.Office.Core
{
    /// <summary>The control a ribbon callback is called for.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    /// <summary>The loaded ribbon: invalidation asks Office to call the get* callbacks again.</summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void InvalidateControlMso(string ControlID);
        void ActivateTab(string ControlID);
        void ActivateTabMso(string ControlID);
        void ActivateTabQ(string ControlID, string Namespace);
    }

    /// <summary>Implemented by an add-in that supplies ribbon XML.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
