using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Globalization;

namespace LanmeTo.Revit;

/// <summary>
/// The sync ribbon button: runs <c>SyncCommand.Run</c> and, when it does not succeed, shows its
/// message in the user's language.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SyncRibbonCommand : IExternalCommand
{
    public const string Icon = "M2.5 6 H12.5 M10 3.5 L12.5 6 L10 8.5 M13.5 10 H3.5 M6 7.5 L3.5 10 L6 12.5";

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // Turkish only when the UI language is "tr"; every other language gets English.
        var tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        try
        {
            var json = SyncCommand.Run(data.Application, out var ok);
            // When ok is true, the command ends without a dialog.
            if (ok) return Result.Succeeded;
            var text = ExtractMessage(json);
            // Messages read "Turkish / English" and are split at the first " / " only. For
            // example, "… / No project model is open." gives "No project model is open.".
            var pair = text.Split(new[] { " / " }, 2, StringSplitOptions.None);
            TaskDialog.Show("LanmeTo", pair.Length == 2 ? (tr ? pair[0] : pair[1]) : text);
            // Cancelled, not Failed: the message has already been shown in the dialog above.
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            Log.Write("SyncRibbonCommand", ex);
            // Revit shows this text because the result is Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Takes the text from after the message key up to the last quote in the whole string, then
    /// undoes \" and \n. Other escapes stay as written. Returns the input unchanged when there is
    /// no message key.
    /// </summary>
    private static string ExtractMessage(string json)
    {
        const string key = "\"message\":\"";
        int i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return json;
        int end = json.LastIndexOf('"');
        if (end <= i + key.Length) return "";
        return json[(i + key.Length)..end].Replace("\\\"", "\"").Replace("\\n", "\n");
    }
}

/// <summary>
/// Opens the panel and asks it to run the check. The pane is registered by the add-in at
/// startup; when it is not, the user is told to restart Revit.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class CheckRibbonCommand : IExternalCommand
{
    public const string Icon = "M2.5 2.5 H13.5 V13.5 H2.5 Z M5 8 L7 10.5 L11 5.5";

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            // A dockable pane can only be registered while Revit starts, so it cannot be added
            // now.
            if (!DockablePane.PaneIsRegistered(App.PaneId))
            {
                TaskDialog.Show("LanmeTo", "LanmeTo paneli Revit açılırken kaydedilir. Revit'i kapatıp yeniden açın.\n\n"
                                          + "The LanmeTo panel is registered when Revit starts. Close Revit and open it again.");
                return Result.Cancelled;
            }
            var pane = data.Application.GetDockablePane(App.PaneId);
            if (!pane.IsShown()) pane.Show();
            // With no bridge, the pane opens but no check is requested.
            App.Bridge?.RequestCheck();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Write("CheckRibbonCommand", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
