/*
 * Reports and changes per-view visibility of selected elements or whole categories. Scan returns a
 * JSON string listing the current selection (capped at 5000 ids) and every non-template view whose
 * type is in the Graphic set, each view tagged with its template name and sheet number. Run reads
 * a tab-separated line payload of settings, targets and view uniqueIds. For each view it counts
 * targets into need, already and cannot, and in apply mode changes the needed ones, giving each
 * view its own sub-transaction. Row and Fail build the JSON fragments both methods return.
 */
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Bulk hide-in-view: hides/unhides, per category (C) or element (E), elements the
/// user SELECTED in every chosen view. Reads and the transaction both run on the
/// caller's Revit API context.
/// </summary>
internal static class HideInViews
{
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    // Graphic view kinds; any other kind of view is excluded from the picker.
    private static readonly HashSet<ViewType> Graphic = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan,
        ViewType.Section, ViewType.Elevation, ViewType.ThreeD, ViewType.Detail,
    };

    /// <summary>
    /// Lists the graphic views (templates excluded) and captures the current
    /// selection from the active UI document. `document` is the model's title.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        var uidoc = ui.ActiveUIDocument;
        var doc = uidoc?.Document;
        // Family documents are rejected along with a missing UI document, so Scan only ever lists
        // project views.
        if (uidoc is null || doc is null || doc.IsFamilyDocument)
            return Fail("hideScan", "noDocument", NoModel);
        try
        {
            // Sheet number per placed view.
            var sheetByView = new Dictionary<ElementId, string>();
            // A view placed through more than one viewport keeps the sheet number of the last one
            // visited, because each entry overwrites the previous one. Views that are on no sheet
            // get an empty sheet string later on.
            foreach (var viewport in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                if (doc.GetElement(viewport.SheetId) is ViewSheet sheet)
                    sheetByView[viewport.ViewId] = sheet.SheetNumber;

            var b = new StringBuilder("{\"type\":\"hideScan\",\"ok\":true,\"document\":")
                .Append(Json.Str(doc.Title)).Append(",\"selection\":[");
            bool first = true;
            // Only the first 5000 selected ids are considered, which bounds the size of the JSON
            // string.
            foreach (var id in uidoc.Selection.GetElementIds().Take(5000))
            {
                // Ids that no longer resolve to an element, and elements with no category, are
                // skipped without output. The first flag is still only cleared on an element that
                // is written, so commas stay correct.
                if (doc.GetElement(id) is not { Category: { } cat } e) continue;
                if (!first) b.Append(',');
                first = false;
                b.Append("{\"uniqueId\":").Append(Json.Str(e.UniqueId))
                    .Append(",\"category\":").Append(Json.Str(cat.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    .Append(",\"categoryName\":").Append(Json.Str(cat.Name))
                    .Append(",\"bic\":").Append(Json.Str(cat.BuiltInCategory != BuiltInCategory.INVALID ? cat.BuiltInCategory.ToString() : ""))
                    .Append('}');
            }
            b.Append("],\"views\":[");
            first = true;
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && Graphic.Contains(v.ViewType))
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (var v in views)
            {
                if (!first) b.Append(',');
                first = false;
                // A view with no template, or whose template id does not resolve, reports an empty
                // template name.
                var template = v.ViewTemplateId != ElementId.InvalidElementId && doc.GetElement(v.ViewTemplateId) is { } tpl ? tpl.Name : "";
                b.Append("{\"uniqueId\":").Append(Json.Str(v.UniqueId))
                    .Append(",\"name\":").Append(Json.Str(v.Name))
                    .Append(",\"viewType\":").Append(Json.Str(v.ViewType.ToString()))
                    .Append(",\"level\":").Append(Json.Str(v.GenLevel?.Name ?? ""))
                    .Append(",\"template\":").Append(Json.Str(template))
                    .Append(",\"sheet\":").Append(Json.Str(sheetByView.TryGetValue(v.Id, out var s) ? s : ""))
                    .Append('}');
            }
            return b.Append("]}").ToString();
        }
        catch (Exception ex) { return Fail("hideScan", "failed", ex.Message); }
    }

    /// <summary>
    /// Applies (M=apply) or previews (no M) a hide/unhide (A) of elements (E) or,
    /// when K=categories, whole categories (C), across target views (V). The WHOLE
    /// run sits inside ONE transaction, so undoing it once reverts every changed view;
    /// per-view the `already/cannot` split keeps reruns idempotent.
    /// </summary>
    public static string Run(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return Fail("hideApply", "noDocument", NoModel);

        bool apply = false, byCategory = false, hide = true;
        var views = new List<string>();
        var elemUids = new List<string>();
        var cats = new List<string>();
        // Each line is a key and a value separated by a tab. Lines with fewer than two fields and
        // unknown keys are ignored, and a repeated M, K or A line overrides the earlier one. The
        // defaults are preview, per element and hide, and any A value other than "unhide" means
        // hide. For example, "M\tapply", "K\tcategories" and "A\tunhide" give apply=true,
        // byCategory=true and hide=false.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "M": apply = f[1].Trim() == "apply"; break;
                case "K": byCategory = f[1].Trim() == "categories"; break;
                case "A": hide = f[1].Trim() != "unhide"; break;
                case "V": views.Add(f[1].Trim()); break;
                case "E": elemUids.Add(f[1].Trim()); break;
                case "C": cats.Add(f[1].Trim()); break;
            }
        }

        // Resolve the selected-element targets once (per-element mode).
        List<Element> elems = elemUids.Select(u => doc.GetElement(u)).Where(e => e is not null).Select(e => e!).ToList();
        // Category values must parse as invariant-culture integers. A value such as "12x" is
        // dropped silently, so found only counts the values that parsed.
        List<ElementId> catIds = cats.Select(c => long.TryParse(c, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? ToId(v) : ElementId.InvalidElementId)
            .Where(id => id != ElementId.InvalidElementId).ToList();
        var rows = new List<string>();
        int changedViews = 0;

        try
        {
            // Preview runs without a transaction and only reads visibility state, which is why t
            // and every use of it are null-conditional.
            var t = apply ? new Transaction(doc, hide ? "LanmeTo: görünümlerde gizle" : "LanmeTo: görünümlerde göster") : null;
            t?.Start();
            try
            {
                foreach (var vu in views)
                {
                    // A view uid that does not resolve to a View gets a "missing" row with zero
                    // counts, and the loop moves on.
                    if (doc.GetElement(vu) is not View view)
                    {
                        rows.Add(Row(vu, "missing", 0, 0, 0));
                        continue;
                    }
                    // Views checked out by another user are reported as "owned" and left
                    // untouched.
                    if (Owned(doc, view.Id))
                    {
                        rows.Add(Row(vu, "owned", 0, 0, 0));
                        continue;
                    }

                    var need = new List<ElementId>();
                    int already = 0, cannot = 0;
                    if (byCategory)
                    {
                        foreach (var cat in catIds)
                        {
                            bool canHide;
                            // If CanCategoryBeHidden throws, the category is counted as cannot
                            // rather than ending the whole run.
                            try { canHide = view.CanCategoryBeHidden(cat); } catch (Exception) { canHide = false; }
                            if (!canHide) { cannot++; continue; }
                            // A category already in the requested state is counted, not re-set.
                            // For example, hiding three categories where one cannot be hidden and
                            // one is already hidden gives change 1, already 1 and cannot 1.
                            if (view.GetCategoryHidden(cat) == hide) { already++; continue; }
                            need.Add(cat);
                        }
                    }
                    else
                    {
                        foreach (var e in elems)
                        {
                            if (!e.CanBeHidden(view)) { cannot++; continue; }
                            if (e.IsHidden(view) == hide) { already++; continue; }
                            need.Add(e.Id);
                        }
                    }

                    string status = "ready";
                    string message = "";
                    if (apply && need.Count > 0)
                    {
                        // If this view's changes throw, only they are rolled back. Views already
                        // processed keep their changes, and the outer transaction still commits.
                        using var sub = new SubTransaction(doc);
                        sub.Start();
                        try
                        {
                            if (byCategory)
                            {
                                foreach (var cat in need) view.SetCategoryHidden(cat, hide);
                            }
                            else if (hide) view.HideElements(need);
                            else view.UnhideElements(need);
                            sub.Commit();
                            status = "done";
                            // Only views whose sub-transaction committed are counted, so views is
                            // 0 in preview mode.
                            changedViews++;
                        }
                        catch (Exception ex) { sub.RollBack(); status = "failed"; message = ex.Message; }
                    }
                    // change reports need.Count even when the status is "failed", so it gives the
                    // number attempted, not the number changed.
                    rows.Add(Row(vu, status, need.Count, already, cannot, message));
                }
                // If any exception escapes before this commit, the finally block disposes the
                // started transaction without committing it. The outer catch then returns a Fail
                // result, and the rows gathered so far are discarded.
                t?.Commit();
            }
            finally { t?.Dispose(); }
        }
        catch (Exception ex) { return Fail("hideApply", "failed", ex.Message); }

        // found is the number of resolved targets of the active mode: parsed category ids, or
        // element uids that resolved.
        return "{\"type\":\"hideApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
            + ",\"document\":" + Json.Str(doc.Title)
            + ",\"found\":" + (byCategory ? catIds.Count : elems.Count).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"views\":" + changedViews.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"rows\":[" + string.Join(",", rows) + "]}";
    }

    /// <summary>
    /// Counts are written as invariant-culture integers so the JSON numbers never pick up locale
    /// separators.
    /// </summary>
    private static string Row(string uniqueId, string status, int change, int already, int cannot, string message = "")
        => "{\"uniqueId\":" + Json.Str(uniqueId)
            + ",\"status\":" + Json.Str(status)
            + ",\"change\":" + change.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"already\":" + already.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"cannot\":" + cannot.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"message\":" + Json.Str(message) + "}";

    private static ElementId ToId(long v) => new ElementId(v);

    /// <summary>Checked out to someone else, so the write would fail or hijack.</summary>
    private static bool Owned(Document doc, ElementId id)
    {
        // Outside worksharing nothing can be checked out, so every view is treated as free.
        if (!doc.IsWorkshared) return false;
        // A failure while reading checkout status counts as not owned, and the view is then
        // processed.
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Builds the error shape shared by both entry points: ok is false, with a reason code and a
    /// message.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
            + ",\"message\":" + Json.Str(message) + "}";
}
