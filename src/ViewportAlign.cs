/*
 * Reports and shifts the box centres of viewports on sheets, working in millimetres of sheet
 * space. Scan groups all viewports by sheet, lists non-placeholder, non-template sheets by number,
 * and uses AppendViewport to write each viewport's view data, its centre and, when Revit provides
 * it, the projection-to-sheet origin and basis. Run parses a tab-separated payload of a mode, an
 * unpin flag and per-viewport deltas, then moves each viewport inside its own subtransaction under
 * one outer transaction whose warnings QuietWarnings removes. Preview mode makes the same missing,
 * owned and pinned checks but writes nothing.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Görünüm Yerleştir: paftalardaki görünüm yuvalarının kutu merkezini mm
/// ötele (vanilla Viewport.SetBoxCenter).
/// </summary>
internal static class ViewportAlign
{
    /// <summary>
    /// Sheet coordinates are in feet; a centre X of 0.5 ft is reported as 152.40 mm, and a 304.8 mm
    /// delta moves it by 1 ft.
    /// </summary>
    private const double MmPerFoot = 304.8; // 1 ft
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// Tüm paftaların yuva kutu merkezleri (mm) salt-okunur.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        if (ui.ActiveUIDocument?.Document is not { } doc || doc.IsFamilyDocument)
            return Fail("viewportScan", "noDocument", NoModel);
        try
        {
            // Collecting every viewport once and grouping by sheet id avoids a query per sheet; a
            // sheet with no entry gets an empty viewports array.
            var vps = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport)).Cast<Viewport>()
                .GroupBy(v => v.SheetId)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Sheets are ordered by number with an ordinal comparison that ignores case.
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder && !s.IsTemplate)
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var sb = new StringBuilder("{\"type\":\"viewportScan\",\"ok\":true,\"document\":")
                .Append(Json.Str(doc.Title)).Append(",\"sheets\":[");
            bool first = true;
            foreach (var s in sheets)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"uniqueId\":").Append(Json.Str(s.UniqueId))
                  .Append(",\"number\":").Append(Json.Str(s.SheetNumber))
                  .Append(",\"name\":").Append(Json.Str(s.Name))
                  .Append(",\"viewports\":[");
                bool firstViewport = true;
                if (vps.TryGetValue(s.Id, out var list))
                    foreach (var vp in list)
                    {
                        // Viewports whose view cannot be resolved are skipped. The firstViewport flag only
                        // tracks viewports actually written, so the commas stay correct.
                        if (doc.GetElement(vp.ViewId) is not View view) continue;
                        // The comma is written only before the second and later viewports that are
                        // actually output.
                        if (!firstViewport) sb.Append(',');
                        firstViewport = false;
                        AppendViewport(sb, vp, view);
                    }
                sb.Append("]}");
            }
            return sb.Append("]}").ToString();
        }
        catch (Exception ex) { return Fail("viewportScan", "failed", ex.Message); }
    }

    private static void AppendViewport(StringBuilder sb, Viewport vp, View v)
    {
        // The box centre is a sheet-space point in feet, so only X and Y are converted and output.
        var c = vp.GetBoxCenter(); // feet → mm (yerel)
        var lvl = v.GenLevel?.Name ?? "";
        // Scale is written as a bare JSON number, while rotation is written as the enum name
        // string.
        sb.Append("{\"uniqueId\":").Append(Json.Str(vp.UniqueId))
          .Append(",\"view\":").Append(Json.Str(v.Name))
          .Append(",\"viewType\":").Append(Json.Str(v.ViewType.ToString()))
          .Append(",\"level\":").Append(Json.Str(lvl))
          .Append(",\"scale\":").Append(v.Scale.ToString(CultureInfo.InvariantCulture))
          .Append(",\"rotation\":").Append(Json.Str(vp.Rotation.ToString()))
          .Append(",\"center\":[").Append(N(c.X * MmPerFoot, "F2")).Append(',').Append(N(c.Y * MmPerFoot, "F2")).Append(']')
          .Append(",\"pinned\":").Append(vp.Pinned ? "true" : "false");
        // Görünüm portu: projection-to-sheet transform maps viewport-local
        // coords to sheet coordinates (origin/basis).
        try
        {
            // Origin and basis are written only when the viewport reports transforms; any
            // exception leaves both fields out, and the closing brace below is still appended.
            if (vp.HasViewportTransforms())
            {
                var t = vp.GetProjectionToSheetTransform();
                // The basis gives the X and Y of the transform's X axis with round-trip
                // formatting, so the direction keeps full precision, unlike the two-decimal
                // millimetre values.
                sb.Append(",\"origin\":[").Append(N(t.Origin.X * MmPerFoot, "F2")).Append(',').Append(N(t.Origin.Y * MmPerFoot, "F2")).Append(']')
                  .Append(",\"basis\":[").Append(N(t.BasisX.X, "R")).Append(',').Append(N(t.BasisX.Y, "R")).Append(']');
            }
        }
        catch (Exception) { /* portsuz görünüm: alanlar atlanır */ }
        sb.Append('}');
    }

    /// <summary>
    /// Toplu ötele (mm): "M\tapply|preview", "U\t1" (iğneli yuvalar da
    /// taşınır), "A\tuniqueId\tdxMm\tdyMm".
    /// </summary>
    public static string Run(UIApplication ui, string payload)
    {
        if (ui.ActiveUIDocument?.Document is not { } doc || doc.IsFamilyDocument)
            return Fail("viewportAlign", "noDocument", NoModel);
        bool apply = false, unpin = false;
        var moves = new List<(string, double, double)>();
        foreach (var ln in (payload ?? "").Split('\n'))
        {
            var p = ln.TrimEnd('\r').Split('\t');
            // A line such as "A\t<uniqueId>\t10\t-5" asks to move that viewport 10 mm in X and -5
            // mm in Y; lines with bad numbers or too few fields are ignored, and a later M or U
            // line overrides an earlier one.
            if (p.Length >= 2 && p[0] == "M") apply = p[1].Trim() == "apply";
            else if (p.Length >= 2 && p[0] == "U") unpin = p[1].Trim() == "1";
            else if (p.Length >= 4 && p[0] == "A"
                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
                moves.Add((p[1].Trim(), dx, dy));
        }
        var rows = new List<string>();
        int moved = 0;
        try
        {
            // The transaction and its failure options exist only in apply mode; preview never
            // starts a transaction.
            Transaction? tx = null;
            if (apply)
            {
                tx = new Transaction(doc, "LanmeTo: görünüm hizalama");
                tx.Start();
                // The failure options are set on the started transaction before any viewport is
                // moved, so warnings raised by the moves are removed at commit.
                var opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new QuietWarnings());
                tx.SetFailureHandlingOptions(opts);
            }
            try
            {
                foreach (var (uid, dxMm, dyMm) in moves)
                {
                    string status = "ready", msg = "";
                    var vp = doc.GetElement(uid) as Viewport;
                    // A viewport is refused if either it or its sheet is owned by another user; a
                    // pinned one is refused unless the payload asked to unpin.
                    if (vp is null) status = "missing";
                    else if (Owned(doc, vp.Id) || Owned(doc, vp.SheetId)) status = "owned";
                    else if (vp.Pinned && !unpin) status = "pinned";
                    else if (apply)
                    {
                        using var sub = new SubTransaction(doc);
                        sub.Start();
                        try
                        {
                            // The pin is lifted only for the move and restored afterwards, so a
                            // pinned viewport ends up pinned at its new place.
                            bool pinned = vp.Pinned;
                            if (pinned) vp.Pinned = false;
                            // The delta has Z = 0, so only the position on the sheet changes.
                            vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(dxMm / MmPerFoot, dyMm / MmPerFoot, 0));
                            if (pinned) vp.Pinned = true;
                            sub.Commit();
                            status = "moved";
                            moved++;
                        }
                        catch (Exception ex)
                        {
                            // Rolling back the subtransaction also undoes a pin change already
                            // made for this viewport, while earlier moves stay.
                            sub.RollBack();
                            status = "failed";
                            msg = ex.Message;
                        }
                    }
                    rows.Add("{\"uniqueId\":" + Json.Str(uid) + ",\"status\":" + Json.Str(status)
                             + ",\"message\":" + Json.Str(msg) + "}");
                }
                // An exception that escapes the per-row handling skips this commit. The
                // transaction is then disposed uncommitted, and the caller gets only a Fail result
                // with no rows, as it does when Revit rolls the commit back.
                if (tx is not null && tx.Commit() != TransactionStatus.Committed)
                    return Fail("viewportAlign", "failed", "Revit değişikliği geri aldı. / Revit rolled the change back.");
            }
            finally { tx?.Dispose(); }
        }
        catch (Exception ex) { return Fail("viewportAlign", "failed", ex.Message); }
        // "moved" counts only viewports actually moved; it is always 0 in preview mode.
        return "{\"type\":\"viewportAlign\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
            + ",\"document\":" + Json.Str(doc.Title)
            + ",\"moved\":" + moved.ToString(CultureInfo.InvariantCulture)
            + ",\"rows\":[" + string.Join(",", rows) + "]}";
    }

    /// <summary>
    /// Same rule as in the view-range code: non-workshared documents have no owner, and a failed
    /// lookup counts as not owned.
    /// </summary>
    private static bool Owned(Document doc, ElementId id)
    {
        if (!doc.IsWorkshared)
            return false;
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Uses the invariant culture so JSON numbers always use a dot; the default gives two decimals.
    /// </summary>
    private static string N(double v, string fmt = "F2") =>
        v.ToString(fmt, CultureInfo.InvariantCulture);

    private static string Fail(string type, string reason, string message) =>
        "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
        + ",\"message\":" + Json.Str(message) + "}";

    /// <summary>Uyarıları sessizce siler; hatalar olduğu gibi kalır.</summary>
    private sealed class QuietWarnings : IFailuresPreprocessor
    {
        /// <summary>
        /// Only warnings are deleted; errors stay for Revit's normal failure handling, and Continue
        /// lets that handling go on.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var msg in accessor.GetFailureMessages())
                if (msg.GetSeverity() == FailureSeverity.Warning)
                    accessor.DeleteWarning(msg);
            return FailureProcessingResult.Continue;
        }
    }
}
