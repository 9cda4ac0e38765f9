/*
 * Builds a JSON snapshot of the open project's sheets, placeable views and revisions, and applies
 * a tab-separated batch of requests that place views on sheets or add revisions to sheets. List
 * reads the sheets twice: once to map each view to a sheet, and once to write each sheet with its
 * views, revision rows and title-block flag, followed by the views and the revisions. Run parses
 * the payload into rows and has Check give each row a status. Only in apply mode does Write act on
 * the ready rows, inside one transaction with one subtransaction per row. Both methods return
 * JSON, and Fail builds the error shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Places views on sheets and pushes revision series onto sheets. One scan
/// feeds the side panel's "Paftalar" workspace. Placeholder sheets are not
/// written to, and a sheet owned by another user is reported instead of
/// being changed.
/// </summary>
internal static class SheetPlace
{
    /// <summary>
    /// Every view worth offering. No Schedule and no Report.
    /// </summary>
    private static readonly HashSet<ViewType> Placeable = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan,
        ViewType.AreaPlan, ViewType.Section, ViewType.Elevation,
        ViewType.ThreeD, ViewType.DraftingView,
        ViewType.Legend, ViewType.Detail
    };

    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// Returns the "sheetViews" JSON. Any exception thrown after the document check is logged and
    /// turned into a "failed" reply, so the caller always gets JSON back.
    /// </summary>
    public static string List(UIApplication ui)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("sheetViews", "noDocument", NoModel);
        try
        {
            // Sheets are sorted case-insensitively by number, with a null number treated as empty,
            // and this order is kept in the output.
            List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            // Which sheet a view is already on - so the array can say it.
            Dictionary<ElementId, string> onSheet = new();
            foreach (ViewSheet ws in sheets)
            {
                foreach (ElementId vid in ws.GetAllViewports())
                {
                    // When one view has viewports on several sheets, the ContainsKey guard keeps
                    // the first sheet in number order.
                    if (doc.GetElement(vid) is Viewport vp && !onSheet.ContainsKey(vp.ViewId)) onSheet[vp.ViewId] = ws.UniqueId;
                }
            }

            StringBuilder sb = new();
            string numbering;
            // If the revision settings cannot be read, "numbering" is sent as an empty string
            // rather than failing the whole list.
            try { numbering = RevisionSettings.GetRevisionSettings(doc).RevisionNumbering.ToString(); }
            catch (Exception) { numbering = ""; }
            sb.Append("{\"type\":\"sheetViews\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
              .Append(",\"numbering\":").Append(Json.Str(numbering))
              .Append(",\"sheets\":[");

            // The first flag is used by every array writer in this class so that a comma goes only
            // between items.
            bool first = true;
            foreach (ViewSheet ws in sheets)
            {
                if (!first) sb.Append(',');
                first = false;
                // Which views this sheet carries, and which revision rows.
                List<string> views = new();
                foreach (ElementId vid in ws.GetAllViewports())
                {
                    if (doc.GetElement(vid) is Viewport vp && doc.GetElement(vp.ViewId) is View v) views.Add(v.UniqueId);
                }
                List<string> revIds = new();
                List<string> revNums = new();
                try
                {
                    // An exception anywhere in this loop leaves the revision lists with whatever
                    // rows were gathered before it, and the sheet is still written.
                    foreach (ElementId rid in ws.GetAllRevisionIds())
                    {
                        if (doc.GetElement(rid) is not Revision r) continue;
                        revIds.Add(r.UniqueId);
                        string num;
                        try { num = ws.GetRevisionNumberOnSheet(rid) ?? ""; }
                        catch (Exception) { num = ""; }
                        // Each entry is already a serialized "key":"value" pair, so joining the
                        // entries with commas inside braces below makes a JSON object keyed by
                        // revision uniqueId.
                        revNums.Add(Json.Str(r.UniqueId) + ":" + Json.Str(num));
                    }
                }
                catch (Exception) { /* no revision data */ }

                // A title block among the sheet's own elements.
                bool titleBlock = new FilteredElementCollector(doc, ws.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).GetElementCount() > 0;

                sb.Append("{\"uniqueId\":").Append(Json.Str(ws.UniqueId))
                  .Append(",\"number\":").Append(Json.Str(ws.SheetNumber ?? ""))
                  .Append(",\"name\":").Append(Json.Str(ws.Name ?? ""))
                  .Append(",\"placeholder\":").Append(ws.IsPlaceholder ? "true" : "false")
                  .Append(",\"titleBlock\":").Append(titleBlock ? "true" : "false")
                  .Append(",\"views\":").Append(Json.Arr(views))
                  .Append(",\"revisions\":").Append(Json.Arr(revIds))
                  // Each row's per-sheet number - the cloud bubble's own text.
                  .Append(",\"revisionNumbers\":{").Append(string.Join(",", revNums)).Append("}}");
            }

            sb.Append("],\"views\":[");
            first = true;
            foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                // View templates and view types outside Placeable, such as schedules, are left out
                // of the list.
                if (view.IsTemplate || !Placeable.Contains(view.ViewType)) continue;
                string level = "";
                string template = "";
                bool dependent;
                // If reading the level, template or primary view throws, the whole view is dropped
                // from the list rather than sent with partial data.
                try
                {
                    level = view.GenLevel?.Name ?? "";
                    template = view.ViewTemplateId == ElementId.InvalidElementId ? "" : doc.GetElement(view.ViewTemplateId)?.Name ?? "";
                    // A view that has a primary view is reported as dependent.
                    dependent = view.GetPrimaryViewId() != ElementId.InvalidElementId;
                }
                catch (Exception) { continue; }

                if (!first) sb.Append(',');
                first = false;
                // The "sheet" field looks up the view's ElementId in the map built by the first
                // pass. It is empty when the view is on no sheet.
                sb.Append("{\"uniqueId\":").Append(Json.Str(view.UniqueId))
                  .Append(",\"name\":").Append(Json.Str(IssueVerify.SafeName(view)))
                  .Append(",\"viewType\":").Append(Json.Str(view.ViewType.ToString()))
                  .Append(",\"level\":").Append(Json.Str(level))
                  .Append(",\"template\":").Append(Json.Str(template))
                  .Append(",\"sheet\":").Append(Json.Str(onSheet.TryGetValue(view.Id, out string? sheetId) ? sheetId : ""))
                  .Append(",\"dependent\":").Append(dependent ? "true" : "false")
                  .Append('}');
            }

            sb.Append("],\"revisions\":[");
            first = true;
            // Revisions are sent in sequence-number order.
            foreach (Revision r in new FilteredElementCollector(doc).OfClass(typeof(Revision)).Cast<Revision>().OrderBy(x => x.SequenceNumber))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"uniqueId\":").Append(Json.Str(r.UniqueId))
                  .Append(",\"sequence\":").Append(r.SequenceNumber.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"description\":").Append(Json.Str(r.Description ?? ""))
                  .Append(",\"date\":").Append(Json.Str(r.RevisionDate ?? ""))
                  .Append(",\"issued\":").Append(r.Issued ? "true" : "false")
                  .Append(",\"issuedTo\":").Append(Json.Str(r.IssuedTo ?? ""))
                  .Append(",\"issuedBy\":").Append(Json.Str(r.IssuedBy ?? ""))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Write("SheetPlace list", ex);
            return Fail("sheetViews", "failed", ex.Message);
        }
    }

    /// <summary>
    /// Payload lines are split on newline after removing carriage returns, and fields are split on
    /// tab. For example "M\tapply\nP\t&lt;sheetUid&gt;\t&lt;viewUid&gt;" gives apply mode and one
    /// place row. An M line with any value other than apply selects preview, and the last M line
    /// wins. Lines of any other form are ignored.
    /// </summary>
    public static string Run(UIApplication ui, string payload)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("sheetPlace", "noDocument", NoModel);

        bool apply = false;
        List<Row> rows = new();
        foreach (string lineRaw in (payload ?? "").Replace("\r", "").Split('\n'))
        {
            string[] f = lineRaw.Split('\t');
            // Split always returns at least one element, so f[0] exists even for a blank line.
            if (f[0] == "M" && f.Length > 1) { apply = f[1].Trim() == "apply"; continue; }
            if ((f[0] == "P" || f[0] == "R") && f.Length >= 3)
                rows.Add(new Row { Kind = f[0] == "P" ? "place" : "revision", Sheet = f[1].Trim(), Target = f[2].Trim() });
        }
        // A payload with no P or R rows is rejected before any element is looked up.
        if (rows.Count == 0) return Fail("sheetPlace", "failed", "Yapılacak bir şey yok. / Nothing to do.");

        // Check runs in both modes, so a preview reports the same statuses an apply would start
        // from.
        foreach (Row r in rows) Check(doc, r);

        int written = 0;
        // No transaction is opened unless apply is set and at least one row passed Check.
        if (apply && rows.Any(r => r.Status == "ready"))
        {
            using Transaction tx = new(doc, "LanmeTo: pafta üretimi");
            try
            {
                tx.Start();
                foreach (Row r in rows.Where(x => x.Status == "ready"))
                {
                    using SubTransaction sub = new(doc);
                    try
                    {
                        sub.Start();
                        Write(doc, r);
                        sub.Commit();
                        r.Status = "done";
                        written++;
                    }
                    catch (Exception ex)
                    {
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        r.Status = "failed";
                        r.Message = ex.Message;
                    }
                }
                // The outer transaction commits even when some rows failed. In that case written
                // counts only the rows marked done.
                tx.Commit();
            }
            catch (Exception ex)
            {
                // If the outer transaction itself fails, the per-row results are discarded and
                // only the error message is returned.
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                Log.Write("SheetPlace", ex);
                return Fail("sheetPlace", "failed", ex.Message);
            }
        }

        Log.Info("SheetPlace: apply=" + apply + " rows=" + rows.Count + " written=" + written);
        StringBuilder sb = new();
        sb.Append("{\"type\":\"sheetPlace\",\"ok\":true,\"mode\":\"").Append(apply ? "apply" : "preview")
          .Append("\",\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"written\":").Append(written.ToString(CultureInfo.InvariantCulture))
          .Append(",\"rows\":[");
        // Rows are reported in payload order, each with the status set by Check or by the write
        // step.
        for (int i = 0; i < rows.Count; i++)
        {
            Row r = rows[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"kind\":\"").Append(r.Kind).Append("\",\"sheet\":").Append(Json.Str(r.Sheet))
              .Append(",\"target\":").Append(Json.Str(r.Target))
              .Append(",\"status\":\"").Append(r.Status).Append("\",\"message\":").Append(Json.Str(r.Message)).Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Sets r.Status to notFound, owned, same, cannot, issued, failed or ready, in that order of
    /// checks. Only ready rows are written later.
    /// </summary>
    private static void Check(Document doc, Row r)
    {
        try
        {
            // Sheet and target are looked up by uniqueId string. A missing element, an element
            // that is not a sheet, or a placeholder sheet all count as notFound.
            if (doc.GetElement(r.Sheet) is not ViewSheet sheet || sheet.IsPlaceholder)
            { r.Status = "notFound"; return; }

            if (doc.IsWorkshared)
            {
                // If the checkout status cannot be read, the error is ignored and the row goes on
                // to the next checks.
                try { if (WorksharingUtils.GetCheckoutStatus(doc, sheet.Id) == CheckoutStatus.OwnedByOtherUser) { r.Status = "owned"; return; } }
                catch (Exception) { }
            }

            if (r.Kind == "place")
            {
                Element? el = doc.GetElement(r.Target);
                if (el is not View view || view.IsTemplate) { r.Status = "notFound"; return; }
                // A view that already has a viewport on this sheet is reported as same, and no
                // second viewport is made.
                if (sheet.GetAllViewports().Any(id => doc.GetElement(id) is Viewport vp && vp.ViewId == view.Id))
                { r.Status = "same"; return; }
                // Revit's own rule decides whether the view may be added, and a refusal becomes
                // cannot.
                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) { r.Status = "cannot"; return; }
                r.Status = "ready";
            }
            else
            {
                if (doc.GetElement(r.Target) is not Revision rev) { r.Status = "notFound"; return; }
                // A revision that is already among the sheet's revisions is reported as same.
                if (sheet.GetAllRevisionIds().Contains(rev.Id)) { r.Status = "same"; return; }
                // Revisions marked issued are not added to further sheets.
                if (rev.Issued) { r.Status = "issued"; return; }
                r.Status = "ready";
            }
        }
        catch (Exception ex)
        {
            r.Status = "failed";
            r.Message = ex.Message;
        }
    }

    /// <summary>
    /// The casts depend on Check having accepted the same row earlier in Run. Write does not look
    /// the elements up again with type checks.
    /// </summary>
    private static void Write(Document doc, Row r)
    {
        ViewSheet sheet = (ViewSheet)doc.GetElement(r.Sheet);
        if (r.Kind == "place")
        {
            View view = (View)doc.GetElement(r.Target);
            // The new viewport is centred on the point that Center returns.
            Viewport.Create(doc, sheet.Id, view.Id, Center(doc, sheet));
        }
        else
        {
            Revision rev = (Revision)doc.GetElement(r.Target);
            // The sheet's current additional revisions are read, extended and written back, so
            // existing entries are kept.
            ICollection<ElementId> ids = sheet.GetAdditionalRevisionIds();
            if (!ids.Contains(rev.Id)) ids.Add(rev.Id);
            sheet.SetAdditionalRevisionIds(ids);
        }
    }

    /// <summary>
    /// Mid-titleblock: the centre of the title block instance, or mid-sheet
    /// when there is none.
    /// </summary>
    private static XYZ Center(Document doc, ViewSheet sheet)
    {
        // Only the first title block found on the sheet is used.
        Element? tb = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
        BoundingBoxXYZ? box = tb?.get_BoundingBox(sheet);
        // For example, a box from (0,0) to (2,1.4) gives the point (1,0.7,0). Z is always 0 on a
        // sheet.
        if (box is not null) return new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, 0);
        // Without a title block or its bounding box, the midpoint of the sheet outline is used.
        BoundingBoxUV o = sheet.Outline;
        return new XYZ((o.Min.U + o.Max.U) / 2, (o.Min.V + o.Max.V) / 2, 0);
    }

    /// <summary>
    /// Only the message is escaped. The type and reason are inserted as they are, and every call in
    /// this class passes fixed words for them.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    private sealed class Row
    {
        public string Kind = "";
        public string Sheet = "";
        public string Target = "";
        /// <summary>
        /// Status starts as ready, and Check overwrites it for every row before any write.
        /// </summary>
        public string Status = "ready";
        public string Message = "";
    }
}
