namespace LanmeTo.Revit;

/// <summary>
/// Writes plain-text failures to a small log in the add-in's data folder,
/// so a problem reported from the field can be read without attaching a
/// debugger. Logging must never be the thing that throws, hence the
/// swallow-everything around the write itself.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private const long MaxBytes = 1048576;

    public static void Write(string where, Exception? ex) => Append($"{where}: {ex}");

    public static void Info(string message) => Append(message);

    private static void Append(string text)
    {
        try
        {
            // Serialises rotation and append so two threads cannot move the file while the other
            // writes to it.
            lock (Gate)
            {
                var dir = Settings.DataFolder;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "revit.log");
                var info = new FileInfo(path);
                // Checked before appending, so the live log can pass the cap by one entry; each
                // rotation deletes the previous old log, leaving at most two files.
                if (info.Exists && info.Length > MaxBytes)
                {
                    var keep = Path.Combine(dir, "revit.old.log");
                    if (File.Exists(keep)) File.Delete(keep);
                    File.Move(path, keep);
                }
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
        }
        catch { }
    }
}
