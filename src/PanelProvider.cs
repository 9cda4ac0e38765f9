/*
 * Gives Revit a dockable pane showing the element passed in, docked on the right and hidden until
 * opened.
 */
using Autodesk.Revit.UI;
using System.Windows;

namespace LanmeTo.Revit;

internal sealed class PanelProvider : IDockablePaneProvider
{
    public PanelProvider(FrameworkElement page) => _page = page;
    private readonly FrameworkElement _page;

    /// <summary>
    /// Revit calls this when the pane is registered and reads these settings from the data.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = _page;
        data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
        data.VisibleByDefault = false;
    }
}
