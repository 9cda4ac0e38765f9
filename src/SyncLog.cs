using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Times Revit's own central synchronization and reports each run to the panel.
///
/// Sync with central is the one multi-user operation that can take minutes, and until now
/// it has been a black box: nobody could say how long theirs had taken or which model took
/// longest. This class pairs DocumentSynchronizingWithCentral with
/// DocumentSynchronizedWithCentral and measures the gap — which is synchronization itself,
/// not a browser spinner.
///
/// Recent events travel with the status payload, so a panel opened after a sync still shows
/// it. The log lives only as long as the panel is open, like everything else here.
/// </summary>
internal sealed class SyncLog : IDisposable
{
    /// <summary>
    /// Upper bound on the events kept for Report; adding the 51st drops the oldest.
    /// </summary>
    private const int Keep = 50;

    private readonly UIControlledApplication _app;
    private readonly Action<string> _send;
    /// <summary>
    /// One stopwatch per document key. A second start for the same key replaces the earlier
    /// stopwatch, so only the latest start is timed.
    /// </summary>
    private readonly Dictionary<string, Stopwatch> _running = new Dictionary<string, Stopwatch>();
    private readonly List<string> _events = new List<string>();

    public SyncLog(UIControlledApplication app, Action<string> send)
    {
        _app = app;
        _send = send;
        _app.ControlledApplication.DocumentSynchronizingWithCentral += OnStarting;
        _app.ControlledApplication.DocumentSynchronizedWithCentral += OnDone;
    }

    // Key by path, or by the cloud model's title; a document without a path falls back to its title.
    private static string Key(Document doc)
    {
        if (!doc.IsModelInCloud)
        {
            return doc.PathName ?? doc.Title;
        }
        // The "cloud:" prefix keeps a cloud model's title from colliding with a local key of the
        // same text.
        return "cloud:" + doc.Title;
    }

    private void OnStarting(object sender, DocumentSynchronizingWithCentralEventArgs e)
    {
        if (e.Document == null) return;
        _running[Key(e.Document)] = Stopwatch.StartNew();
    }

    private void OnDone(object sender, DocumentSynchronizedWithCentralEventArgs e)
    {
        // A plugin must never die with an unhandled exception inside a Revit event — that takes
        // the whole host down. Log it instead.
        try
        {
            if (e.Document == null) return;
            var key = Key(e.Document);
            // A finish with no recorded start is dropped rather than reported with a made-up
            // duration.
            if (!_running.TryGetValue(key, out var sw)) return;
            // Removed before reporting, so each start pairs with at most one finish.
            _running.Remove(key);
            sw.Stop();

            // Any status other than Succeeded or Cancelled is reported as "failed".
            var status = e.Status == RevitAPIEventStatus.Succeeded ? "ok"
                : e.Status == RevitAPIEventStatus.Cancelled ? "cancelled"
                : "failed";

            // Stamp the Revit version it ran on, so "where is this slow" can be answered per release.
            string revit;
            // A missing or unreadable version becomes an empty string, so the event is still sent.
            try { revit = _app.ControlledApplication.SubVersionNumber ?? ""; }
            catch (Exception) { revit = ""; }

            // Numbers and the timestamp use the invariant culture, so the JSON does not change
            // with the user's locale. "o" is the round-trip ISO 8601 form, in UTC.
            string evt =
                "{\"id\":" + Json.Str(Guid.NewGuid().ToString())
                + ",\"model\":" + Json.Str(CentralName(e.Document))
                + ",\"ms\":" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                + ",\"status\":\"" + status + "\""
                + ",\"revit\":" + Json.Str(revit)
                + ",\"at\":" + Json.Str(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))
                + "}";

            // Kept in arrival order. Removing index 0 drops the oldest, so the list never holds
            // more than Keep entries.
            _events.Add(evt);
            if (_events.Count > Keep) _events.RemoveAt(0);

            // Each event is pushed at once and also kept, so Report can replay it later.
            _send("{\"type\":\"syncEvent\",\"event\":" + evt + "}");
        }
        catch (Exception ex) { Log.Write("SyncLog", ex); }
    }

    /// <summary>Recent syncs, for a panel that opens after the fact.</summary>
    public string Report() =>
        "{\"type\":\"syncEvents\",\"events\":[" + string.Join(",", _events) + "]}";

    /// <summary>
    /// The name of the central model, when this is a working copy — not this user's local file's name,
    /// which is what distinguishes machines rather than projects.
    /// </summary>
    internal static string CentralName(Document doc)
    {
        try
        {
            if (doc.IsWorkshared)
            {
                // GetWorksharingCentralModelPath can throw on unsaved workshared docs — guard.
                var central = doc.GetWorksharingCentralModelPath();
                // A null path, or a blank file name taken from it, falls through to the title.
                if (central != null)
                {
                    string raw = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                    string name = System.IO.Path.GetFileNameWithoutExtension(raw);
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
        }
        catch (Exception) { /* fall back to the title */ }
        return doc.Title ?? "";
    }

    /// <summary>
    /// Must detach the same two handlers the constructor attached, or Revit keeps calling into a
    /// disposed log.
    /// </summary>
    public void Dispose()
    {
        _app.ControlledApplication.DocumentSynchronizingWithCentral -= OnStarting;
        _app.ControlledApplication.DocumentSynchronizedWithCentral -= OnDone;
    }
}
