using System.Text;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Dosya seç: Windows'un kendi dosya açma penceresi. The page cannot see real paths (a browser file
/// input hides them), so jobs that read model or family files from disk (nwc-batch, family-load)
/// ask Revit's side for them. Payload: the extensions to offer ("rvt", "rfa", several separated by
/// '|', ',' or new lines); none means every file. Several files may be chosen at once.
/// </summary>
internal static class FilePicker
{
    public static string Pick(UIApplication ui, string payload)
    {
        try
        {
            var exts = (payload ?? "").Split(new[] { '|', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant())
                .Where(e => e.Length > 0).Distinct().ToList();
            var patterns = string.Join(";", exts.Select(e => "*." + e));
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                CheckFileExists = true,
                Filter = exts.Count == 0
                    ? "Tüm dosyalar / All files (*.*)|*.*"
                    : string.Join(" ", exts.Select(e => e.ToUpperInvariant())) + " (" + patterns + ")|" + patterns,
            };
            // The dialog is modal on Revit's thread; closing it without a choice is not an error.
            if (dialog.ShowDialog() != true)
                return "{\"type\":\"pickFiles\",\"ok\":true,\"cancelled\":true,\"files\":[]}";
            return new StringBuilder("{\"type\":\"pickFiles\",\"ok\":true,\"files\":")
                .Append(Json.Arr(dialog.FileNames)).Append('}').ToString();
        }
        catch (Exception ex)
        {
            Log.Write("FilePicker", ex);
            return "{\"type\":\"pickFiles\",\"ok\":false,\"reason\":\"failed\",\"message\":" + Json.Str(ex.Message) + "}";
        }
    }
}
