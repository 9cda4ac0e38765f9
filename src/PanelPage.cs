using System.Windows.Controls;

namespace LanmeTo.Revit;

/// <summary>The side panel. Everything runs in the site page at <c>/revit</c>, in this process.</summary>
internal sealed class PanelPage : Page
{
    /// <summary>
    /// "panel" is the bridge sink name. "/revit" is appended to the base address.
    /// </summary>
    public PanelPage(Bridge bridge) => Content = new WebSurface(bridge, "panel", "/revit");
}
