/*
 * Shows the LanmeTo dockable pane when it is hidden and hides it when it is shown. ReadOnly mode
 * is enough because no model data changes. If the pane was not registered at startup, the user is
 * told to restart Revit and the command is cancelled. Any exception is logged, copied into message
 * and reported as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

[Transaction(TransactionMode.ReadOnly)]
public class TogglePanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            if (!DockablePane.PaneIsRegistered(App.PaneId))
            {
                TaskDialog.Show("LanmeTo", "LanmeTo paneli Revit açılırken kaydedilir. Revit'i kapatıp yeniden açın.\n\nThe LanmeTo panel is registered when Revit starts. Close Revit and open it again.");
                return Result.Cancelled;
            }

            DockablePane pane = data.Application.GetDockablePane(App.PaneId);
            if (pane.IsShown())
            {
                pane.Hide();
            }
            else
            {
                pane.Show();
            }

            return Result.Succeeded;
        }
        catch (Exception e)
        {
            Log.Write("TogglePanelCommand", e);
            message = e.Message;
            return Result.Failed;
        }
    }
}
