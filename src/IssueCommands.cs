using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Moves between the web Issues board and the model. Capture answers what a new issue needs: the
/// active view, its camera or zoom, and the selected elements with their UniqueId and IFC
/// GlobalId. Goto selects an issue's elements and shows them. A view that Goto opens becomes
/// active only after the command has returned to Revit, so Goto hands "issue-zoom" to the host
/// and Settle zooms on a later round, once that view is in front.
/// </summary>
internal sealed class IssueCommands
{
    // Each retry is a whole round through Revit's event loop; a view that never comes to the
    // front must not keep the loop turning.
    private const int MaxTries = 5;
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    private readonly Action<string> _later;

    /// <summary>The zoom that waits for its view; a newer Goto replaces it.</summary>
    private Pending? _pending;

    private sealed class Pending(Document doc, ElementId viewId, List<ElementId> ids)
    {
        public Document Doc { get; } = doc;
        public ElementId ViewId { get; } = viewId;
        public List<ElementId> Ids { get; } = ids;
        public int Tries { get; set; }
    }

    public IssueCommands(Action<string> later)
    {
        _later = later;
    }

    /// <summary>The current state for a new issue: <c>{view:{name, uniqueId, viewType}, camera:{eye,
    /// forward, up, perspective}|null, zoom:[min, max]|null, elements:[{uniqueId, globalId, name,
    /// typeName, category}]}</c>, points in feet. A 3D view is kept by its camera, any other view by
    /// the rectangle it shows.</summary>
    public string Capture(UIApplication ui)
    {
        var uidoc = ui.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (uidoc is null || doc is null || doc.IsFamilyDocument) return Fail("issueCapture", "noDocument", NoModel);
        try
        {
            var view = uidoc.ActiveView;
            var s = new StringBuilder("{\"type\":\"issueCapture\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title));
            s.Append(",\"view\":");
            if (view is null) s.Append("null");
            else s.Append("{\"name\":").Append(Json.Str(IssueVerify.SafeName(view)))
                .Append(",\"uniqueId\":").Append(Json.Str(view.UniqueId))
                .Append(",\"viewType\":").Append(Json.Str(view.ViewType.ToString())).Append('}');

            s.Append(",\"camera\":");
            if (view is View3D v3)
            {
                var o = v3.GetOrientation();
                s.Append("{\"eye\":").Append(Point(o.EyePosition)).Append(",\"forward\":").Append(Point(o.ForwardDirection))
                    .Append(",\"up\":").Append(Point(o.UpDirection)).Append(",\"perspective\":").Append(v3.IsPerspective ? "true" : "false").Append('}');
            }
            else s.Append("null");

            s.Append(",\"zoom\":");
            var corners = view is null or View3D ? null : uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id)?.GetZoomCorners();
            if (corners is { Count: >= 2 }) s.Append('[').Append(Point(corners[0])).Append(',').Append(Point(corners[1])).Append(']');
            else s.Append("null");

            s.Append(",\"elements\":[");
            var count = 0;
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var e = doc.GetElement(id);
                if (e is null) continue;
                var type = IssueVerify.TypeOf(doc, e);
                if (count++ > 0) s.Append(',');
                s.Append("{\"uniqueId\":").Append(Json.Str(e.UniqueId))
                    .Append(",\"globalId\":").Append(Json.Str(GlobalId(doc, e)))
                    .Append(",\"name\":").Append(Json.Str(IssueVerify.SafeName(e)))
                    .Append(",\"typeName\":").Append(Json.Str(type is null ? "" : IssueVerify.SafeName(type)))
                    .Append(",\"category\":").Append(Json.Str(CategoryName(e))).Append('}');
            }
            s.Append("]}");
            Log.Info("Issue: capture view=" + (view?.ViewType.ToString() ?? "none") + " elements=" + count);
            return s.ToString();
        }
        catch (Exception e)
        {
            Log.Write("Issue.Capture", e);
            return Fail("issueCapture", "failed", e.Message);
        }
    }

    /// <summary>Selects the elements behind an issue's <c>G &lt;GlobalId&gt;</c> and <c>E
    /// &lt;UniqueId&gt;</c> rows and shows them: in the active view when it can, else in a 3D view
    /// that can, zoomed on a later round.</summary>
    public string Goto(UIApplication ui, string payload)
    {
        var uidoc = ui.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (uidoc is null || doc is null || doc.IsFamilyDocument) return Fail("issueGoto", "noDocument", NoModel);
        var refs = Parse(payload);
        if (refs.Count == 0) return Fail("issueGoto", "failed", "Gidilecek eleman yok. / There are no elements to go to.");
        try
        {
            var globals = refs.Where(r => r.Ifc).Select(r => r.Id).ToList();
            var byGlobal = globals.Count > 0 ? ElementLookup.ByGlobalIds(doc, globals) : new Dictionary<string, Element>(StringComparer.Ordinal);
            var ids = new List<ElementId>();
            var seen = new HashSet<long>();
            var missing = new List<string>();
            foreach (var (ifc, id) in refs)
            {
                var e = ifc ? byGlobal.GetValueOrDefault(id) : ElementLookup.ByUniqueId(doc, id);
                if (e is null) { missing.Add(id); continue; }
                if (seen.Add(e.Id.Value)) ids.Add(e.Id);
            }
            if (ids.Count == 0)
                return Fail("issueGoto", "notFound", "Sorunun elemanları modelde bulunamadı. / The issue's elements were not found in the model.");

            uidoc.Selection.SetElementIds(ids);
            _pending = null;
            var active = uidoc.ActiveView;
            if (active is not null && CanShow(doc, active, ids))
                return Ok(ids.Count, missing, active, ModelSelect.Zoom(uidoc, doc, active, ids), deferred: false);

            // Open views first, so that the user's own 3D view is reused before any other.
            var open = uidoc.GetOpenUIViews().Select(u => u.ViewId).ToHashSet();
            var target = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .OrderBy(v => open.Contains(v.Id) ? 0 : 1).ThenBy(v => v.Name, StringComparer.Ordinal)
                .FirstOrDefault(v => CanShow(doc, v, ids));
            // The selection stays even when no view can show the elements.
            if (target is null) return Ok(ids.Count, missing, active, zoomed: false, deferred: false);
            uidoc.ActiveView = target;
            _pending = new Pending(doc, target.Id, ids);
            _later("issue-zoom");
            return Ok(ids.Count, missing, target, zoomed: false, deferred: true);
        }
        catch (Exception e)
        {
            Log.Write("Issue.Goto", e);
            return Fail("issueGoto", "failed", e.Message);
        }
    }

    /// <summary>Zooms the view that Goto opened once Revit has made it active; until then it asks
    /// again, a few rounds at most. Never throws.</summary>
    public void Settle(UIApplication ui)
    {
        var p = _pending;
        if (p is null) return;
        try
        {
            var uidoc = ui.ActiveUIDocument;
            var view = uidoc?.ActiveView;
            if (uidoc is null || uidoc.Document != p.Doc || view is null || view.Id != p.ViewId
                || !uidoc.GetOpenUIViews().Any(u => u.ViewId == p.ViewId))
            {
                if (++p.Tries < MaxTries) _later("issue-zoom");
                else
                {
                    _pending = null;
                    Log.Info("Issue: the view to zoom did not become active");
                }
                return;
            }
            _pending = null;
            var ids = p.Ids.Where(id => p.Doc.GetElement(id) is not null).ToList();
            var zoomed = ids.Count > 0 && ModelSelect.Zoom(uidoc, p.Doc, view, ids);
            Log.Info("Issue: settle zoomed=" + (zoomed ? "1" : "0"));
        }
        catch (Exception e)
        {
            _pending = null;
            Log.Write("Issue.Settle", e);
        }
    }

    /// <summary>A view that ModelSelect's zoom can frame, and that shows at least one of the elements.</summary>
    private static bool CanShow(Document doc, View view, List<ElementId> ids)
    {
        if (view.IsTemplate || !ModelSelect.ZoomTypes.Contains(view.ViewType) || view is View3D { IsPerspective: true }) return false;
        var shown = new FilteredElementCollector(doc, view.Id).ToElementIds().ToHashSet();
        return ids.Any(shown.Contains);
    }

    /// <summary>The id ElementLookup finds the element by: its IFC GUID parameter when that holds
    /// one, else the compressed export id.</summary>
    private static string? GlobalId(Document doc, Element e)
    {
        try
        {
            var stored = e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
            return IfcGuid.IsValid(stored) ? stored : IfcGuid.Compress(ExportUtils.GetExportId(doc, e.Id));
        }
        catch (Exception) { return null; }
    }

    private static string CategoryName(Element e)
    {
        try { return e.Category?.Name ?? ""; } catch (Exception) { return ""; }
    }

    /// <summary>G and E rows as IssueVerify reads them: the kind, then a tab or a space, then the
    /// id; other rows (a header among them) are skipped. Duplicates are dropped.</summary>
    private static List<(bool Ifc, string Id)> Parse(string payload)
    {
        var refs = new List<(bool, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in (payload ?? "").Replace("\r", "").Split('\n'))
        {
            var tab = raw.IndexOf('\t');
            if (tab < 0) tab = raw.IndexOf(' ');
            if (tab < 0) continue;
            var kind = raw[..tab].Trim();
            var id = raw[(tab + 1)..].Split('\t')[0].Trim();
            if (id.Length > 0 && (kind == "G" || kind == "E") && seen.Add(kind + "\t" + id)) refs.Add((kind == "G", id));
        }
        return refs;
    }

    private static string Point(XYZ p) =>
        "[" + N(p.X) + "," + N(p.Y) + "," + N(p.Z) + "]";

    private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static string Ok(int selected, List<string> missing, View? view, bool zoomed, bool deferred) =>
        "{\"type\":\"issueGoto\",\"ok\":true,\"selected\":" + selected.ToString(CultureInfo.InvariantCulture)
        + ",\"missing\":" + Json.Arr(missing)
        + ",\"view\":" + Json.Str(view is null ? null : IssueVerify.SafeName(view))
        + ",\"zoomed\":" + (zoomed ? "true" : "false")
        + ",\"deferred\":" + (deferred ? "true" : "false") + "}";

    private static string Fail(string type, string reason, string message) =>
        "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
}
