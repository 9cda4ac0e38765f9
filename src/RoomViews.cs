using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

// Oda iç görünüşleri: her oda için planına bir görünüş işareti koyar ve dört iç görünüşünü
// açar. Önce tarama (Scan), sonra önizleme ya da uygulama (Run). The names it answers go
// straight into a room-sheet R line, which places them on the room's sheet.
internal static class RoomViews
{
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>Yerleşik odalar (planı var mı), görünüş türleri ve mevcut görünüş adları.</summary>
    public static string Scan(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("roomViewsScan", "noDocument", NoModel);
        }

        try
        {
            var planByLevel = RoomSheet.PlansByLevel(doc);
            var placed = new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));
            var sb = new StringBuilder("{\"type\":\"roomViewsScan\",\"ok\":true,\"document\":")
                .Append(Json.Str(doc.Title)).Append(",\"rooms\":[");
            // The same rooms as the room sheet lists: placed and enclosed.
            sb.Append(string.Join(",", new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(r => r.Location is not null && r.Area > 0)
                .Select(r => "{\"uid\":" + Json.Str(r.UniqueId)
                    + ",\"number\":" + Json.Str(Safe(() => r.Number))
                    + ",\"name\":" + Json.Str(Safe(() => r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()))
                    + ",\"level\":" + Json.Str(Safe(() => r.Level?.Name))
                    + ",\"plan\":" + (planByLevel.ContainsKey(r.LevelId) ? "true" : "false") + "}")));
            sb.Append("],\"viewTypes\":[");
            sb.Append(string.Join(",", ElevationTypes(doc)
                .Select(t => "{\"uid\":" + Json.Str(t.UniqueId) + ",\"name\":" + Json.Str(t.Name) + "}")));
            // Every view name counts as taken in Run, so the page can flag a name before it asks.
            sb.Append("],\"views\":[");
            sb.Append(string.Join(",", new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => "{\"name\":" + Json.Str(v.Name) + ",\"onSheet\":" + (placed.Contains(v.Id) ? "true" : "false") + "}")));
            return sb.Append("]}").ToString();
        }
        catch (Exception ex)
        {
            return Fail("roomViewsScan", "failed", ex.Message);
        }
    }

    /// <summary>payload satır formatı:
    /// "M\tapply|preview" · "T\t<elevationTypeUid>" · "O\t<ölçek>" · "R\troomUid\ta|b|c|d".
    /// The four names follow the marker's indexes; a blank one keeps Revit's own name.</summary>
    public static string Run(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("roomViews", "noDocument", NoModel);
        }

        var apply = false;
        var typeId = "";
        var scale = 50;
        var rows = new List<Row>();
        // Lines with fewer than two columns and unknown tags are ignored; a later M, T or O wins.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var cols = line.TrimEnd('\r').Split('\t');
            if (cols.Length < 2) continue;
            switch (cols[0])
            {
                case "M":
                    apply = cols[1].Trim() == "apply";
                    break;
                case "T":
                    typeId = cols[1].Trim();
                    break;
                case "O":
                    // Only a whole scale of 1 or more is taken; anything else keeps the default.
                    if (int.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) && s > 0)
                    {
                        scale = s;
                    }
                    break;
                case "R":
                    // Missing names are blank; names past the fourth have no index to go to.
                    var names = (cols.Length >= 3 ? cols[2] : "").Split('|').Select(x => x.Trim()).ToList();
                    while (names.Count < 4) names.Add("");
                    rows.Add(new Row { Room = cols[1].Trim(), Names = names.Take(4).ToList() });
                    break;
            }
        }

        if (rows.Count == 0)
        {
            return Fail("roomViews", "failed", "Satır yok. / No rows.");
        }
        if (doc.GetElement(typeId) is not ViewFamilyType { ViewFamily: ViewFamily.Elevation } type)
        {
            return Fail("roomViews", "noType", "Görünüş türü bulunamadı. / The elevation view type was not found.");
        }

        var done = 0;
        try
        {
            var planByLevel = RoomSheet.PlansByLevel(doc);
            // Names are matched ignoring case, as room-sheet looks them up, and every name a row
            // takes is reserved so that no later row can ask for it again.
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);

            Transaction? tx = null;
            if (apply)
            {
                tx = new Transaction(doc, "LanmeTo: oda iç görünüşleri");
                tx.Start();
            }
            try
            {
                foreach (var row in rows)
                {
                    var room = doc.GetElement(row.Room) as Room;
                    var lp = room?.Location as LocationPoint;
                    var given = row.Names.Where(n => n.Length > 0).ToList();
                    // Checks run in order; the first that fails sets the status.
                    if (room is null || lp is null) row.Status = "notFound";
                    else if (!planByLevel.ContainsKey(room.LevelId)) row.Status = "noPlan";
                    else if (given.Any(n => !NamingUtils.IsValidName(n))) row.Status = "invalid";
                    else if (given.Any(taken.Contains) || given.Distinct(StringComparer.OrdinalIgnoreCase).Count() < given.Count)
                        row.Status = "taken";
                    if (row.Status != "ready") continue;
                    foreach (var n in given) taken.Add(n);
                    row.Views = row.Names.ToList();

                    // Preview stops here and leaves the model alone.
                    if (!apply) continue;
                    // One sub-transaction per room, so a failing room leaves the others standing.
                    using var sub = new SubTransaction(doc);
                    sub.Start();
                    try
                    {
                        // The marker stands at the middle of the room's box, or at the room's own
                        // point when that middle falls outside the room (an L-shaped room).
                        var point = lp!.Point;
                        var bb = room!.get_BoundingBox(null);
                        if (bb is not null)
                        {
                            var mid = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, point.Z);
                            if (room.IsPointInRoom(mid + XYZ.BasisZ)) point = mid;
                        }
                        var marker = ElevationMarker.CreateElevationMarker(doc, type.Id, point, scale);
                        var plan = planByLevel[room.LevelId];
                        for (var i = 0; i < 4; i++)
                        {
                            var view = marker.CreateElevation(doc, plan.Id, i);
                            if (row.Names[i].Length > 0) view.Name = row.Names[i];
                            row.Views[i] = view.Name;
                            taken.Add(view.Name);
                        }
                        sub.Commit();
                        row.Status = "done";
                        done++;
                    }
                    catch (Exception ex)
                    {
                        sub.RollBack();
                        row.Status = "failed";
                        row.Message = ex.Message;
                        row.Views = new List<string>();
                    }
                }
                // Nothing is kept unless at least one room got its elevations.
                if (tx is not null)
                {
                    if (done > 0) tx.Commit();
                    else tx.RollBack();
                }
            }
            finally
            {
                tx?.Dispose();
            }
        }
        catch (Exception ex)
        {
            return Fail("roomViews", "failed", ex.Message);
        }

        var sb = new StringBuilder("{\"type\":\"roomViews\",\"ok\":true,\"mode\":")
            .Append(Json.Str(apply ? "apply" : "preview"))
            .Append(",\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"done\":").Append(done.ToString(CultureInfo.InvariantCulture))
            .Append(",\"rows\":[");
        sb.Append(string.Join(",", rows.Select(r =>
            "{\"room\":" + Json.Str(r.Room)
            + ",\"status\":" + Json.Str(r.Status)
            + ",\"views\":" + Json.Arr(r.Views)
            + ",\"message\":" + Json.Str(r.Message) + "}")));
        return sb.Append("]}").ToString();
    }

    /// <summary>Görünüş (elevation) aile türleri, ada göre.</summary>
    private static IEnumerable<ViewFamilyType> ElevationTypes(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == ViewFamily.Elevation)
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase);

    private static string Safe(Func<string?> f)
    {
        try { return f() ?? ""; } catch (Exception) { return ""; }
    }

    private static string Fail(string type, string reason, string message)
    {
        return "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
            + ",\"message\":" + Json.Str(message) + "}";
    }

    private sealed class Row
    {
        public string Room = "", Status = "ready", Message = "";
        /// <summary>The four names asked for, in marker-index order ("" keeps Revit's name).</summary>
        public List<string> Names = new();
        /// <summary>The names the views carry: asked for in preview, actual after apply.</summary>
        public List<string> Views = new();
    }
}
