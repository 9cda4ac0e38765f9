/*
 * Lists the project's rooms with the finish ceilings, floors and walls found in each, and rebuilds
 * those finishes from a tab-separated payload, replying in both cases with a JSON string. Scan
 * gathers placed rooms, matches ceilings and non-structural floors to rooms by bounding box and
 * point-in-room tests, counts walls marked with the tag, and appends the available host types. Run
 * parses mode, band, slope and row lines, then hands wall mode to RunWalls. For ceilings and
 * floors it checks each row for foreign finishes, existing tagged ones and checkout ownership
 * before building loops from the room boundary. Created elements are recognised on later runs only
 * by the tag at the start of their instance comments. In apply mode all rooms share one
 * transaction with a sub-transaction per room, while preview reports a status per row without
 * changing the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

// Room finishes: ceilings and floors rebuilt from the room boundary, with an
// optional perimeter band ceiling and fascia walls, and finish walls along the
// room boundary.
//   - the slope arrow is Ceiling.Create(doc, loops, type, level,
//     slopeDirection, slopeAngle) with the angle in RADIANS.
// All lengths cross the JS boundary in MILLIMETRES and are converted to feet
// here only. Angles stay radians.
internal static class RoomFinish {
    /// <summary>
    /// Revit lengths are feet, so 600 mm becomes 600 / 304.8 ≈ 1.969 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Per-room tally filled by Existing: totals of ceilings and floors located in the room, how
    /// many of each carry the tag, and the ids of the tagged ones, which Run deletes on replace.
    /// </summary>
    private sealed class Found {
        public int Ceilings;
        public int CeilingsOurs;
        public int Floors;
        public int FloorsOurs;
        public List<ElementId> OursCeiling = new();
        public List<ElementId> OursFloor = new();
    }

    /// <summary>
    /// Prefix written into the instance comments of every ceiling, floor and finish wall created
    /// here, followed by the room number; an ordinal StartsWith on it is how later runs recognise
    /// them.
    /// </summary>
    public const string Tag = "LanmeTo ";
    /// <summary>
    /// Fascia walls get this longer mark; since it also begins with Tag, OurWalls collects these
    /// walls too, but under their own level-and-mark key rather than the room's WallKey.
    /// </summary>
    public const string FasciaTag = "LanmeTo alın ";

    // ── listing ─────────────────────────────────────────────────────────────
    public static string Scan(UIApplication ui) {
        // Both entry points require an active project document; family documents are refused.
        Document doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) {
            return Fail("roomFinishScan", "noDocument",
                "Açık bir proje modeli yok. / No project model is open.");
        }

        // Unplaced and unenclosed rooms are left out.
        List<Room> rooms = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(r => r.Location != null && r.Area > 0)
            .ToList();
        // Both lookups run once over the whole model so each room below is a dictionary hit;
        // ourWalls is keyed by level id and full mark, matched through WallKey.
        Dictionary<ElementId, Found> existing = Existing(doc, rooms);
        Dictionary<string, List<ElementId>> ourWalls = OurWalls(doc);

        // JSON is assembled by hand; every string goes through Json.Str and every number uses the
        // invariant culture so decimal points stay dots whatever the Revit locale.
        var sb = new StringBuilder(
            $"{{\"type\":\"roomFinishScan\",\"ok\":true,\"document\":{Json.Str(doc.Title)},\"rooms\":[");
        bool first = true;
        foreach (Room r in rooms) {
            if (!first) sb.Append(',');
            first = false;
            // Rooms with no matched ceiling or floor have no entry, so f is null and the counts
            // below fall back to 0.
            existing.TryGetValue(r.Id, out Found f);
            // Area is square feet internally; 0.09290304 is square metres per square foot, so
            // 107.64 ft² is written as 10, rounded to at most two decimals.
            sb.Append("{\"uid\":").Append(Json.Str(r.UniqueId))
              .Append(",\"number\":").Append(Json.Str(Safe(() => r.Number)))
              .Append(",\"name\":").Append(Json.Str(Safe(() => r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString())))
              .Append(",\"department\":").Append(Json.Str(Safe(() => r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString())))
              .Append(",\"level\":").Append(Json.Str(Safe(() => r.Level?.Name)))
              .Append(",\"phase\":").Append(Json.Str(Safe(() =>
                  r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsValueString())))
              .Append(",\"areaM2\":").Append((r.Area * 0.09290304).ToString("0.##", CultureInfo.InvariantCulture))
              .Append(",\"ceilings\":").Append((f?.Ceilings ?? 0).ToString(CultureInfo.InvariantCulture))
              .Append(",\"ceilingsOurs\":").Append((f?.CeilingsOurs ?? 0).ToString(CultureInfo.InvariantCulture))
              .Append(",\"floors\":").Append((f?.Floors ?? 0).ToString(CultureInfo.InvariantCulture))
              .Append(",\"floorsOurs\":").Append((f?.FloorsOurs ?? 0).ToString(CultureInfo.InvariantCulture))
              .Append(",\"wallsOurs\":").Append((ourWalls.TryGetValue(WallKey(r), out List<ElementId> fw) ? fw.Count : 0)
                  .ToString(CultureInfo.InvariantCulture))
              .Append('}');
        }
        // Each type list comes pre-joined from Types, so only the surrounding brackets are added
        // here.
        sb.Append("],\"ceilingTypes\":[")
          .Append(Types(doc, BuiltInCategory.OST_Ceilings))
          .Append("],\"floorTypes\":[")
          .Append(Types(doc, BuiltInCategory.OST_Floors))
          .Append("],\"wallTypes\":[")
          .Append(Types(doc, BuiltInCategory.OST_Walls))
          .Append("]}");
        return sb.ToString();
    }

    // Maps every room to the ceilings and non-structural floors that sit inside
    // it, and which of those are ours (marked with the tag in their comments).
    private static Dictionary<ElementId, Found> Existing(Document doc, List<Room> rooms) {
        // Only rooms that matched at least one element get an entry.
        var result = new Dictionary<ElementId, Found>();
        // Rooms grouped by level with their bounding boxes computed once; an element is tested
        // only against rooms on its own level, and rooms without a box drop out of the candidates.
        Dictionary<ElementId, List<(Room r, BoundingBoxXYZ bb)>> byLevel = rooms
            .GroupBy(r => r.LevelId)
            .ToDictionary(g => g.Key, g => g
                .Select(r => (r, bb: r.get_BoundingBox(null)))
                .Where(x => x.bb != null)
                .ToList());

        // Credits element e to the first candidate room that passes all the checks, then stops, so
        // one ceiling or floor is counted in at most one room.
        void Visit(Element e, bool ceiling) {
            if (!byLevel.TryGetValue(e.LevelId, out List<(Room r, BoundingBoxXYZ bb)> candidates)) return;
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null) return;
            // Centre of the element's box, used for both the room-box test and the point-in-room
            // test.
            var mid = (bb.Min + bb.Max) / 2;
            // Must be INSIDE the room and not larger than it: a ceiling drawn as
            // a wing off the side walls also passes a centre-point test.
            double de = bb.Max.X - bb.Min.X, dn = bb.Max.Y - bb.Min.Y;
            // The element may exceed the room box by at most 1.6 ft (about 488 mm) on each axis; a
            // 6 m wide ceiling over a 4 m room is skipped for that room.
            foreach ((Room r, BoundingBoxXYZ rb) in candidates) {
                if (de > (rb.Max.X - rb.Min.X) + 1.6) continue;
                if (dn > (rb.Max.Y - rb.Min.Y) + 1.6) continue;
                if (mid.X < rb.Min.X || mid.X > rb.Max.X || mid.Y < rb.Min.Y || mid.Y > rb.Max.Y) continue;
                // The test point is 1 ft above the room's placement point, or above the box bottom
                // when the location is not a point, so it sits within the room's height.
                double z = (r.Location as LocationPoint)?.Point.Z ?? rb.Min.Z;
                if (!r.IsPointInRoom(new XYZ(mid.X, mid.Y, z + 1.0))) continue;
                if (!result.TryGetValue(r.Id, out Found f)) result[r.Id] = f = new Found();
                // Ownership is decided only by the comment prefix; a missing comment counts as not
                // ours.
                bool ours = (e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                                 ?.AsString() ?? "").StartsWith(Tag, StringComparison.Ordinal);
                if (ceiling) {
                    f.Ceilings++;
                    if (ours) { f.CeilingsOurs++; f.OursCeiling.Add(e.Id); }
                } else {
                    f.Floors++;
                    if (ours) { f.FloorsOurs++; f.OursFloor.Add(e.Id); }
                }
                break;
            }
        }

        // Each element is visited inside its own try, so an exception on one element leaves the
        // others counted.
        foreach (Element e in new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType()) {
            try { Visit(e, ceiling: true); } catch (Exception) { }
        }
        // Floors are collected by class, and those flagged structural are skipped so slabs are not
        // taken for finish floors.
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Floor))) {
            try {
                if (e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1) continue;
                Visit(e, ceiling: false);
            }
            catch (Exception) { }
        }
        return result;
    }

    /// <summary>
    /// Serialises the host types of one category as uid, name, family and compound-structure width
    /// in millimetres.
    /// </summary>
    private static string Types(Document doc, BuiltInCategory bic) {
        var items = new List<string>();
        foreach (HostObjAttributes t in new FilteredElementCollector(doc)
            .OfCategory(bic).WhereElementIsElementType().OfType<HostObjAttributes>()) {
            double mm = 0;
            // Types without a compound structure, or whose query throws, report 0 mm.
            try { mm = t.GetCompoundStructure()?.GetWidth() * MmPerFoot ?? 0; } catch (Exception) { }
            // Foundation slab floor types and every wall kind other than Basic are left out of the
            // list.
            if (t is FloorType ft && ft.IsFoundationSlab) continue; // structural
            if (t is WallType wt && wt.Kind != WallKind.Basic) continue;
            items.Add("{\"uid\":" + Json.Str(t.UniqueId)
                + ",\"name\":" + Json.Str(t.Name)
                + ",\"family\":" + Json.Str(Safe(() => t.FamilyName))
                + ",\"mm\":" + Math.Round(mm, 1).ToString("0.#", CultureInfo.InvariantCulture) + "}");
        }
        // Sorted ordinally on the serialised text, which starts with the uid, so the order is the
        // same between scans of an unchanged model.
        return string.Join(",", items.OrderBy(p => p, StringComparer.Ordinal));
    }

    // ── apply ───────────────────────────────────────────────────────────────
    public static string Run(UIApplication ui, string payload) {
        Document doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) {
            return Fail("roomFinish", "noDocument",
                "Açık bir proje modeli yok. / No project model is open.");
        }

        // Defaults used when the payload omits a line: preview mode, floor-or-ceiling with ceiling
        // chosen, no band, no slope.
        bool apply = false, ceilingMode = true, wallMode = false;
        double bandWidthMm = 0, bandHeightMm = 0, slope = 0;
        string bandTypeId = "", fasciaTypeId = "";
        var rows = new List<(string room, string type, double offset, double outset, bool replaceExisting)>();
        // One record per line, tab-separated, record kind in the first field; lines with fewer
        // than two fields and unknown kinds are ignored. A later line of the same kind overwrites
        // earlier settings, except R lines, which accumulate.
        foreach (string raw in (payload ?? "").Split('\n')) {
            string[] p = raw.TrimEnd('\r').Split('\t');
            if (p.Length < 2) continue;
            switch (p[0]) {
                // Any value other than apply means preview.
                case "M": apply = p[1] == "apply"; break;
                // ceiling selects ceilings, wall selects finish walls, and any other value leaves
                // both false, which means floors.
                case "K": ceilingMode = p[1] == "ceiling"; wallMode = p[1] == "wall"; break;
                case "B":
                    // B carries band width in mm, band ceiling type uid, band height in mm and
                    // fascia wall type uid; it is ignored unless all four fields are present.
                    if (p.Length >= 5) { bandWidthMm = Num(p[1]); bandTypeId = p[2].Trim(); bandHeightMm = Num(p[3]); fasciaTypeId = p[4].Trim(); }
                    break;
                case "S": slope = Num(p[1]); break;
                case "R":
                    // R is room uid, type uid, offset mm, outset mm and a replace flag that is
                    // true only for exactly 1; a row whose numbers do not parse is dropped
                    // silently.
                    if (p.Length >= 6 && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double o)
                        && double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double ou))
                        rows.Add((p[1].Trim(), p[2].Trim(), o, ou, p[5].Trim() == "1"));
                    break;
            }
        }
        // An empty row list is the only parse outcome reported as a failure.
        if (rows.Count == 0) return Fail("roomFinish", "failed", "Satır yok. / No rows.");
        // Wall mode returns before the outset clamp below, so RunWalls receives the outset as
        // given, negative values included.
        if (wallMode) return RunWalls(doc, apply, rows);
        // Ceilings and floors only shrink the boundary: a negative outset becomes 0.
        rows = rows.Select(r => (r.room, r.type, r.offset, Math.Max(0, r.outset), r.replaceExisting)).ToList();

        // Existing runs only over the requested rooms, so tallies cover just those.
        List<Room> rooms = rows.Select(r => doc.GetElement(r.room)).OfType<Room>().ToList();
        Dictionary<ElementId, Found> existing = Existing(doc, rooms);
        // A band is used only in ceiling mode with a positive width, and then a missing band type
        // fails the whole request before any row is processed.
        CeilingType bandType = ceilingMode && bandWidthMm > 0
            ? doc.GetElement(bandTypeId) as CeilingType : null;
        if (ceilingMode && bandWidthMm > 0 && bandType == null) {
            return Fail("roomFinish", "failed",
                "Bant tavan tipi bulunamadı. / The band ceiling type was not found.");
        }
        WallType fasciaType = null;
        // Fascia walls need a band and a fascia type uid longer than one character; an unknown uid
        // leaves fasciaType null and only suppresses the fascia.
        if (bandType != null && fasciaTypeId.Length > 1) fasciaType = doc.GetElement(fasciaTypeId) as WallType;
        // Existing fascia walls are looked up per level and mark so they are deleted together with
        // the old tagged ceiling.
        Dictionary<string, List<ElementId>> fasciaWalls =
            ceilingMode ? FasciaWalls(doc) : new Dictionary<string, List<ElementId>>();

        var status = new List<(string room, string status, int deleted, string message)>();
        int created = 0;
        Transaction tx = null;
        // Failures during this transaction go through DropWarnings, so warnings are removed
        // without prompting and errors are left to Revit's normal handling.
        if (apply) {
            tx = new Transaction(doc, ceilingMode ? "LanmeTo: odadan tavan" : "LanmeTo: odadan döşeme");
            tx.Start();
            FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(new DropWarnings());
            tx.SetFailureHandlingOptions(fho);
        }
        // The finally disposes the transaction even when an exception escapes the loop.
        try {
        foreach ((string roomId, string typeId, double offMm, double outMm, bool replaceExisting) in rows) {
            // A room needs a location, the same filter Scan uses for placed rooms.
            if (!(doc.GetElement(roomId) is Room room) || room.Location == null) {
                status.Add((roomId, "notFound", 0, "")); continue;
            }
            if (!(doc.GetElement(typeId) is HostObjAttributes host)) {
                status.Add((roomId, "noType", 0, "")); continue;
            }

            existing.TryGetValue(room.Id, out Found here);
            // count is every ceiling (or floor) found in the room; ours is the tagged subset.
            int count = ceilingMode ? here?.Ceilings ?? 0 : here?.Floors ?? 0;
            List<ElementId> ours = ceilingMode ? (here?.OursCeiling ?? new List<ElementId>())
                                               : (here?.OursFloor ?? new List<ElementId>());

            // Any untagged finish blocks the room entirely, even when replaceExisting is set.
            if (count > ours.Count) {
                // A finish that is not ours — never delete what we did not make.
                status.Add((roomId, "manual", 0, "")); continue;
            }
            // Tagged finishes are replaced only when the row asks for it.
            if (ours.Count > 0 && !replaceExisting) { status.Add((roomId, "exists", 0, "")); continue; }

            // Same key shape that FasciaWalls builds: level id, a bar, and the fascia mark for
            // this room number.
            string fkey = IdText(room.LevelId) + "|" + FasciaTag + room.Number;
            List<ElementId> oldFascia = fasciaWalls.TryGetValue(fkey, out List<ElementId> fl) ? fl : new List<ElementId>();
            // If any element that would be deleted is checked out by another user, the room is
            // skipped instead of failing at deletion.
            if (ours.Concat(oldFascia).Any(id => Owned(doc, id))) {
                status.Add((roomId, "owned", 0, "")); continue;
            }

            IList<CurveLoop> loops;
            // Outset in mm becomes a boundary inset in feet; Loops shrinks the outer loop and
            // grows hole loops by it.
            try { loops = Loops(room, outMm / MmPerFoot); }
            catch (Exception ex) { status.Add((roomId, "failed", 0, ex.Message)); continue; }
            if (loops.Count == 0) { status.Add((roomId, "failed", 0, "Sınır okunamadı. / The boundary could not be read.")); continue; }
            List<CurveLoop> bandLoops = null;
            if (bandType != null) {
                try {
                    // The band is a ring: its outer loop is the room boundary and the lid outline,
                    // shrunk by the band width, is its hole; the lid ceiling then uses that inner
                    // loop as its boundary. With a 600 mm band the lid edge sits about 1.969 ft
                    // inside the boundary.
                    CurveLoop inner = Inward(loops[0], bandWidthMm / MmPerFoot);
                    bandLoops = new List<CurveLoop> { loops[0], inner };
                    // Hole loops go with whichever ceiling contains them.
                    var main = new List<CurveLoop> { inner };
                    // Each hole is placed by its first curve's start point: inside the lid outline
                    // it joins the lid, otherwise it becomes an extra hole in the band.
                    foreach (CurveLoop hole in loops.Skip(1))
                        (Inside(inner, hole.First().GetEndPoint(0)) ? main : bandLoops).Add(hole);
                    loops = main;
                } catch (Exception ex) {
                    status.Add((roomId, "failed", 0, "Bant: " + ex.Message)); continue;
                }
            }

            // Preview stops here, after the same checks and loop building as apply, so a ready
            // room has passed everything except creation itself.
            if (!apply) { status.Add((roomId, ours.Count + oldFascia.Count > 0 ? "replace" : "ready", 0, "")); continue; }

            // Each room gets its own sub-transaction, so a failure rolls back only that room's
            // deletes and creations while earlier rooms stay in the outer transaction.
            using (SubTransaction sub = new SubTransaction(doc)) {
                try {
                    sub.Start();
                    int deleted = 0;
                    // Old tagged finishes and fascia walls are deleted before creation; deleted
                    // counts every id Delete reports, dependents included.
                    if (ours.Count + oldFascia.Count > 0) {
                        deleted = doc.Delete(ours.Concat(oldFascia).ToList())?.Count ?? 0;
                    }
                    // An arrow is drawn only for sloped ceilings; if the lid loop has no straight
                    // edge SlopeArrow returns null and the ceiling is created flat.
                    Line run = ceilingMode && slope > 0 ? SlopeArrow(loops[0]) : null;
                    Element made;
                    if (ceilingMode) {
                        // slope is a percentage turned into radians: 5 gives atan(0.05) ≈ 0.04996
                        // rad, about 2.86 degrees.
                        made = run == null
                            ? Ceiling.Create(doc, loops, host.Id, room.LevelId)
                            : Ceiling.Create(doc, loops, host.Id, room.LevelId, run, Math.Atan(slope / 100.0));
                    } else {
                        made = Floor.Create(doc, loops, host.Id, room.LevelId);
                    }
                    // The row offset in mm becomes the height above level in feet, e.g. 2700 mm to
                    // about 8.858 ft.
                    made.get_Parameter(ceilingMode ? BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM
                                                   : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(offMm / MmPerFoot);
                    // The tag plus room number is what Existing and later runs use to find this
                    // element again.
                    made.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Tag + room.Number);

                    if (bandType != null && bandLoops != null) {
                        // The band ceiling shares the room's level and takes its own height from
                        // the B line.
                        Ceiling band = Ceiling.Create(doc, bandLoops, bandType.Id, room.LevelId);
                        band.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(bandHeightMm / MmPerFoot);
                        band.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Tag + room.Number);
                        // Fascia walls close the step between the band and the
                        // inner lid, from the lower of the two up to the higher.
                        double diffMm = Math.Abs(offMm - bandHeightMm);
                        // For a lid at 2700 mm and a band at 2900 mm the walls start at 2700 mm
                        // (≈8.858 ft) and are 200 mm (≈0.656 ft) tall; a difference of 1 mm or
                        // less makes no fascia.
                        if (fasciaType != null && diffMm > 1.0) {
                            Fascia(doc, loops[0], fasciaType, room,
                                Math.Min(offMm, bandHeightMm) / MmPerFoot, diffMm / MmPerFoot);
                        }
                    }
                    sub.Commit();
                    created++;
                    status.Add((roomId, "done", deleted, ""));
                } catch (Exception ex) {
                    // Rolled back only if the sub-transaction was started and has not yet ended.
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    status.Add((roomId, "failed", 0, ex.Message));
                }
            }
        }
        // The outer transaction is committed only when at least one room succeeded; otherwise it
        // is rolled back and the model is left as it was.
        if (tx != null) { if (created > 0) tx.Commit(); else tx.RollBack(); }
        } finally { tx?.Dispose(); }

        // Reply echoes mode and kind, then one entry per row in input order with its status,
        // deleted count and message.
        var sb = new StringBuilder($"{{\"type\":\"roomFinish\",\"ok\":true,\"mode\":\"{(apply ? "apply" : "preview")}\",\"kind\":\"{(ceilingMode ? "ceiling" : "floor")}\",\"document\":{Json.Str(doc.Title)},\"created\":{created.ToString(CultureInfo.InvariantCulture)},\"rows\":[");
        sb.Append(string.Join(",", status.Select(s => "{\"room\":" + Json.Str(s.room)
            + ",\"status\":\"" + s.status + "\",\"deleted\":" + s.deleted.ToString(CultureInfo.InvariantCulture)
            + ",\"message\":" + Json.Str(s.message) + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Parses an invariant-culture number and returns 0 for null, blank or unparseable text.
    /// </summary>
    private static double Num(string s) =>
        double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

    // Our fascia walls, grouped by level and mark, so a rerun replaces
    // rather than stacking.
    private static Dictionary<string, List<ElementId>> FasciaWalls(Document doc) {
        // Keys are level id text, a bar and the full comment, so walls of one room on one level
        // form one group.
        var groups = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Wall))) {
            string mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            if (!mark.StartsWith(FasciaTag, StringComparison.Ordinal)) continue;
            string gkey = IdText(e.LevelId) + "|" + mark;
            if (!groups.TryGetValue(gkey, out List<ElementId> list)) groups[gkey] = list = new List<ElementId>();
            list.Add(e.Id);
        }
        return groups;
    }

    // The lid loop shrunk inward by d.
    private static CurveLoop Inward(CurveLoop loop, double d) {
        // Offsetting by +d and −d and keeping the smaller area avoids depending on the loop's
        // orientation, since one of the two goes inward.
        CurveLoop a = CurveLoop.CreateViaOffset(loop, d, XYZ.BasisZ);
        CurveLoop b = CurveLoop.CreateViaOffset(loop, -d, XYZ.BasisZ);
        return Area(a) < Area(b) ? a : b;
    }

    /// <summary>
    /// Even-odd ray-casting test in plan: Z is ignored and curves are approximated by their
    /// tessellation points.
    /// </summary>
    private static bool Inside(CurveLoop loop, XYZ p) {
        var pts = new List<XYZ>();
        // Tessellate includes both ends of each curve; dropping the last point keeps each shared
        // corner once, since the next curve starts there.
        foreach (Curve c in loop) pts.AddRange(c.Tessellate().Take(Math.Max(1, c.Tessellate().Count - 1)));
        bool inside = false;
        // j trails i, so every pair (pts[j], pts[i]) is one polygon edge, including the closing
        // edge from the last point back to the first.
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++) {
            XYZ a = pts[i], b = pts[j];
            // An edge counts when it straddles the point's Y and its crossing lies to the right of
            // the point; each crossing flips the result. The straddle test also keeps b.Y − a.Y
            // nonzero in the division.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    // Unit-length arrow from the longest edge's midpoint along its normal,
    // flipped so that it points into the loop.
    private static Line SlopeArrow(CurveLoop outer) {
        // Only straight edges are considered; the longest one sets the slope direction.
        Line edge = outer.OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
        if (edge == null) return null;
        XYZ mid = edge.Evaluate(0.5, true);
        XYZ d = edge.Direction;
        // Rotating the unit edge direction by 90 degrees in plan gives a horizontal normal of
        // length 1.
        XYZ normal = new XYZ(-d.Y, d.X, 0).Normalize();
        // A probe 0.5 ft along the normal decides the side; if it falls outside the loop the arrow
        // is reversed.
        if (!Inside(outer, mid + normal * 0.5)) normal = normal.Negate();
        // The arrow is 1 ft long, starting at the edge midpoint.
        return Line.CreateBound(mid, mid + normal);
    }

    // Fascia walls around the inner lid, offset outward by half the wall
    // width, with the given base offset and height.
    private static void Fascia(Document doc, CurveLoop inner, WallType type, Room room, double baseFt, double heightFt) {
        // The wall centreline lies half a wall width off the lid outline, so one face of the wall
        // runs along the lid edge.
        double half = type.Width / 2;
        CurveLoop outside = CurveLoop.CreateViaOffset(inner, half, XYZ.BasisZ);
        CurveLoop inside = CurveLoop.CreateViaOffset(inner, -half, XYZ.BasisZ);
        // Of the two offsets the larger-area one is the outward one, whatever the loop
        // orientation.
        CurveLoop centreline = Area(outside) > Area(inside) ? outside : inside;
        foreach (Curve c in centreline) {
            // Curves shorter than 0.05 ft (about 15 mm) are skipped.
            if (c.Length < 0.05) continue;
            // Height and base offset are in feet; the walls are neither flipped nor structural.
            Wall w = Wall.Create(doc, c, type.Id, room.LevelId, heightFt, baseFt, false, false);
            // Room bounding is turned off so these walls do not alter the room boundary that later
            // runs read.
            w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.Set(0);
            w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(FasciaTag + room.Number);
        }
    }

    // ── perimeter walls ─────────────────────────────────────────────────────
    // Ours are walls keyed by level and mark ("LanmeTo <room number>"),
    // so a rerun replaces rather than stacks.

    private static Dictionary<string, List<ElementId>> OurWalls(Document doc) {
        // Same grouping as FasciaWalls but on the shorter Tag, so fascia walls land here too under
        // their own keys.
        var groups = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Wall))) {
            string mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
            if (!mark.StartsWith(Tag, StringComparison.Ordinal)) continue;
            string gkey = IdText(e.LevelId) + "|" + mark;
            if (!groups.TryGetValue(gkey, out List<ElementId> list)) groups[gkey] = list = new List<ElementId>();
            list.Add(e.Id);
        }
        return groups;
    }

    /// <summary>
    /// Key of the finish-wall group for one room; it matches OurWalls keys only for walls whose
    /// comment is exactly Tag plus this room number on the room's level.
    /// </summary>
    private static string WallKey(Room r) => IdText(r.LevelId) + "|" + Tag + r.Number;

    /// <summary>
    /// ElementId text form, used only to build dictionary keys.
    /// </summary>
    private static string IdText(ElementId id) => id.ToString();

    /// <summary>
    /// Wall-mode counterpart of Run's loop, with the same status values and reply shape but kind
    /// wall. Here the row offset is the wall height and the outset is the base offset, both in mm.
    /// </summary>
    private static string RunWalls(Document doc, bool apply,
        List<(string room, string type, double offset, double outset, bool replaceExisting)> rows) {
        // Tagged walls are looked up once for all rows; each room's group is found through
        // WallKey.
        Dictionary<string, List<ElementId>> ours = OurWalls(doc);
        var status = new List<(string room, string status, int deleted, string message)>();
        int created = 0;
        Transaction tx = null;
        if (apply) {
            tx = new Transaction(doc, "LanmeTo: odadan duvar kaplaması");
            tx.Start();
            FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(new DropWarnings());
            tx.SetFailureHandlingOptions(fho);
        }
        try {
        foreach ((string roomId, string typeId, double offMm, double outMm, bool replaceExisting) in rows) {
            // The room needs a point location because its Z is used for the inside tests in
            // WallPieces.
            if (!(doc.GetElement(roomId) is Room room) || room.Location is not LocationPoint lp) {
                status.Add((roomId, "notFound", 0, "")); continue;
            }
            // Only basic wall types are accepted; the type's width sets how far each wall is moved
            // off the boundary.
            if (!(doc.GetElement(typeId) is WallType type) || type.Kind != WallKind.Basic) {
                status.Add((roomId, "noType", 0, "")); continue;
            }

            ours.TryGetValue(WallKey(room), out List<ElementId> existing);
            existing ??= new List<ElementId>();
            if (existing.Count > 0 && !replaceExisting) { status.Add((roomId, "exists", 0, "")); continue; }
            // Walls not tagged for this room are never in existing, so they are left alone.
            if (existing.Any(id => Owned(doc, id))) { status.Add((roomId, "owned", 0, "")); continue; }

            List<Line> lines;
            // Lines are computed before any deletion, so a room whose boundary cannot be read
            // keeps its old walls.
            try { lines = WallPieces(doc, room, lp.Point.Z, type.Width / 2); }
            catch (Exception ex) { status.Add((roomId, "failed", 0, ex.Message)); continue; }
            if (lines.Count == 0) { status.Add((roomId, "failed", 0, "Sınır okunamadı. / The boundary could not be read.")); continue; }

            // In preview the message carries the number of wall pieces that would be created.
            if (!apply) { status.Add((roomId, existing.Count > 0 ? "replace" : "ready", 0, lines.Count.ToString(CultureInfo.InvariantCulture))); continue; }

            using (SubTransaction sub = new SubTransaction(doc)) {
                try {
                    sub.Start();
                    // deleted is 0 when there was nothing to replace; otherwise it counts every
                    // element Delete removed.
                    int deleted = existing.Count > 0 ? doc.Delete(existing)?.Count ?? 0 : 0;
                    foreach (Line l in lines) {
                        // Each piece becomes its own wall at the room's level; height offMm and
                        // base offset outMm are converted to feet, so 2700 mm high is about 8.858
                        // ft.
                        Wall w = Wall.Create(doc, l, type.Id, room.LevelId, offMm / MmPerFoot, outMm / MmPerFoot, false, false);
                        w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.Set(0);
                        w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Tag + room.Number);
                    }
                    sub.Commit();
                    created++;
                    status.Add((roomId, "done", deleted, lines.Count.ToString(CultureInfo.InvariantCulture)));
                } catch (Exception ex) {
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    status.Add((roomId, "failed", 0, ex.Message));
                }
            }
        }
        // Commit only if at least one room got walls.
        if (tx != null) { if (created > 0) tx.Commit(); else tx.RollBack(); }
        } finally { tx?.Dispose(); }

        var sb = new StringBuilder($"{{\"type\":\"roomFinish\",\"ok\":true,\"mode\":\"{(apply ? "apply" : "preview")}\",\"kind\":\"wall\",\"document\":{Json.Str(doc.Title)},\"created\":{created.ToString(CultureInfo.InvariantCulture)},\"rows\":[");
        sb.Append(string.Join(",", status.Select(s => "{\"room\":" + Json.Str(s.room)
            + ",\"status\":\"" + s.status + "\",\"deleted\":" + s.deleted.ToString(CultureInfo.InvariantCulture)
            + ",\"message\":" + Json.Str(s.message) + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    // Finish wall lines along the room boundary: each segment is offset by the
    // wall half-thickness to the side whose midpoint lies inside the room, and
    // split around the inserts hosted by the bounding wall. Segments from room
    // separation lines are skipped.
    private static List<Line> WallPieces(Document doc, Room room, double z, double half) {
        var pieces = new List<Line>();
        // The boundary is read at the finish faces of bounding elements, where finish walls sit.
        var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(opts);
        if (loops == null) return pieces;
        // Minimum useful length, 50 mm ≈ 0.164 ft; boundary segments and leftover pieces shorter
        // than this are dropped.
        double eps = 50 / MmPerFoot;
        foreach (IList<BoundarySegment> loop in loops) {
            foreach (BoundarySegment s in loop) {
                Element bw = doc.GetElement(s.ElementId);
                // Segments along room separation lines have no wall to clad and are skipped.
                if (bw?.Category != null && bw.Category.Id.Equals(new ElementId(BuiltInCategory.OST_RoomSeparationLines))) continue;
                // Only straight segments are used; arcs and other curves get no finish wall.
                if (s.GetCurve() is not Line line || line.Length < eps) continue;
                Line wall = null;
                // The segment is offset by half the wall width both ways, and the copy whose
                // midpoint tests inside the room 1 ft above its point is kept, so one wall face
                // lies on the boundary.
                foreach (Line cand in new[] { line.CreateOffset(half, XYZ.BasisZ) as Line, line.CreateOffset(-half, XYZ.BasisZ) as Line }) {
                    if (cand == null) continue;
                    var m = cand.Evaluate(0.5, true);
                    if (room.IsPointInRoom(new XYZ(m.X, m.Y, z + 1.0))) { wall = cand; break; }
                }
                // If neither offset lands inside the room, the segment gets no wall.
                if (wall == null) continue;
                // a, dir and len define a coordinate along the wall line: t = 0 at a and t = len
                // at the other end.
                XYZ a = wall.GetEndPoint(0);
                XYZ dir = (wall.GetEndPoint(1) - a).Normalize();
                double len = wall.Length;

                var openings = new List<(double from, double to)>();
                if (bw is Wall host) {
                    IList<ElementId> hosted;
                    // Inserts of the bounding wall, with rectangular openings included; if the
                    // query throws the segment stays uncut.
                    try { hosted = host.FindInserts(true, false, false, false); }
                    catch (Exception) { hosted = new List<ElementId>(); }
                    foreach (ElementId opId in hosted) {
                        BoundingBoxXYZ ob = doc.GetElement(opId)?.get_BoundingBox(null);
                        if (ob == null) continue;
                        // The four plan corners of the insert's box are projected onto the line;
                        // the smallest and largest t span the insert along this segment.
                        double lo = double.MaxValue, hi = double.MinValue;
                        foreach (double cx in new[] { ob.Min.X, ob.Max.X })
                            foreach (double cy in new[] { ob.Min.Y, ob.Max.Y }) {
                                double t = (new XYZ(cx, cy, a.Z) - a).DotProduct(dir);
                                lo = Math.Min(lo, t); hi = Math.Max(hi, t);
                            }
                        // Inserts entirely before or after the segment are ignored; others are
                        // clipped to 0..len.
                        if (hi <= 0 || lo >= len) continue;
                        openings.Add((Math.Max(0, lo), Math.Min(len, hi)));
                    }
                }
                // Sorting by start lets one cursor walk the line; overlapping openings merge
                // because the cursor only moves forward.
                openings.Sort((u, v) => u.from.CompareTo(v.from));
                double cursor = 0;
                foreach ((double from, double to) in openings) {
                    // The gap before each opening becomes a piece when at least eps long. On a 16
                    // ft segment with a door at 3–6 ft, pieces are 0–3 ft and, after the loop,
                    // 6–16 ft.
                    if (from - cursor >= eps) pieces.Add(Line.CreateBound(a + dir * cursor, a + dir * from));
                    cursor = Math.Max(cursor, to);
                }
                // The tail after the last opening, or the whole segment when there were none.
                if (len - cursor >= eps) pieces.Add(Line.CreateBound(a + dir * cursor, a + dir * len));
            }
        }
        return pieces;
    }

    // Room boundary loops at the finish face. With an inset, the first (outer)
    // loop is shrunk by it and the following (inner) loops are grown by it.
    private static IList<CurveLoop> Loops(Room room, double inset) {
        // The first loop returned is treated as the outer boundary and the rest as holes.
        var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(opts);
        var result = new List<CurveLoop>();
        if (loops == null) return result;
        bool firstLoop = true;
        foreach (IList<BoundarySegment> loop in loops) {
            // Null and near-zero curves are removed before building the loop.
            List<Curve> curves = loop.Select(s => s.GetCurve()).Where(c => c != null && c.Length > 1e-6).ToList();
            // Loops with fewer than two curves are skipped.
            if (curves.Count < 2) continue;
            CurveLoop outer = CurveLoop.Create(curves);
            // Both offsets are built and compared by area because the offset direction depends on
            // loop orientation; the outer loop takes the smaller one and hole loops the larger, so
            // the finish pulls back from every edge.
            if (inset > 1e-6) {
                CurveLoop ccw = CurveLoop.CreateViaOffset(outer, inset, XYZ.BasisZ);
                CurveLoop cw = CurveLoop.CreateViaOffset(outer, -inset, XYZ.BasisZ);
                CurveLoop smaller = Area(ccw) < Area(cw) ? ccw : cw;
                CurveLoop larger = ReferenceEquals(smaller, ccw) ? cw : ccw;
                outer = firstLoop ? smaller : larger;
            }
            result.Add(outer);
            firstLoop = false;
        }
        return result;
    }

    // Planar area by the shoelace sum, tessellating each curve.
    private static double Area(CurveLoop loop) {
        var pts = new List<XYZ>();
        // Same point sampling as Inside: each curve's last tessellation point is left out to avoid
        // duplicated corners.
        foreach (Curve c in loop) pts.AddRange(c.Tessellate().Take(Math.Max(1, c.Tessellate().Count - 1)));
        double twice = 0;
        for (int i = 0; i < pts.Count; i++) {
            XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
            // Shoelace term; the index wraps so the last point pairs with the first. A 2 by 3
            // rectangle from the origin sums to 12, giving area 6.
            twice += a.X * b.Y - b.X * a.Y;
        }
        // The absolute value makes the result independent of winding direction.
        return Math.Abs(twice) / 2;
    }

    // An element belongs to someone else when another user has it checked out
    // in a workshared project.
    private static bool Owned(Document doc, ElementId id) {
        // In a non-workshared model nothing is owned by another user.
        if (!doc.IsWorkshared) return false;
        // A status query that throws is treated as not owned.
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    // Swallow every warning but leave real errors to roll back.
    private sealed class DropWarnings : IFailuresPreprocessor {
        /// <summary>
        /// Removes each warning-level message in this pass; errors stay for Revit to handle, and
        /// Continue lets the transaction proceed.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a) {
            foreach (FailureMessageAccessor f in a.GetFailureMessages()) {
                if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Wraps a read that may throw or return null, yielding an empty string in both cases, so one
    /// bad parameter does not abort a listing.
    /// </summary>
    private static string Safe(Func<string> f) { try { return f() ?? ""; } catch (Exception) { return ""; } }

    /// <summary>
    /// Error reply with ok false, a reason code and a bilingual message; type names the request
    /// that failed.
    /// </summary>
    private static string Fail(string type, string reason, string message) =>
        "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
