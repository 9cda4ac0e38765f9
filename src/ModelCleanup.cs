/*
 * Finds deletable elements in the open project by kind and deletes a chosen subset, exchanging
 * JSON strings with the Cleanup page. Scan sends each kind through Candidates, which filters a
 * collector with Eligible against id sets cached lazily in a Context, and writes up to MaxPerKind
 * rows per kind, then any empty worksets. Run parses the page's tab-separated picks and primes a
 * fresh Context. It re-checks each pick with Eligible and OwnedByOther and deletes it in its own
 * sub-transaction inside one outer transaction. Worksets follow in a second transaction, and every
 * pick comes back as a status row.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace LanmeTo.Revit;

/// <summary>
/// The Cleanup page's document work. Each kind is scanned separately and
/// reported to the page: purge the unused (the Purge Unused command's API),
/// unused view templates, unused view filters, unplaced rooms, imported CAD
/// files, unplaced views and empty worksets.
///
/// Every rule is fail-closed: only unused candidates are offered, anything
/// owned by another user is skipped, and Run re-checks each pick with the
/// same rule Scan used before deleting it, so a model that changed in the
/// meantime reports the pick as "changed".
/// </summary>
internal static class ModelCleanup
{
    /// <summary>
    /// Caps the rows written per kind so the reply stays bounded, while totals still carry the full
    /// count: a kind with 5000 candidates lists 3000 rows and reports a total of 5000.
    /// </summary>
    private const int MaxPerKind = 3000;

    public static string Scan(UIApplication ui)
    {
        var uiDoc = ui.ActiveUIDocument;
        var doc = uiDoc?.Document;
        // Family documents are refused along with a missing document; Fail wraps the bilingual
        // message in an ok:false reply.
        if (doc == null || doc.IsFamilyDocument)
            return Fail("cleanupScan", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        // A fresh Context per scan, so every cached set reflects the model as it is now; each set
        // is filled only when a kind first needs it.
        var ctx = new Context(uiDoc!);
        var sb = new StringBuilder();
        sb.Append("{\"type\":\"cleanupScan\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"items\":[");
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        var unread = new List<string>();
        bool first = true;
        foreach (var kind in Kinds)
        {
            List<Element> list;
            // ToList forces the lazy query inside the try, so a kind that throws is logged, named
            // in unread and left out of totals, and scanning moves on to the next kind.
            try { list = Candidates(doc, ctx, kind).ToList(); }
            catch (Exception ex) { Log.Write("ModelCleanup " + kind, ex); unread.Add(kind); continue; }
            totals[kind] = list.Count;
            foreach (var e in list.Take(MaxPerKind))
            {
                // The flag is shared by all kinds and the workset loop, so commas separate every
                // entry of the single items array.
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{')
                    .Append("\"kind\":\"").Append(kind).Append('"')
                    .Append(",\"uid\":").Append(Json.Str(e.UniqueId))
                    .Append(",\"id\":").Append(IdValue(e.Id).ToString(CultureInfo.InvariantCulture))
                    .Append(",\"name\":").Append(Json.Str(NameOf(e, kind)))
                    .Append(",\"detail\":").Append(Json.Str(DetailOf(doc, e, kind)))
                    .Append(",\"owned\":").Append(OwnedByOther(doc, e.Id) ? "true" : "false")
                    .Append('}');
            }
        }
        // Worksets exist only in workshared models; the active workset is never listed, and Run
        // rejects it too.
        if (doc.IsWorkshared)
        {
            try
            {
                var active = doc.GetWorksetTable().GetActiveWorksetId();
                var ws = EmptyWorksets(doc).Where(w => w.Id != active).ToList();
                totals["workset"] = ws.Count;
                foreach (var w in ws)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"kind\":\"workset\",\"uid\":")
                        .Append(Json.Str("ws:" + w.Id.IntegerValue.ToString(CultureInfo.InvariantCulture)))
                        .Append(",\"id\":").Append(w.Id.IntegerValue.ToString(CultureInfo.InvariantCulture))
                        .Append(",\"name\":").Append(Json.Str(w.Name))
                        .Append(",\"detail\":\"\"")
                        .Append(",\"owned\":").Append(!string.IsNullOrEmpty(w.Owner) && !string.Equals(w.Owner, doc.Application.Username, StringComparison.OrdinalIgnoreCase) ? "true" : "false")
                        .Append('}');
                }
            }
            catch (Exception ex) { Log.Write("ModelCleanup workset", ex); unread.Add("workset"); }
        }
        sb.Append("],\"totals\":{");
        // Keys come from Kinds or the literal "workset", so they are written as plain strings.
        sb.Append(string.Join(",", totals.Select(kv => "\"" + kv.Key + "\":" + kv.Value.ToString(CultureInfo.InvariantCulture))));
        sb.Append("},\"unread\":[").Append(string.Join(",", unread.Select(k => "\"" + k + "\""))).Append("]}");
        return sb.ToString();
    }

    public static string Run(UIApplication ui, string payload)
    {
        var uiDoc = ui.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("cleanup", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        // Lines are `X<TAB>kind<TAB>uniqueId`; workset picks use the `ws:<id>`
        // key that Scan reports.
        var requested = new List<(string k, string u)>();
        // A null payload acts as empty and ends in "Nothing to delete". A line "X\tfilter\tabc\r"
        // becomes ("filter", "abc"); lines without the X prefix, with fewer than three columns or
        // with an unknown kind are ignored.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var cols = line.TrimEnd('\r').Split('\t');
            if (cols.Length >= 3 && cols[0] == "X" && (Array.IndexOf(Kinds, cols[1]) >= 0 || cols[1] == "workset"))
                requested.Add((cols[1], cols[2].Trim()));
        }
        if (requested.Count == 0)
            return Fail("cleanup", "failed", "Silinecek öğe yok. / Nothing to delete.");

        var ctx = new Context(uiDoc!);
        // Priming before any delete pins each set to the model as it stood beforehand. Left lazy,
        // a set first read after earlier deletes in this run could count a template or filter
        // freed by those deletes as unused, though the page never offered it on that basis.
        foreach (var k in requested.Select(r => r.k).Distinct()) ctx.Prime(k);

        var rows = new List<(string u, string s, int removed, string reason)>();
        int removedTotal = 0;
        // Workset picks are split off because they are keyed by "ws:" ids, not UniqueIds, and need
        // a different delete path.
        var worksetPicks = requested.Where(r => r.k == "workset").ToList();
        requested = requested.Where(r => r.k != "workset").ToList();

        using (var t = new Transaction(doc, "LanmeTo: model temizliği"))
        {
            t.Start();
            // Deletes can raise benign warnings; they are dropped.
            var fho = t.GetFailureHandlingOptions();
            // Hooking the preprocessor on the outer transaction covers every sub-transaction
            // inside it.
            fho.SetFailuresPreprocessor(new DropWarnings());
            t.SetFailureHandlingOptions(fho);

            foreach (var req in requested)
            {
                var kind = req.k;
                var uid = req.u;
                // Picks are resolved by UniqueId; an element that no longer exists is reported as
                // "gone".
                var el = doc.GetElement(uid);
                if (el == null) { rows.Add((uid, "gone", 0, "")); continue; }
                // Fail closed on anything that no longer passes the scan's
                // rule or is owned by another user.
                if (!Eligible(doc, ctx, kind, el)) { rows.Add((uid, "changed", 0, "")); continue; }
                if (OwnedByOther(doc, el.Id)) { rows.Add((uid, "owned", 0, "")); continue; }

                // One sub-transaction per pick lets a failing delete roll back alone while earlier
                // deletes in the outer transaction survive.
                using var sub = new SubTransaction(doc);
                try
                {
                    sub.Start();
                    var deleted = doc.Delete(el.Id);
                    // The count is every id Revit removed, dependents included, so removedTotal
                    // can exceed the number of picks.
                    int n = deleted?.Count ?? 0;
                    sub.Commit();
                    removedTotal += n;
                    rows.Add((uid, "deleted", n, ""));
                }
                catch (Exception ex)
                {
                    // Rolls back only a sub-transaction that actually started and is still open,
                    // since the exception may have come from Start or after Commit.
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    rows.Add((uid, "failed", 0, ex.Message));
                }
            }
            // With no successful delete the whole transaction is rolled back, so a run that only
            // produced gone, changed, owned or failed rows leaves the model untouched.
            if (rows.Any(r => r.s == "deleted")) t.Commit(); else t.RollBack();
        }

        // Worksets are handled only after the element transaction has been closed, in a transaction
        // of their own that is kept only when a workset was deleted, and they never add to
        // removedTotal.
        if (worksetPicks.Count > 0)
        {
            // Empty worksets are recomputed after the element deletes, using the same "ws:" keys
            // as Scan; in a non-workshared model the dictionary is empty, so every workset pick
            // reports "changed".
            var empties = doc.IsWorkshared
                ? EmptyWorksets(doc).ToDictionary(w => "ws:" + w.Id.IntegerValue.ToString(CultureInfo.InvariantCulture), w => w)
                : new Dictionary<string, Workset>();
            var active = doc.IsWorkshared ? doc.GetWorksetTable().GetActiveWorksetId() : WorksetId.InvalidWorksetId;
            using var wt = new Transaction(doc, "LanmeTo: workset temizliği");
            wt.Start();
            int worksetsDeleted = 0;
            foreach (var (_, uid) in worksetPicks)
            {
                // A workset that is gone, no longer empty or now active is reported as "changed"
                // rather than deleted.
                if (!empties.TryGetValue(uid, out var ws) || ws.Id == active) { rows.Add((uid, "changed", 0, "")); continue; }
                // A workset Revit refuses to delete is reported, not forced.
                var settings = new DeleteWorksetSettings();
                try
                {
                    if (!WorksetTable.CanDeleteWorkset(doc, ws.Id, settings))
                    { rows.Add((uid, "failed", 0, "Revit bu workset'in silinmesine izin vermiyor. / Revit does not allow this workset to be deleted.")); continue; }
                    WorksetTable.DeleteWorkset(doc, ws.Id, settings);
                    worksetsDeleted++;
                    rows.Add((uid, "deleted", 0, ""));
                }
                catch (Exception ex) { rows.Add((uid, "failed", 0, ex.Message)); }
            }
            // Kept only if at least one workset was deleted; otherwise the transaction is rolled
            // back.
            if (worksetsDeleted > 0) wt.Commit(); else wt.RollBack();
        }

        var outSb = new StringBuilder();
        outSb.Append("{\"type\":\"cleanup\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"removed\":").Append(removedTotal.ToString(CultureInfo.InvariantCulture))
            .Append(",\"rows\":[");
        // Rows follow the element picks in payload order, then the workset picks.
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (i > 0) outSb.Append(',');
            outSb.Append("{\"uid\":").Append(Json.Str(row.u))
                .Append(",\"status\":\"").Append(row.s).Append('"')
                .Append(",\"removed\":").Append(row.removed.ToString(CultureInfo.InvariantCulture))
                .Append(",\"message\":").Append(Json.Str(row.reason))
                .Append('}');
        }
        outSb.Append("]}");
        return outSb.ToString();
    }

    /// <summary>
    /// Type and reason go in as raw literals; only the message is passed through Json.Str.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    // --- candidate sets (single source of truth shared by Scan and Run) ----

    private static readonly string[] Kinds = ["purge", "template", "filter", "room", "cad", "view"];

    /// <summary>
    /// Per-call cache of the id sets the rules test; each set is built at most once, guarded by its
    /// null backing field, and holds long id values.
    /// </summary>
    private sealed class Context
    {
        private readonly UIDocument _ui;
        private HashSet<long>? _unused;
        private HashSet<long>? _usedTemplates;
        private HashSet<long>? _usedFilters;
        private HashSet<long>? _placedViews;
        private HashSet<long>? _protectedViews;

        private Document Doc => _ui.Document;

        public Context(UIDocument ui) => _ui = ui;

        // Computes the sets a kind needs up front; Run primes just the
        // selected kinds.
        public void Prime(string kind)
        {
            switch (kind)
            {
                case "purge": _ = Unused; break;
                case "template": _ = UsedTemplates; break;
                case "filter": _ = UsedFilters; break;
                case "view": _ = PlacedViews; _ = ProtectedViews; break;
            }
        }

        /// <summary>
        /// The Purge Unused API is called with an empty category set, and the result is stored as
        /// long ids.
        /// </summary>
        public HashSet<long> Unused => _unused ??= new HashSet<long>(Doc.GetUnusedElements(new HashSet<ElementId>()).Select(IdValue));

        public HashSet<long> UsedTemplates
        {
            get
            {
                if (_usedTemplates != null) return _usedTemplates;
                var set = new HashSet<long>();
                // Only non-template views add their assigned template, so a template's own id
                // never marks it as used.
                foreach (var v in new FilteredElementCollector(Doc).OfClass(typeof(View)).Cast<View>())
                    if (!v.IsTemplate && v.ViewTemplateId != ElementId.InvalidElementId) set.Add(IdValue(v.ViewTemplateId));
                foreach (var ft in new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                {
                    // A view family type's default template also counts as in use; a type whose
                    // lookup throws is simply skipped.
                    try { if (ft.DefaultTemplateId != ElementId.InvalidElementId) set.Add(IdValue(ft.DefaultTemplateId)); }
                    catch (Exception) { /* some families refuse the lookup outright */ }
                }
                return _usedTemplates = set;
            }
        }

        public HashSet<long> UsedFilters
        {
            get
            {
                if (_usedFilters != null) return _usedFilters;
                var set = new HashSet<long>();
                foreach (var v in new FilteredElementCollector(Doc).OfClass(typeof(View)).Cast<View>())
                {
                    try
                    {
                        // Views that do not allow graphics overrides are skipped before GetFilters
                        // is called on them.
                        if (!v.AreGraphicsOverridesAllowed()) continue;
                        foreach (var id in v.GetFilters()) set.Add(IdValue(id));
                    }
                    catch (Exception) { /* a view that cannot be read is skipped */ }
                }
                return _usedFilters = set;
            }
        }

        /// <summary>
        /// A view counts as placed when some viewport on a sheet points at it.
        /// </summary>
        public HashSet<long> PlacedViews => _placedViews ??= new HashSet<long>(
            new FilteredElementCollector(Doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(vp => IdValue(vp.ViewId)));

        /// <summary>
        /// Views open in the session, the active view and the configured
        /// starting view.
        /// </summary>
        public HashSet<long> ProtectedViews
        {
            get
            {
                if (_protectedViews != null) return _protectedViews;
                var set = new HashSet<long>();
                // Each source has its own try, so one that fails does not drop the views the
                // others found.
                try { foreach (var uiv in _ui.GetOpenUIViews()) set.Add(IdValue(uiv.ViewId)); } catch (Exception) { }
                try { if (Doc.ActiveView != null) set.Add(IdValue(Doc.ActiveView.Id)); } catch (Exception) { }
                try { var s = StartingViewSettings.GetStartingViewSettings(Doc).ViewId; if (s != ElementId.InvalidElementId) set.Add(IdValue(s)); } catch (Exception) { }
                return _protectedViews = set;
            }
        }
    }

    /// <summary>
    /// Deletes warning-severity messages and lets the transaction continue; messages of any other
    /// severity are left in place.
    /// </summary>
    private sealed class DropWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var message in accessor.GetFailureMessages())
                if (message.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(message);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Returns a lazy query built on the narrowest collector for each kind and filtered by
    /// Eligible, so Scan lists only what Run would accept; an unknown kind yields nothing.
    /// </summary>
    private static IEnumerable<Element> Candidates(Document doc, Context ctx, string kind)
    {
        switch (kind)
        {
            case "purge":
                // Ids that no longer resolve to an element come back null and are dropped by
                // OfType.
                return ctx.Unused.Select(id => doc.GetElement(ToId(id))).OfType<Element>();
            case "template":
                return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => Eligible(doc, ctx, kind, v));
            case "filter":
                return new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                    .Where(f => Eligible(doc, ctx, kind, f));
            case "room":
                return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Where(r => Eligible(doc, ctx, kind, r));
            case "cad":
                return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                    .Where(i => Eligible(doc, ctx, kind, i));
            case "view":
                return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => Eligible(doc, ctx, kind, v))
                    .OrderBy(v => v.ViewType.ToString(), StringComparer.Ordinal)
                    .ThenBy(v => v.Name, StringComparer.CurrentCulture);
            default:
                return Enumerable.Empty<Element>();
        }
    }

    /// <summary>
    /// The single rule both Scan and Run apply: a pick is deleted only when
    /// this says it is genuinely unused. Anything else is skipped fail-closed.
    /// </summary>
    private static bool Eligible(Document doc, Context ctx, string kind, Element e)
    {
        // Uses the long id value, matching how the Context sets are keyed.
        long id = IdValue(e.Id);
        switch (kind)
        {
            case "purge":
                // The Purge Unused command's own verdict.
                return ctx.Unused.Contains(id);
            case "template":
                // A live reference is a view that points at it, or a view
                // family type's default; either one keeps it.
                return e is View v && v.IsTemplate && !ctx.UsedTemplates.Contains(id);
            case "filter":
                return e is ParameterFilterElement && !ctx.UsedFilters.Contains(id);
            case "room":
                // A room with no Location is one that is not placed in any plan.
                return e is Room room && room.Location == null;
            case "cad":
                // A linked DWG is a model link: another list's concern.
                return e is ImportInstance ii && !ii.IsLinked;
            case "view":
                // Templates and view types outside Placeable are never offered, and views already
                // on a sheet or protected in the session are excluded.
                if (e is not View vw || vw.IsTemplate || !Placeable(vw.ViewType)) return false;
                if (ctx.PlacedViews.Contains(id) || ctx.ProtectedViews.Contains(id)) return false;
                // A view with dependent views is kept, and so is one whose dependents cannot be
                // read.
                try { if (vw.GetDependentViewIds().Count > 0) return false; } catch (Exception) { return false; }
                return true;
            default:
                return false;
        }
    }

    private static string NameOf(Element e, string kind)
    {
        try
        {
            // Number and name joined and trimmed, so room "101" with an empty name shows as "101".
            if (kind == "room" && e is Room r)
            {
                var number = r.Number ?? "";
                var name = e.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
                return (number + " " + name).Trim();
            }
            // Imports use the category name, falling back to the element name and then to an empty
            // string.
            if (kind == "cad") return e.Category?.Name ?? e.Name ?? "";
            return e.Name ?? "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// A short context column so a long list stays readable: the category
    /// for purge items, the view type for templates and views, the owning
    /// view for view-specific CAD, and the coordination view for a room.
    /// </summary>
    private static string DetailOf(Document doc, Element e, string kind)
    {
        try
        {
            switch (kind)
            {
                case "purge":
                    return e.Category?.Name ?? e.GetType().Name;
                case "template":
                case "view":
                    // The cast holds because only View elements pass Eligible for these kinds.
                    return ((View)e).ViewType.ToString();
                case "cad":
                    // A view-specific import shows its owner view's name; a model-wide import
                    // shows an empty detail.
                    return e.ViewSpecific ? doc.GetElement(e.OwnerViewId)?.Name ?? "" : "";
                case "room":
                    // A missing parameter or unresolved view falls through to an empty detail.
                    var vp = e.get_Parameter(BuiltInParameter.ROOM_COORDINATION_VIEW);
                    var vid = vp?.AsElementId() ?? ElementId.InvalidElementId;
                    return doc.GetElement(vid)?.Name ?? "";
                default:
                    return "";
            }
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// View types a user may place on a sheet; schedules, legends, sheets and
    /// browser views are never offered.
    /// </summary>
    private static bool Placeable(ViewType t)
        => t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.AreaPlan
           || t == ViewType.Rendering || t == ViewType.ThreeD
           || t == ViewType.Elevation || t == ViewType.Section || t == ViewType.Detail
           || t == ViewType.EngineeringPlan || t == ViewType.DraftingView
           || t == ViewType.Walkthrough;

    private static IEnumerable<Workset> EmptyWorksets(Document doc)
    {
        // Only user worksets are checked, and each one is yielded as soon as it is found to be
        // empty.
        foreach (var w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
        {
            // The filter is not inverted, so it matches elements in this workset; an invalid first
            // id means the workset holds nothing.
            bool any = new FilteredElementCollector(doc)
                .WherePasses(new ElementWorksetFilter(w.Id, false))
                .FirstElementId() != ElementId.InvalidElementId;
            if (!any) yield return w;
        }
    }

    private static bool OwnedByOther(Document doc, ElementId id)
    {
        // Outside worksharing nothing is owned, and a failed status lookup is also treated as not
        // owned.
        if (!doc.IsWorkshared) return false;
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    private static long IdValue(ElementId id)
    {
        // The 64-bit value is used as the key for every cached set; ToId below builds an ElementId
        // back from that value.
        return id.Value;
    }

    private static ElementId ToId(long v)
    {
        return new ElementId(v);
    }
}
