/*
 * Opens a page of the configured web origin in the default browser. Each subclass supplies only a
 * path, and the shared Execute joins it to Settings.BaseUrl. Failures are logged and handed back
 * to Revit as the command's message rather than thrown.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Opens a web page in the default browser (overview, settings, help, account).
/// </summary>
public abstract class OpenPageCommand : IExternalCommand
{
    /// <summary>Leading <c>/</c> path, joined to the configured origin.</summary>
    protected abstract string Path { get; }

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            // UseShellExecute makes the OS open the URL with its registered handler; without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(Settings.BaseUrl + Path) { UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception e)
        {
            Log.Write("OpenPageCommand " + Path, e);
            message = e.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// ReadOnly, since opening a page never touches the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class OpenWebCommand : OpenPageCommand
{
    protected override string Path => "/overview";
}

[Transaction(TransactionMode.ReadOnly)]
public class AccountCommand : OpenPageCommand
{
    protected override string Path => "/ayarlar?b=hesap";
}

[Transaction(TransactionMode.ReadOnly)]
public class SettingsCommand : OpenPageCommand
{
    protected override string Path => "/ayarlar";
}

[Transaction(TransactionMode.ReadOnly)]
public class HelpCommand : OpenPageCommand
{
    protected override string Path => "/yardim";
}
