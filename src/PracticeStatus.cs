using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// What the practice panel needs about the active model: the user, the Revit version, whether
/// the model is workshared, detached or in the cloud, whether it is the central file, how many
/// warnings it carries, when it was opened and when it was last synchronised.
/// </summary>
internal sealed class PracticeStatus : IDisposable
{
    private readonly UIControlledApplication _app;
    /// <summary>
    /// Times are in UTC and keyed by Key. Only opens and syncs seen after subscribing are recorded.
    /// A later event for the same key overwrites the time, and entries are never removed.
    /// </summary>
    private readonly Dictionary<string, DateTime> _opened = new();
    private readonly Dictionary<string, DateTime> _synced = new();

    public PracticeStatus(UIControlledApplication app)
    {
        _app = app;
        _app.ControlledApplication.DocumentOpened += OnOpened;
        _app.ControlledApplication.DocumentSynchronizedWithCentral += OnSynced;
    }

    /// <summary>
    /// A cloud model has no local path and keys on its title. Everything else keys on its path,
    /// or on the title when there is no path.
    /// </summary>
    private static string Key(Document doc) =>
        doc.IsModelInCloud ? "cloud:" + doc.Title : (string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName);

    private void OnOpened(object? sender, DocumentOpenedEventArgs e)
    {
        // Failed or cancelled opens are not recorded.
        if (e.Status != RevitAPIEventStatus.Succeeded || e.Document is null) return;
        _opened[Key(e.Document)] = DateTime.UtcNow;
    }

    private void OnSynced(object? sender, DocumentSynchronizedWithCentralEventArgs e)
    {
        if (e.Status != RevitAPIEventStatus.Succeeded || e.Document is null) return;
        _synced[Key(e.Document)] = DateTime.UtcNow;
    }

    /// <summary>
    /// Whether this open document is itself the central model: its central path equals its own
    /// path. Null when that is not knowable.
    /// </summary>
    internal static bool? IsCentralItself(Document doc)
        => CentralOf(doc, out _);

    /// <param name="centralPath">The central file's user-visible path, when Revit knows one.</param>
    private static bool? CentralOf(Document doc, out string? centralPath)
    {
        centralPath = null;
        // Null for models that are not workshared, or are detached or in the cloud.
        if (!doc.IsWorkshared || doc.IsDetached || doc.IsModelInCloud) return null; // cloud: no local file
        try
        {
            var cm = doc.GetWorksharingCentralModelPath();
            if (cm is null) return null;
            centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(cm);
            // A local copy has a path different from its central, so this is false.
            return SamePath(centralPath, doc.PathName);
        }
        catch (Exception e)
        {
            Log.Write("PracticeStatus central path", e);
            return null;
        }
    }

    private static bool SamePath(string a, string? b)
    {
        // GetFullPath normalises separators and relative segments before a case-insensitive
        // compare. An invalid path falls back to comparing the raw text.
        try { return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b ?? ""), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    public string Report(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return "{\"type\":\"error\",\"message\":" + Json.Str("Açık bir proje modeli yok. / No project model is open.") + "}";

        var app = ui.Application;
        bool workshared = doc.IsWorkshared, detached = doc.IsDetached;
        bool cloud = doc.IsModelInCloud;
        bool? onCentral = CentralOf(doc, out var centralPath);
        int? warnings = null;
        // Null when the warnings cannot be read; this is sent as JSON null, not 0.
        try { warnings = doc.GetWarnings().Count; }
        catch (Exception e) { Log.Write("PracticeStatus warnings", e); }
        string? activeWorkset = null;
        if (workshared)
        {
            try { var wt = doc.GetWorksetTable(); activeWorkset = wt.GetWorkset(wt.GetActiveWorksetId())?.Name; }
            catch (Exception e) { Log.Write("PracticeStatus workset", e); }
        }

        var key = Key(doc);
        var now = DateTime.UtcNow;
        // Truncated to whole minutes, so 89.9 becomes 89. Null when no event was recorded for this
        // key.
        int? minutesOpen = _opened.TryGetValue(key, out var o) ? (int)(now - o).TotalMinutes : null;
        int? minutesSynced = _synced.TryGetValue(key, out var s) ? (int)(now - s).TotalMinutes : null;

        return "{\"type\":\"practice\""
            + ",\"document\":" + Json.Str(doc.Title)
            + ",\"username\":" + Json.Str(app.Username)
            + ",\"version\":" + Json.Str(app.VersionNumber)
            + ",\"build\":" + Json.Str(app.VersionBuild)
            + ",\"workshared\":" + Bool(workshared)
            + ",\"detached\":" + Bool(detached)
            + ",\"cloud\":" + Bool(cloud)
            + ",\"onCentral\":" + Bool(onCentral)
            + ",\"centralPath\":" + Json.Str(centralPath)
            + ",\"fileName\":" + Json.Str(cloud ? doc.Title : SafeFileName(doc.PathName))
            + ",\"warnings\":" + Num(warnings)
            + ",\"activeWorkset\":" + Json.Str(activeWorkset)
            + ",\"openedMinutes\":" + Num(minutesOpen)
            + ",\"syncedMinutes\":" + Num(minutesSynced)
            + "}";
    }

    private static string Bool(bool? v) => v is null ? "null" : (v.Value ? "true" : "false");
    private static string Num(int? v) => v is null ? "null" : v.Value.ToString(CultureInfo.InvariantCulture);
    private static string SafeFileName(string? path)
    {
        // Only the file name, never the folder.
        if (string.IsNullOrEmpty(path)) return null!;
        try { return System.IO.Path.GetFileNameWithoutExtension(path); }
        catch (Exception) { return null!; }
    }

    public void Dispose()
    {
        // The same handlers are removed, so this instance receives no further events.
        _app.ControlledApplication.DocumentOpened -= OnOpened;
        _app.ControlledApplication.DocumentSynchronizedWithCentral -= OnSynced;
    }
}
