/*
 * Supports renumbering rooms and marking elements for a caller that sends tab-separated line
 * payloads and reads JSON back. Scan and MarkScan report rooms, doors and Mark-bearing elements of
 * chosen categories with their level, plan position in millimetres, related room and whether
 * another user owns them. PickOrder records the order in which the user clicks elements. Run then
 * takes uid and value pairs and writes each value into the room number or the Mark parameter
 * inside one transaction. Categories parses the category lines shared by MarkScan and PickOrder,
 * and the private helpers keep reads and ownership checks from throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace LanmeTo.Revit;

/// <summary>
/// Seçilenleri kurala göre yeniden numaralama: bulma ve Mark (Oda Numarası) yazma.
/// </summary>
internal static class Renumber
{
    /// <summary>
    /// Internal lengths are in feet, and this factor converts them to millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Upper bound on the items MarkScan writes before it stops and flags the result as truncated.
    /// </summary>
    private const int MarkCap = 20000;

    /// <summary>
    /// Odaların numara, ad, seviye, faz ve konum (mm) bilgisi; kapıların işareti,
    /// seviyesi, konumu ve iki yanındaki odalar.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("numberScan", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var sb = new System.Text.StringBuilder();
        sb.Append("{\"type\":\"numberScan\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title));
        sb.Append(",\"phases\":[");
        var first = true;
        // Phase names are listed in the document's own phase order.
        foreach (Phase p in doc.Phases)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Json.Str(p.Name));
        }
        sb.Append("],\"rooms\":[");
        var firstRoom = true;
        foreach (Element e in new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
        {
            if (e is not Room r) continue;
            // Only rooms with a point location are reported. An unplaced room has no LocationPoint
            // and is skipped.
            if (e.Location is not LocationPoint lp) continue;
            if (!firstRoom) sb.Append(',');
            firstRoom = false;
            string phase = "";
            // The phase is read as the parameter's display string. If that read throws, the room
            // is still listed with an empty phase.
            try { phase = r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsValueString() ?? ""; }
            catch (Exception) { }
            sb.Append("{\"uid\":").Append(Json.Str(r.UniqueId))
              .Append(",\"id\":").Append(IdValue(r.Id).ToString(CultureInfo.InvariantCulture))
              .Append(",\"number\":").Append(Json.Str(Safe(() => r.Number)))
              .Append(",\"name\":").Append(Json.Str(Safe(() => r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString())))
              .Append(",\"level\":").Append(Json.Str(Safe(() => r.Level?.Name)))
              .Append(",\"phase\":").Append(Json.Str(phase))
              .Append(",\"x\":").Append(Mm(lp.Point.X))
              .Append(",\"y\":").Append(Mm(lp.Point.Y))
              .Append(",\"owned\":").Append(OwnedByOther(doc, r.Id) ? "true" : "false")
              .Append('}');
        }
        sb.Append("],\"doors\":[");
        var firstDoor = true;
        foreach (Element e in new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType())
        {
            if (e is not FamilyInstance d) continue;
            if (e.Location is not LocationPoint lp) continue;
            // Door sides are taken in the door's creation phase when that phase resolves;
            // otherwise the phase-less ToRoom and FromRoom properties are used. Any exception
            // leaves both sides empty.
            Room? toR = null, fromR = null;
            try
            {
                var ph = doc.GetElement(e.CreatedPhaseId) as Phase;
                if (ph != null) { toR = d.get_ToRoom(ph); fromR = d.get_FromRoom(ph); }
                else { toR = d.ToRoom; fromR = d.FromRoom; }
            }
            catch (Exception) { }
            if (!firstDoor) sb.Append(',');
            firstDoor = false;
            sb.Append("{\"uid\":").Append(Json.Str(e.UniqueId))
              .Append(",\"id\":").Append(IdValue(e.Id).ToString(CultureInfo.InvariantCulture))
              .Append(",\"mark\":").Append(Json.Str(Safe(() => d.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString())))
              .Append(",\"level\":").Append(Json.Str(Safe(() => doc.GetElement(d.LevelId)?.Name)))
              .Append(",\"x\":").Append(Mm(lp.Point.X))
              .Append(",\"y\":").Append(Mm(lp.Point.Y))
              .Append(",\"toRoom\":").Append(Json.Str(toR?.UniqueId ?? ""))
              .Append(",\"fromRoom\":").Append(Json.Str(fromR?.UniqueId ?? ""))
              .Append(",\"owned\":").Append(OwnedByOther(doc, e.Id) ? "true" : "false")
              .Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Satırlar: <c>N\tuid\tmark</c> — oda <c>Number</c>'ına, eşyaya <c>Mark</c>'a yazılır.
    /// Her satırın sonucu ayrı döner.
    /// </summary>
    public static string Run(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("number", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var want = new List<(string Uid, string Mark)>();
        // Each line is N, a uid and a value separated by tabs, e.g. "N\t<uid>\t101". A CR from
        // CRLF endings is stripped and extra columns are ignored. Lines with another tag or fewer
        // than three columns are dropped. Both uid and value are trimmed, so a value cannot keep
        // leading or trailing spaces.
        foreach (var raw in (payload ?? "").Split('\n'))
        {
            var cols = raw.TrimEnd('\r').Split('\t');
            if (cols.Length < 3 || cols[0] != "N") continue;
            want.Add((cols[1].Trim(), cols[2].Trim()));
        }
        if (want.Count == 0)
            return Fail("number", "failed", "Yazılacak numara yok. / Nothing to number.");

        var rows = new List<(string Uid, string Status, string Message)>();
        var written = 0;

        using (var t = new Transaction(doc, "LanmeTo: kurala göre numaralama"))
        {
            t.Start();
            // Lines are processed in payload order with no de-duplication. A uid listed twice with
            // the same value is written once and then reported same, because the second comparison
            // reads the value already set in this transaction.
            foreach (var (uid, mark) in want)
            {
                Element? e = doc.GetElement(uid);
                // Rooms take the value in their room number and every other element takes it in
                // Mark. An element lacking the chosen parameter counts as notFound.
                Parameter? p = e is Room ? e.get_Parameter(BuiltInParameter.ROOM_NUMBER)
                                        : e?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (e == null || p == null) { rows.Add((uid, "notFound", "")); continue; }

                // The unchanged check comes before the read-only and ownership checks. An
                // identical value is therefore reported same even on a read-only or owned element,
                // and it does not count as written.
                if ((p.AsString() ?? "") == mark) { rows.Add((uid, "same", "")); continue; }

                if (p.IsReadOnly) { rows.Add((uid, "failed", "Salt okunur. / Read-only.")); continue; }
                // In a workshared model, elements checked out by another user get status owned and
                // no write is attempted.
                if (OwnedByOther(doc, e.Id)) { rows.Add((uid, "owned", "")); continue; }

                // Her satır kendi alt işleminde: biri düşerse diğerleri kalır.
                using (var sub = new SubTransaction(doc))
                {
                    try
                    {
                        sub.Start();
                        p.Set(mark);
                        sub.Commit();
                        written++;
                        rows.Add((uid, "done", ""));
                    }
                    catch (Exception ex)
                    {
                        // Only a sub-transaction that is still open is rolled back. A failure
                        // inside Set undoes just this row, and the outer transaction carries on
                        // with the next one.
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        rows.Add((uid, "failed", ex.Message));
                    }
                }
            }
            // The outer transaction is committed only when at least one row was written. A batch
            // made only of same, owned, notFound or failed rows leaves the document untouched.
            if (written > 0) t.Commit(); else t.RollBack();
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("{\"type\":\"number\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"written\":").Append(written.ToString(CultureInfo.InvariantCulture))
          .Append(",\"rows\":[");
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // The status is appended raw because it is always one of the fixed codes set above:
            // done, same, owned, notFound or failed. The message goes through Json.Str.
            sb.Append("{\"uid\":").Append(Json.Str(rows[i].Uid))
              .Append(",\"status\":\"").Append(rows[i].Status).Append('"')
              .Append(",\"message\":").Append(Json.Str(rows[i].Message))
              .Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Payload: <c>C\tCategoryName</c> satırları; <c>BuiltInCategory</c> adı olarak okunur, tekrarlar atlanır.
    /// </summary>
    private static List<BuiltInCategory> Categories(string? payload)
    {
        var list = new List<BuiltInCategory>();
        foreach (var raw in (payload ?? "").Split('\n'))
        {
            var cols = raw.TrimEnd('\r').Split('\t');
            // Each line is C and a BuiltInCategory enum name, e.g. "C\tOST_Doors". Names that do
            // not parse are ignored and a repeated category is kept once. An empty or unmatched
            // payload yields an empty list.
            if (cols.Length < 2 || cols[0] != "C") continue;
            if (Enum.TryParse(cols[1].Trim(), out BuiltInCategory bic) && !list.Contains(bic))
                list.Add(bic);
        }
        return list;
    }

    /// <summary>
    /// Seçilen kategorilerdeki Mark taşıyan öğeler: konum, seviye, içinde bulunduğu oda,
    /// salt okunurluk ve başkasına ait olma durumu. En çok <see cref="MarkCap"/> öğe.
    /// </summary>
    public static string MarkScan(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("markScan", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        // With an empty category list the scan reports no items and truncated false.
        var cats = Categories(payload);

        var sb = new System.Text.StringBuilder("{\"type\":\"markScan\",\"ok\":true,\"document\":")
            .Append(Json.Str(doc.Title)).Append(",\"items\":[");
        var first = true;
        var n = 0;
        var capped = false;
        foreach (var cat in cats)
        {
            foreach (var e in new FilteredElementCollector(doc).OfCategory(cat)
                .WhereElementIsNotElementType())
            {
                Parameter? p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (p == null) continue;
                // The cap is tested before the point lookup. Truncated therefore becomes true at
                // the first Mark-bearing element met after MarkCap items, even one that would have
                // been skipped for having no point. Elements skipped for having no point are not
                // counted in n.
                if (n >= MarkCap) { capped = true; break; }
                XYZ? pt = Point(e);
                if (pt == null) continue;
                Room? r = null;
                try
                {
                    // A family instance uses its own room in its creation phase. Other elements
                    // look up the room at their computed point in their creation phase, and get
                    // none when that phase does not resolve. Errors leave the room empty.
                    if (e is FamilyInstance fi)
                    {
                        var ph = doc.GetElement(fi.CreatedPhaseId) as Phase;
                        r = ph != null ? fi.get_Room(ph) : fi.Room;
                    }
                    else if (doc.GetElement(e.CreatedPhaseId) is Phase ph)
                        r = doc.GetRoomAtPoint(pt, ph);
                }
                catch (Exception) { }

                if (!first) sb.Append(',');
                first = false;
                n++;
                sb.Append("{\"uid\":").Append(Json.Str(e.UniqueId))
                    .Append(",\"id\":").Append(IdValue(e.Id).ToString(CultureInfo.InvariantCulture))
                    .Append(",\"bic\":").Append(Json.Str(cat.ToString()))
                    .Append(",\"category\":").Append(Json.Str(Safe(() => e.Category?.Name)))
                    .Append(",\"type\":").Append(Json.Str(Safe(() => doc.GetElement(e.GetTypeId())?.Name)))
                    .Append(",\"mark\":").Append(Json.Str(Safe(() => p.AsString())))
                    .Append(",\"level\":").Append(Json.Str(Safe(() => doc.GetElement(e.LevelId)?.Name)))
                    .Append(",\"x\":").Append(Mm(pt.X))
                    .Append(",\"y\":").Append(Mm(pt.Y))
                    .Append(",\"room\":").Append(Json.Str(r?.UniqueId ?? ""))
                    .Append(",\"roomNumber\":").Append(Json.Str(Safe(() => r?.Number)))
                    .Append(",\"roomName\":").Append(Json.Str(Safe(() => r?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString())))
                    .Append(",\"readOnly\":").Append(p.IsReadOnly ? "true" : "false")
                    .Append(",\"owned\":").Append(OwnedByOther(doc, e.Id) ? "true" : "false")
                    .Append('}');
            }
            // The inner break only leaves the current category, so this check also stops the
            // remaining categories.
            if (capped) break;
        }
        return sb.Append("],\"truncated\":").Append(capped ? "true" : "false").Append('}').ToString();
    }

    /// <summary>Öğenin noktası — `LocationPoint` yoksa `LocationCurve` orta, o da yoksa kutu.</summary>
    private static XYZ? Point(Element e)
    {
        // Point elements use their point and curve elements the point halfway along the curve by
        // normalized parameter. Others use the centre of their model bounding box, e.g. Min
        // (0,0,0) and Max (10,4,2) give (5,2,1). An element with no box has no point.
        if (e.Location is LocationPoint lp) return lp.Point;
        if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
        var bb = e.get_BoundingBox(null);
        return bb == null ? null : (bb.Min + bb.Max) / 2.0;
    }

    /// <summary>
    /// Kullanıcı öğelere sırayla tıklar; Esc ile biter. Tıklama sırası, her öğe bir kez.
    /// </summary>
    public static string PickOrder(UIApplication ui, string? payload)
    {
        var uidoc = ui.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (uidoc == null || doc == null || doc.IsFamilyDocument)
            return Fail("pickOrder", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var cats = Categories(payload);
        // The filter compares each element's category id value with the numeric values of the
        // parsed BuiltInCategory entries. An empty list lets any element that has a category be
        // picked.
        var filter = new CategoryFilter(new HashSet<long>(cats.Select(b => Convert.ToInt64(b, CultureInfo.InvariantCulture))));
        var uids = new List<string>();
        var seen = new HashSet<string>();
        try
        {
            // Picking repeats until the user cancels, and the cancel exception is the normal exit.
            // Any other exception abandons all picks and returns failed.
            while (true)
            {
                Reference r;
                try
                {
                    // The prompt shows how many distinct elements have been recorded so far.
                    r = uidoc.Selection.PickObject(ObjectType.Element, filter,
                        "LanmeTo: sırayla tıklayın (" + uids.Count.ToString(CultureInfo.InvariantCulture)
                        + "); bitirince Esc. / Click in order; Esc to finish.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }  // Kullanıcı Esc
                var e = doc.GetElement(r);
                // Clicking an already recorded element again is ignored, so the list keeps
                // first-click order with each element once.
                if (e != null && seen.Add(e.UniqueId)) uids.Add(e.UniqueId);
            }
        }
        catch (Exception ex)
        {
            return Fail("pickOrder", "failed", ex.Message);
        }

        return "{\"type\":\"pickOrder\",\"ok\":true,\"document\":" + Json.Str(doc.Title)
            + ",\"uids\":[" + string.Join(",", uids.Select(Json.Str)) + "]}";
    }

    /// <summary>
    /// Turns both a null result and any exception into an empty string, so one unreadable property
    /// never aborts a whole scan.
    /// </summary>
    private static string Safe(Func<string?> f)
    {
        try { return f() ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Rounds to whole millimetres using Math.Round's default to-even midpoint rule, e.g. 10 ft
    /// gives 3048, and a product landing exactly on 2.5 gives 2. Invariant culture keeps locale
    /// separators out of the JSON numbers.
    /// </summary>
    private static string Mm(double feet) => Math.Round(feet * MmPerFoot, 0).ToString("0", CultureInfo.InvariantCulture);

    private static bool OwnedByOther(Document doc, ElementId id)
    {
        // A model that is not workshared has no other owners, and a status query that throws is
        // also treated as not owned.
        if (!doc.IsWorkshared) return false;
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    private static long IdValue(ElementId id) => id.Value;

    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    /// <summary>
    /// Restricts PickObject to elements whose category is in the given set of id values.
    /// AllowReference refuses every reference.
    /// </summary>
    private sealed class CategoryFilter : ISelectionFilter
    {
        private readonly HashSet<long> _ids;
        public CategoryFilter(HashSet<long> ids) { _ids = ids; }
        public bool AllowElement(Element? elem) => elem?.Category != null && (_ids.Count == 0 || _ids.Contains(IdValue(elem.Category.Id)));
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
