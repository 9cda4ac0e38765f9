/*
 * Reads and bulk-sets the view range of floor and structural plan views in the active project,
 * returning every result as a hand-built JSON string. Scan walks Plans in level-elevation order,
 * looks up the sheet number each view is placed on, and reports each of the four planes as a level
 * key plus an offset in millimetres. Apply parses a tab-separated payload into a mode, plane
 * settings and view unique ids, then checks each view for a locking template or checkout by
 * another user before writing. In preview mode nothing is written and eligible rows stay "ready";
 * in apply mode one transaction wraps a subtransaction per view, so one failing view does not undo
 * the others.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Plan Aralığı: plan görünüm aralığı (Top/Cut/Bottom/Depth) okuma ve
/// toplu uygulama (PlanViewRange.SetLevelId/SetOffset).
/// </summary>
internal static class ViewRange
{
    /// <summary>
    /// Revit stores lengths in feet, so offsets are multiplied by this on output and divided on
    /// input; 1.5 ft becomes 457.2 mm.
    /// </summary>
    private const double MmPerFoot = 304.8; // 1 ft
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// The order here fixes the key order of each scanned "range" object; Apply only accepts plane
    /// keys listed here and drops any other.
    /// </summary>
    private static readonly (string Key, PlanViewPlane Plane)[] Planes =
        { ("top", PlanViewPlane.TopClipPlane), ("cut", PlanViewPlane.CutPlane),
          ("bottom", PlanViewPlane.BottomClipPlane), ("depth", PlanViewPlane.ViewDepthPlane) };

    /// <summary>
    /// Plan görünümlerinin aralığı salt-okunur: kat ve yapısal planlar
    /// (şablon hariç, seviyeli), yerleştirildikleri pafta numarasıyla.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        // Family documents have no plan views to manage, so they get the same noDocument failure
        // as having no document at all.
        if (ui.ActiveUIDocument?.Document is not { } doc || doc.IsFamilyDocument)
            return Fail("rangeScan", "noDocument", NoModel);
        try
        {
            // Maps a view id to the number of the sheet that holds it; if several viewports show
            // the same view, the last one collected wins, and views on no sheet later get an empty
            // string.
            var forSheet = new Dictionary<ElementId, string>();
            foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                if (doc.GetElement(vp.SheetId) is ViewSheet s)
                    forSheet[vp.ViewId] = s.SheetNumber;

            var sb = new StringBuilder("{\"type\":\"rangeScan\",\"ok\":true,\"document\":")
                .Append(Json.Str(doc.Title)).Append(",\"views\":[");
            bool first = true;
            foreach (var v in Plans(doc))
            {
                PlanViewRange vr;
                // A view whose range cannot be read is skipped before the separator flag changes,
                // so the commas between written views stay correct.
                try { vr = v.GetViewRange(); }
                catch (Exception) { continue; } // aralığı okunamayan görünüm atlanır

                if (!first) sb.Append(',');
                first = false;
                // A view with no template gives null, which Locked reports as unlocked and the
                // output shows as an empty template name.
                var tpl = v.ViewTemplateId != ElementId.InvalidElementId
                    ? doc.GetElement(v.ViewTemplateId) as View : null;
                sb.Append("{\"uniqueId\":").Append(Json.Str(v.UniqueId))
                  .Append(",\"name\":").Append(Json.Str(v.Name))
                  .Append(",\"viewType\":").Append(Json.Str(v.ViewType.ToString()))
                  .Append(",\"level\":").Append(Json.Str(v.GenLevel?.Name ?? ""))
                  .Append(",\"sheet\":").Append(Json.Str(forSheet.TryGetValue(v.Id, out var sh) ? sh : ""))
                  .Append(",\"template\":").Append(Json.Str(tpl?.Name ?? ""))
                  .Append(",\"locked\":").Append(Locked(tpl) ? "true" : "false")
                  .Append(",\"range\":{");
                // Each plane becomes key:{level,offsetMm}; a cut offset of 4 ft gives 4 × 304.8 =
                // 1219.2, written with a dot because of the invariant culture.
                sb.Append(string.Join(",", Planes.Select(p =>
                    Json.Str(p.Key) + ":{\"level\":" + Json.Str(LevelKey(doc, v, vr.GetLevelId(p.Plane)))
                    + ",\"offsetMm\":" + Math.Round(vr.GetOffset(p.Plane) * MmPerFoot, 1)
                        .ToString(CultureInfo.InvariantCulture) + "}")));
                sb.Append("}}");
            }
            return sb.Append("]}").ToString();
        }
        catch (Exception ex) { return Fail("rangeScan", "failed", ex.Message); }
    }

    /// <summary>
    /// Only non-template floor and structural plans with a generating level are kept, which lets
    /// LevelKey use GenLevel without a null check; the list is sorted by level elevation, then by
    /// name ignoring case.
    /// </summary>
    private static IEnumerable<ViewPlan> Plans(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate
                && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.EngineeringPlan)
                && v.GenLevel != null)
            .OrderBy(v => v.GenLevel.Elevation).ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Şablon görünüm aralığını denetliyorsa (denetlenmeyen
    /// parametreler arasında değilse) kilitli sayılır.</summary>
    private static bool Locked(View? template)
    {
        if (template is null)
            return false;
        try
        {
            // The template counts as locking the range when the listed parameter is absent from
            // its non-controlled ids; any failure to read them is reported as unlocked.
            return !template.GetNonControlledTemplateParameterIds()
                .Contains(new ElementId((BuiltInParameter)(-1005162L))); // görünüm aralığı parametresi
        }
        catch (Exception) { return false; }
    }

    /// <summary>Aralık düzeyi anahtarı — vanilla sabitleri: Current =
    /// PlanViewRange.Current (veya görünümün kendi seviyesi), Above =
    /// PlanViewRange.LevelAbove, Below = LevelBelow, Unlimited =
    /// PlanViewRange.Unlimited, diğer = "level:" + seviye adı.</summary>
    private static string LevelKey(Document doc, ViewPlan v, ElementId id)
    {
        // A plane pinned explicitly to the view's own level reads the same as Current.
        if (id == PlanViewRange.Current || id == v.GenLevel.Id)
            return "current";
        if (id == PlanViewRange.LevelAbove) return "above";
        if (id == PlanViewRange.LevelBelow) return "below";
        // An invalid id is reported like Unlimited.
        if (id == PlanViewRange.Unlimited || id == ElementId.InvalidElementId)
            return "unlimited";
        // Any other level is reported by name; an id with no element gives just "level:".
        return "level:" + doc.GetElement(id)?.Name;
    }

    /// <summary>
    /// Only "above", "below" and "unlimited" have their own constant; "current", any "level:…" key
    /// and unknown keys all map to Current, so a named level cannot be set through Apply.
    /// </summary>
    private static ElementId LevelId(string key) => key switch
    {
        "above" => PlanViewRange.LevelAbove,
        "below" => PlanViewRange.LevelBelow,
        "unlimited" => PlanViewRange.Unlimited,
        _ => PlanViewRange.Current
    };

    /// <summary>Toplu uygula: "M\tapply|preview", "P\tplane\tkey\toffsetMm",
    /// "V\tuniqueId". Kilitli şablon / başka kullanıcının sahipliği satır
    /// durumu olarak bildirilir, diğer görünümler sürer.</summary>
    public static string Apply(UIApplication ui, string payload)
    {
        if (ui.ActiveUIDocument?.Document is not { } doc || doc.IsFamilyDocument)
            return Fail("rangeApply", "noDocument", NoModel);
        bool apply = false;
        var settings = new List<(PlanViewPlane, string, double)>();
        var views = new List<string>();
        foreach (var ln in (payload ?? "").Split('\n'))
        {
            var p = ln.TrimEnd('\r').Split('\t');
            // Each payload line is split on tabs; a later M line overrides an earlier one, and
            // lines with an unknown tag, too few fields, an unknown plane or an unparsable offset
            // are ignored. "P\tcut\tabove\t1200" becomes (CutPlane, "above", 1200).
            if (p[0] == "M" && p.Length >= 2) apply = p[1].Trim() == "apply";
            else if (p[0] == "P" && p.Length >= 4
                && Planes.FirstOrDefault(x => x.Key == p[1].Trim()).Key is not null
                && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var off))
                settings.Add((Planes.First(x => x.Key == p[1].Trim()).Plane, p[2].Trim(), off));
            else if (p[0] == "V" && p.Length >= 2) views.Add(p[1].Trim());
        }
        var rows = new List<string>();
        int done = 0;
        try
        {
            // Preview mode runs the same per-view checks without opening a transaction, so nothing
            // in the model changes.
            Transaction? tx = null;
            if (apply)
            {
                tx = new Transaction(doc, "LanmeTo: görünüm aralığı");
                tx.Start();
            }
            try
            {
                foreach (var uid in views)
                {
                    string status = "ready", msg = "";
                    var v = doc.GetElement(uid) as ViewPlan;
                    var tpl = v != null && v.ViewTemplateId != ElementId.InvalidElementId
                        ? doc.GetElement(v.ViewTemplateId) as View : null;
                    // Checks run in this order, so a missing view is never tested for a lock, and
                    // a locked view is never tested for ownership.
                    if (v is null || v.IsTemplate) status = "missing";
                    else if (Locked(tpl)) status = "locked";
                    else if (Owned(doc, v.Id)) status = "owned";
                    else if (apply)
                    {
                        // The subtransaction lets one view's failure be rolled back while the
                        // views already done stay in the outer transaction.
                        using var sub = new SubTransaction(doc);
                        sub.Start();
                        try
                        {
                            // All plane settings are applied to this one range object and written
                            // back together by SetViewRange.
                            var vr = v.GetViewRange();
                            foreach (var (plane, key, off) in settings)
                            {
                                vr.SetLevelId(plane, LevelId(key));
                                // An unlimited plane has no offset to set, so the parsed offset is
                                // ignored for it.
                                if (key != "unlimited")
                                    vr.SetOffset(plane, off / MmPerFoot);
                            }
                            v.SetViewRange(vr);
                            sub.Commit();
                            status = "done";
                            done++;
                        }
                        catch (Exception ex)
                        {
                            sub.RollBack();
                            status = "failed";
                            msg = ex.Message;
                        }
                    }
                    rows.Add("{\"uniqueId\":" + Json.Str(uid) + ",\"status\":" + Json.Str(status)
                             + ",\"message\":" + Json.Str(msg) + "}");
                }
                // The outer commit runs only after every row is built; if an exception escapes
                // first, disposing the uncommitted transaction discards the changes and the caller
                // gets only a Fail result.
                tx?.Commit();
            }
            finally { tx?.Dispose(); }
        }
        catch (Exception ex) { return Fail("rangeApply", "failed", ex.Message); }
        // "done" counts only views actually written, so it stays 0 in preview mode.
        return "{\"type\":\"rangeApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
            + ",\"document\":" + Json.Str(doc.Title)
            + ",\"done\":" + done.ToString(CultureInfo.InvariantCulture)
            + ",\"rows\":[" + string.Join(",", rows) + "]}";
    }

    /// <summary>
    /// Non-workshared models have no checkouts, so nothing is owned; a failing status lookup is
    /// treated as not owned.
    /// </summary>
    private static bool Owned(Document doc, ElementId id)
    {
        if (!doc.IsWorkshared)
            return false;
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Failure results share the shape {type, ok:false, reason, message}, so callers can tell them
    /// apart by reason.
    /// </summary>
    private static string Fail(string type, string reason, string message) =>
        "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
        + ",\"message\":" + Json.Str(message) + "}";
}
