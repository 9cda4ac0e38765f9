/*
 * Builds Revit sheets for rooms in two steps driven by a caller: Scan reports placed rooms with
 * area, title block types, existing sheet numbers and candidate views as JSON, and Run parses a
 * tab-separated payload, checks each room row against the model, and either only reports statuses
 * (preview) or creates a sheet per ready row (apply). Both rely on PlansByLevel to pick one floor
 * plan per level. In Run, the sheet-number set, the view-name lookup and the set of placed views
 * are read once before the loop and updated as rows are handled, so later rows see numbers and
 * placements claimed by earlier ones. Results and errors come back as hand-built JSON strings,
 * with values passed through Json.Str.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

// Seçilen odalar için sheet üretir: önce tarama (Scan), sonra önizleme ya da
// uygulama (Run). Sonuçlar JSON olarak döner.
internal static class RoomSheet
{
    /// <summary>
    /// Revit lengths are in feet, so millimetre values are divided by this; for example, a 500 mm
    /// callout padding becomes about 1.64 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>Aktif projedeki yerleşik ve alanlı odaları, başlık bloğu
    /// tiplerini, mevcut sheet numaralarını ve görünümleri JSON olarak
    /// döndürür. Planı olmayan odalar da döner ("plan": false).</summary>
    public static string Scan(UIApplication ui)
    {
        // A missing active document and a family document are both rejected, because rooms and
        // sheets are looked up in a project.
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("roomSheetScan", "noDocument", NoModel);
        }

        try
        {
            var planByLevel = PlansByLevel(doc);
            // Ids of every view that already has a viewport on some sheet; this drives the
            // "onSheet" flag below.
            var placed = new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));
            var sb = new StringBuilder("{\"type\":\"roomSheetScan\",\"ok\":true,\"document\":")
                .Append(Json.Str(doc.Title)).Append(",\"rooms\":[");
            var first = true;
            // Rooms without a location are not placed, and rooms with zero area are skipped too.
            foreach (var r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(r => r.Location is not null && r.Area > 0))
            {
                // A comma goes before each room except the first, so the array stays valid JSON.
                if (!first) sb.Append(',');
                first = false;
                // Each read goes through Safe, so a throwing or null property becomes an empty
                // string instead of aborting the whole scan.
                sb.Append("{\"uid\":").Append(Json.Str(r.UniqueId))
                  .Append(",\"number\":").Append(Json.Str(Safe(() => r.Number)))
                  .Append(",\"name\":").Append(Json.Str(Safe(() => r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString())))
                  .Append(",\"level\":").Append(Json.Str(Safe(() => r.Level?.Name)))
                  .Append(",\"plan\":").Append(planByLevel.ContainsKey(r.LevelId) ? "true" : "false").Append('}');
            }
            sb.Append("],\"titleBlocks\":[");
            // Title block types are sorted by family name and then type name, and labelled "Family
            // : Type".
            sb.Append(string.Join(",", new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderBy(t => t.FamilyName).ThenBy(t => t.Name)
                .Select(t => "{\"uid\":" + Json.Str(t.UniqueId) + ",\"name\":" + Json.Str(t.FamilyName + " : " + t.Name) + "}")));
            sb.Append("],\"sheetNumbers\":[");
            sb.Append(string.Join(",", new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => Json.Str(s.SheetNumber))));
            sb.Append("],\"views\":[");
            // Only non-template elevation, section, floor plan and detail views are listed.
            sb.Append(string.Join(",", new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && (v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section
                    || v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.Detail))
                .Select(v => "{\"name\":" + Json.Str(v.Name) + ",\"onSheet\":" + (placed.Contains(v.Id) ? "true" : "false") + "}")));
            return sb.Append("]}").ToString();
        }
        catch (Exception ex)
        {
            // Any exception during the scan is reported as a failure object carrying its message.
            return Fail("roomSheetScan", "failed", ex.Message);
        }
    }

    /// <summary>payload satır formatı:
    /// "M\tapply|preview" · "T\t<titleBlockUid>" · "O\t<ölçek>\t<callout-mm>"
    /// · "R\troomUid\tSheetNo\tName\tCallout\te1|e2…". Apply modunda hazır
    /// satırlar için sheet üretir, preview'da yalnız durumları döndürür.</summary>
    public static string Run(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("roomSheet", "noDocument", NoModel);
        }

        // Defaults that hold unless the payload overrides them: preview mode, no title block,
        // scale 50 and 500 mm callout padding.
        var apply = false;
        var titleBlockId = "";
        var scale = 50;
        var calloutMm = 500.0;
        var rows = new List<Row>();
        // Lines with fewer than two tab-separated columns and unknown tags are ignored, and a
        // later M, T or O line overrides an earlier one.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var cols = line.TrimEnd('\r').Split('\t');
            if (cols.Length < 2) continue;
            switch (cols[0])
            {
                case "M":
                    // Any value other than exactly "apply" leaves the run in preview mode.
                    apply = cols[1].Trim() == "apply";
                    break;
                case "T":
                    titleBlockId = cols[1].Trim();
                    break;
                case "O":
                    // Scale: yalnız TAMSAYI ve ≥1. Eksik/bozuk alan → varsayılan kalır.
                    if (int.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var scaleParsed)
                        && scaleParsed > 0)
                    {
                        scale = scaleParsed;
                    }
                    // Callout: mm (0 geçerli). Eksik kolon → varsayılan.
                    if (cols.Length >= 3
                        && double.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                        && parsed >= 0)
                    {
                        calloutMm = parsed;
                    }
                    break;
                // R lines with fewer than five columns match no case and are dropped. In the
                // optional sixth column, "a| |b" yields the names a and b.
                case "R" when cols.Length >= 5:
                    rows.Add(new Row
                    {
                        Room = cols[1].Trim(),
                        Number = cols[2].Trim(),
                        Name = cols[3].Trim(),
                        Callout = cols[4].Trim(),
                        Elevations = cols.Length >= 6
                            ? cols[5].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
                            : new List<string>(),
                    });
                    break;
            }
        }

        // The id is treated as a UniqueId, and an unknown id or a non-FamilySymbol gives null,
        // which means sheets are created without a title block.
        var titleType = titleBlockId.Length > 0 ? doc.GetElement(titleBlockId) as FamilySymbol : null;
        var planByLevel = PlansByLevel(doc);

        // Case-insensitive, so "a101" counts as taken when "A101" already exists.
        var existing = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        // For view names that differ only in case, the first view in collector order wins. This
        // lookup serves both the elevation names and the callout-name clash check.
        var byName = new Dictionary<string, View>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View))
            .Cast<View>().Where(v => !v.IsTemplate))
        {
            if (!byName.ContainsKey(v.Name)) byName[v.Name] = v;
        }
        var placed = new HashSet<ElementId>(
            new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));

        // Counts only the rows that reach "done", so it stays 0 in preview mode.
        var done = 0;
        try
        {
            // A transaction is opened only in apply mode, so preview never modifies the model. The
            // title block is activated inside it because activation changes the document.
            Transaction? tx = null;
            if (apply)
            {
                tx = new Transaction(doc, "LanmeTo: oda föyü");
                tx.Start();
                if (titleType is not null && !titleType.IsActive) titleType.Activate();
            }
            try
            {
                foreach (var row in rows)
                {
                    var room = doc.GetElement(row.Room) as Room;
                    // Names that are not found stay in the list as nulls, so they can be counted
                    // as missing.
                    var elevations = row.Elevations.Select(n => byName.TryGetValue(n, out var v) ? v : null).ToList();
                    // Zaten bir sheet'te olan seçili görünümler.
                    var matching = elevations.Where(v => v is not null && placed.Contains(v!.Id)).ToList();
                    row.Missing = elevations.Count(v => v is null);
                    row.Busy = matching.Count;
                    // The first failing check decides the status. For example, a row whose room is
                    // missing and whose number is taken reports notFound. The two callout checks
                    // apply only when a callout name is given.
                    if (room is null) row.Status = "notFound";
                    else if (row.Number.Length == 0) row.Status = "failed";
                    else if (existing.Contains(row.Number)) row.Status = "taken";
                    else if (row.Callout.Length > 0 && !planByLevel.ContainsKey(room.LevelId)) row.Status = "noPlan";
                    else if (row.Callout.Length > 0 && byName.ContainsKey(row.Callout)) row.Status = "calloutTaken";
                    // Reserving the number before the mode check means preview also reports a
                    // duplicate number later in the same payload as taken.
                    if (row.Status != "ready") continue;
                    existing.Add(row.Number); // aynı çalıştırmada aynı numara ikinci kez yok

                    if (!apply) continue;
                    // Each row gets its own subtransaction, so a failing row rolls back only its
                    // own sheet while the outer transaction keeps the others.
                    using var sub = new SubTransaction(doc);
                    sub.Start();
                    try
                    {
                        // Başlık bloğu yoksa InvalidElementId ile oluşturulur.
                        var sheet = ViewSheet.Create(doc, titleType?.Id ?? ElementId.InvalidElementId);
                        sheet.SheetNumber = row.Number;
                        if (row.Name.Length > 0) sheet.Name = row.Name;
                        // Yeni sheet'in geometrisi alan hesabından önce güncellenir.
                        doc.Regenerate();
                        // The callout is centred in the left half of the usable area, at a quarter
                        // of its width. For example, with U from 0 to 2, x is 0.5. Grid uses the
                        // right half.
                        var area = Area(doc, sheet);
                        var x = area.Min.U + (area.Max.U - area.Min.U) * 0.25;
                        var y = (area.Min.V + area.Max.V) / 2;
                        if (row.Callout.Length > 0 && room is not null)
                        {
                            // The status checks guarantee here that the room exists and that its
                            // level has a plan.
                            var planView = planByLevel[room.LevelId];
                            // Padding widens the box only in X and Y, and the Z range stays as the
                            // room's.
                            var bb = room.get_BoundingBox(null); // oda çevresi, mm payı
                            var pad = calloutMm / MmPerFoot;
                            var callout = ViewSection.CreateCallout(
                                doc, planView.Id, planView.GetTypeId(),
                                new XYZ(bb.Min.X - pad, bb.Min.Y - pad, bb.Min.Z),
                                new XYZ(bb.Max.X + pad, bb.Max.Y + pad, bb.Max.Z));
                            try { callout.Name = row.Callout; } catch (Exception) { } // olmazsa varsayılan ad kalır
                            // A rejected scale is ignored. Only the callout receives the scale,
                            // not the placed elevations.
                            try { callout.Scale = scale; } catch (Exception) { }
                            // If the callout cannot be placed, the sheet is still created without
                            // it.
                            if (Viewport.CanAddViewToSheet(doc, sheet.Id, callout.Id))
                            {
                                Viewport.Create(doc, sheet.Id, callout.Id, new XYZ(x, y, 0));
                                row.Placed++;
                            }
                        }
                        // Four slots means at most four elevations per sheet, and any further ones
                        // are skipped without being counted.
                        var grid = Grid(area);
                        var gi = 0;
                        foreach (var view in elevations)
                        {
                            if (view is null || placed.Contains(view.Id)) continue; // zaten yerleşik olan atlanır
                            if (gi >= grid.Count) break;
                            // A refused view counts as busy and does not use up a grid slot.
                            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) { row.Busy++; continue; }
                            Viewport.Create(doc, sheet.Id, view.Id, grid[gi++]);
                            placed.Add(view.Id);
                            row.Placed++;
                        }
                        sub.Commit();
                        // Marked done only after the subtransaction commits.
                        row.Status = "done";
                        done++;
                    }
                    catch (Exception ex)
                    {
                        // The row's sheet is undone, but its number stays reserved, so a later row
                        // with the same number still reports taken.
                        sub.RollBack();
                        row.Status = "failed";
                        row.Message = ex.Message;
                    }
                }
                // The outer commit happens once after all rows. If an exception escapes first,
                // finally only disposes the transaction.
                tx?.Commit();
            }
            finally
            {
                tx?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // A failure outside the per-row handling discards all row statuses and returns a
            // single failure object.
            return Fail("roomSheet", "failed", ex.Message);
        }

        var sb = new StringBuilder("{\"type\":\"roomSheet\",\"ok\":true,\"mode\":")
            .Append(Json.Str(apply ? "apply" : "preview"))
            .Append(",\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"done\":").Append(done.ToString(CultureInfo.InvariantCulture))
            .Append(",\"rows\":[");
        // There is one entry per parsed R line, in payload order, including rows that were
        // skipped.
        sb.Append(string.Join(",", rows.Select(r =>
            "{\"room\":" + Json.Str(r.Room)
            + ",\"status\":" + Json.Str(r.Status)
            + ",\"placed\":" + r.Placed.ToString(CultureInfo.InvariantCulture)
            + ",\"missing\":" + r.Missing.ToString(CultureInfo.InvariantCulture)
            + ",\"busy\":" + r.Busy.ToString(CultureInfo.InvariantCulture)
            + ",\"message\":" + Json.Str(r.Message) + "}")));
        return sb.Append("]}").ToString();
    }

    // --- Yardımcılar -------------------------------------------------------

    /// <summary>TitleBlock bounding box'ı (sheet koordinatları); yoksa sheet
    /// Outline'ı. Çok küçükse A1 (841×594 mm) varsayılır. Her kenardan %8
    /// içeri çekilir.</summary>
    private static BoundingBoxUV Area(Document doc, ViewSheet sheet)
    {
        // The first title block instance owned by the sheet, with its bounding box taken in sheet
        // coordinates.
        var box = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstOrDefault()?.get_BoundingBox(sheet);
        var min = box is not null ? new UV(box.Min.X, box.Min.Y) : sheet.Outline.Min;
        var max = box is not null ? new UV(box.Max.X, box.Max.Y) : sheet.Outline.Max;
        // 0.1 ft is about 30 mm. Below that, A1 (841×594 mm, about 2.76×1.95 ft) is used.
        if (max.U - min.U < 0.1 || max.V - min.V < 0.1) // boş/yetersiz sheet → A1 varsayımı
        {
            min = new UV(0, 0);
            max = new UV(841 / MmPerFoot, 594 / MmPerFoot);
        }
        // An 8% inset on each side: for A1 width, 2.76 ft gives a pad of about 0.22 ft, leaving
        // about 2.32 ft usable.
        var padU = (max.U - min.U) * 0.08;
        var padV = (max.V - min.V) * 0.08;
        return new BoundingBoxUV(min.U + padU, min.V + padV, max.U - padU, max.V - padV);
    }

    /// <summary>Kanvasın sağ yarısında 2x2 ızgara noktaları (üst satır
    /// önce).</summary>
    private static List<XYZ> Grid(BoundingBoxUV area)
    {
        // The right half is split into two columns and the full height into two rows, with points
        // at the cell centres. For example, with U 0..4 and V 0..2, the points are (2.5,1.5),
        // (3.5,1.5), (2.5,0.5) and (3.5,0.5).
        var midU = (area.Min.U + area.Max.U) / 2;
        var halfU = (area.Max.U - midU) / 2;
        var halfV = (area.Max.V - area.Min.V) / 2;
        return new List<XYZ>
        {
            new XYZ(midU + halfU * 0.5, area.Min.V + halfV * 1.5, 0.0),
            new XYZ(midU + halfU * 1.5, area.Min.V + halfV * 1.5, 0.0),
            new XYZ(midU + halfU * 0.5, area.Min.V + halfV * 0.5, 0.0),
            new XYZ(midU + halfU * 1.5, area.Min.V + halfV * 0.5, 0.0),
        };
    }

    /// <summary>Seviye başına bir kat planı: bağımlı olmayan planlar önce,
    /// sonra Id sırası; seviye başına ilk olan kazanır.</summary>
    internal static Dictionary<ElementId, ViewPlan> PlansByLevel(Document doc)
    {
        // Plans with a valid primary view id sort after independent ones, and ties are broken by
        // Id, so the choice per level is stable between calls.
        var map = new Dictionary<ElementId, ViewPlan>();
        foreach (var plan in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel is not null)
            .OrderBy(v => v.GetPrimaryViewId() != ElementId.InvalidElementId ? 1 : 0).ThenBy(v => v.Id.Value))
        {
            if (!map.ContainsKey(plan.GenLevel!.Id)) map[plan.GenLevel.Id] = plan;
        }
        return map;
    }

    /// <summary>
    /// Turns a null or throwing property read into an empty string.
    /// </summary>
    private static string Safe(Func<string?> f)
    {
        try { return f() ?? ""; } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Shared failure shape: type, ok false, a short reason code and a message.
    /// </summary>
    private static string Fail(string type, string reason, string message)
    {
        return "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
            + ",\"message\":" + Json.Str(message) + "}";
    }

    /// <summary>
    /// One R line from the payload plus its outcome. Status starts as "ready" and is overwritten by
    /// the checks or by the apply step.
    /// </summary>
    private sealed class Row
    {
        public string Room = "", Number = "", Name = "", Callout = "";
        public List<string> Elevations = new();
        public string Status = "ready", Message = "";
        public int Placed, Missing, Busy;
    }
}
