/*
 * Watches family loads through two application events: the loading handler can cancel a load
 * before it happens, and the loaded handler records a JSON event after a successful load and
 * passes it to the send callback. Both handlers read the block flag and approved set. These are
 * read from a tab-separated store file at construction and replaced by Configure. The constructor
 * subscribes the handlers and Dispose removes them, so the instance keeps receiving events until
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Log every family loaded into a project model. When blocking is on, cancel the loading of a new
/// family that is not approved. Reloading a family that is already in the model is allowed.
/// Family documents are never blocked.
/// </summary>
internal sealed class FamilyWatch : IDisposable
{
    const int Keep = 50;
    static readonly CultureInfo Tr = new("tr-TR");
    readonly UIControlledApplication _app;
    readonly Action<string> _send;
    readonly List<string> _events = new();
    bool _block;
    /// <summary>
    /// Holds approved names in folded form. Ordinal comparison is enough because Fold already
    /// removes case differences.
    /// </summary>
    HashSet<string> _approved = new(StringComparer.Ordinal);
    static string StoreFile => Path.Combine(Settings.DataFolder, "guard.txt");

    public FamilyWatch(UIControlledApplication app, Action<string> send)
    {
        _app = app;
        _send = send;
        LoadStore();
        _app.ControlledApplication.FamilyLoadedIntoDocument += OnLoaded;
        _app.ControlledApplication.FamilyLoadingIntoDocument += OnLoading;
    }

    /// <summary>Karşılaştırma için uzantı ve büyük/küçük harf farkından bağımsız biçim.</summary>
    internal static string Fold(string s)
    {
        // For example, " KAPI.rfa " is trimmed and loses the extension, giving "KAPI". Turkish
        // lowercasing turns that into "kapı", and mapping dotless ı to i gives "kapi". So "Kapi",
        // "KAPI" and "kapi.RFA" all fold alike.
        var t = (s ?? "").Trim();
        if (t.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) t = t[..^4];
        return t.ToLower(Tr).Replace('ı', 'i').Trim();
    }

    void LoadStore()
    {
        // If the file is missing or cannot be read, blocking stays off and no names are approved.
        try { if (File.Exists(StoreFile)) Parse(File.ReadAllText(StoreFile)); }
        catch (Exception ex) { Log.Write("FamilyWatch store", ex); }
    }

    void Parse(string payload)
    {
        // The payload has one entry per line with tab-separated fields. A "B" line turns blocking
        // on only when its value is "1", and the last B line wins. An "A" line adds a folded name.
        // Other lines are ignored, and blocking stays off when there is no B line.
        bool block = false;
        var approved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var p = line.TrimEnd('\r').Split('\t');
            if (p.Length >= 2 && p[0] == "B") block = p[1].Trim() == "1";
            else if (p.Length >= 2 && p[0] == "A" && p[1].Trim().Length > 0) approved.Add(Fold(p[1]));
        }
        // The fields are assigned only after the loop finishes, so a payload that fails partway
        // leaves the previous state in place.
        _block = block;
        _approved = approved;
    }

    public string Configure(string payload)
    {
        try
        {
            // Parsing runs before the write. If saving fails, the new settings still apply in
            // memory while the file keeps the old ones, and State is returned either way.
            Parse(payload);
            Directory.CreateDirectory(Settings.DataFolder);
            File.WriteAllText(StoreFile, payload ?? "", new UTF8Encoding(false));
        }
        catch (Exception ex) { Log.Write("FamilyWatch configure", ex); }
        return State("guardSet");
    }

    public string State(string type) =>
        $"{{\"type\":{Json.Str(type)},\"ok\":true,\"block\":{(_block ? "true" : "false")},\"approved\":{_approved.Count.ToString(CultureInfo.InvariantCulture)}}}";

    void OnLoading(object? sender, FamilyLoadingIntoDocumentEventArgs e)
    {
        // Oturumu asla düşürmemek için tüm gövde sarmalı.
        try
        {
            var doc = e.Document;
            // Yalnızca engelleme etkin, onay listesi dolu ve olay iptal edilebilirken çalışır.
            if (!_block || _approved.Count == 0 || doc == null || doc.IsFamilyDocument || !e.Cancellable) return;
            var name = e.FamilyName ?? "";
            var file = "";
            try { file = string.IsNullOrEmpty(e.FamilyPath) ? "" : Path.GetFileName(e.FamilyPath); } catch (Exception) { }
            // A family passes if either its name or the file name of its path folds to an approved
            // entry. For example, an entry "Door" matches a family named DOOR or a file door.rfa.
            if (_approved.Contains(Fold(name)) || (file.Length > 0 && _approved.Contains(Fold(file)))) return;
            // Aynı adlı aile modelde zaten varsa bu bir reload'dur ve engellenmez; yalnız yeni aileler reddedilir.
            if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) return;
            // Blocked loads are reported through the send callback but are not added to the event
            // list that Report returns.
            e.Cancel();
            _send($"{{\"type\":\"familyBlocked\",\"name\":{Json.Str(name)},\"file\":{Json.Str(file)},\"document\":{Json.Str(doc.Title)},\"at\":{Json.Str(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))}}}");
        }
        catch (Exception ex) { Log.Write("FamilyWatch block", ex); }
    }

    void OnLoaded(object? sender, FamilyLoadedIntoDocumentEventArgs e)
    {
        try
        {
            var doc = e.Document;
            // Only loads into project documents whose status is Succeeded are recorded.
            if (doc == null || doc.IsFamilyDocument || e.Status != RevitAPIEventStatus.Succeeded) return;
            var fam = doc.GetElement(e.NewFamilyId) as Family;
            string category = "", bic = "";
            try { var c = fam?.FamilyCategory; category = c?.Name ?? ""; bic = c == null ? "" : c.BuiltInCategory.ToString(); } catch (Exception) { }
            // A valid original family id means an existing family was replaced.
            bool reload = e.OriginalFamilyId != null && e.OriginalFamilyId != ElementId.InvalidElementId;
            var file = "";
            try { file = string.IsNullOrEmpty(e.FamilyPath) ? "" : Path.GetFileName(e.FamilyPath); } catch (Exception) { }
            // Each event is stored as a finished JSON object string, so Report can join the stored
            // events without building them again.
            var ev = "{\"id\":" + Json.Str(System.Guid.NewGuid().ToString()) + ",\"name\":" + Json.Str(fam?.Name ?? e.FamilyName ?? "") +
                     ",\"category\":" + Json.Str(category) +
                     ",\"bic\":" + Json.Str(bic) +
                     ",\"file\":" + Json.Str(file) +
                     ",\"uniqueId\":" + Json.Str(fam?.UniqueId ?? "") +
                     ",\"reload\":" + (reload ? "true" : "false") +
                     ",\"document\":" + Json.Str(doc.Title) +
                     ",\"at\":" + Json.Str(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)) + "}";
            _events.Add(ev);
            // Removing index 0 keeps only the newest Keep events, oldest first.
            if (_events.Count > Keep) _events.RemoveAt(0);
            _send($"{{\"type\":\"familyLoaded\",\"event\":{ev}}}");
        }
        catch (Exception ex) { Log.Write("FamilyWatch", ex); }
    }

    /// <summary>
    /// With no recorded loads this produces an empty events array.
    /// </summary>
    public string Report() => "{\"type\":\"familyLoads\",\"events\":[" + string.Join(",", _events) + "]}";

    public void Dispose()
    {
        _app.ControlledApplication.FamilyLoadedIntoDocument -= OnLoaded;
        _app.ControlledApplication.FamilyLoadingIntoDocument -= OnLoading;
    }
}
