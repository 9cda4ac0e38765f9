using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Klasör seç: Windows'un klasör seçme penceresi. The exporters write only into a folder that
/// already exists, so the page asks for one here. Payload: the folder to start in; when it does not
/// exist the dialog starts in Documents\LanmeTo (the exporters' root) or else in Documents.
/// </summary>
internal static class FolderPicker
{
    public static string Pick(UIApplication ui, string payload)
    {
        try
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var start = (payload ?? "").Trim();
            if (start.Length == 0 || !Directory.Exists(start))
            {
                start = Path.Combine(documents, "LanmeTo");
                if (!Directory.Exists(start)) start = documents;
            }
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = start, Multiselect = false };
            // Closing the dialog without a choice is not an error.
            if (dialog.ShowDialog() != true)
                return "{\"type\":\"pickFolder\",\"ok\":true,\"cancelled\":true,\"folder\":\"\"}";
            return "{\"type\":\"pickFolder\",\"ok\":true,\"folder\":" + Json.Str(dialog.FolderName) + "}";
        }
        catch (Exception ex)
        {
            Log.Write("FolderPicker", ex);
            return "{\"type\":\"pickFolder\",\"ok\":false,\"reason\":\"failed\",\"message\":" + Json.Str(ex.Message) + "}";
        }
    }
}
