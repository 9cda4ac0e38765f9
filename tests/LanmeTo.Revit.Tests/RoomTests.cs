using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class RoomTests
{
    /// <summary>
    /// Millimetres per foot: a millimetre value divided by Ft gives Revit's internal feet, e.g. 200
    /// / Ft ≈ 0.656 ft.
    /// </summary>
    private const double Ft = 304.8;

    /// <summary>
    /// Holds everything Build makes so tests can reach it; Walls collects every wall AddRoom adds,
    /// in creation order.
    /// </summary>
    private sealed class Site
    {
        public Document Doc = null!;
        public UIApplication Ui = null!;
        public Level Level = null!;
        public ViewPlan Plan = null!;
        public Room Room = null!;
        public WallType WallType = null!;
        public List<Wall> Walls = new();
        public CeilingType Ceiling = null!, Band = null!;
        public FloorType Floor = null!;
        public ViewFamilyType Elevation = null!;
    }

    // A 20 × 10 ft room on Level 1, bounded by the inner faces of four 200 mm walls, with its plan,
    // finish types and an elevation view type, as the host hands them over.
    private static Site Build()
    {
        var (doc, ui) = Model.Project();
        var s = new Site { Doc = doc, Ui = ui, Level = new Level(doc, "Level 1", 0) };
        s.Plan = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", s.Level);
        s.Plan.SetTypeIdOnCreate(new ViewFamilyType(doc, ViewFamily.FloorPlan, "Floor Plan").Id);
        s.Elevation = new ViewFamilyType(doc, ViewFamily.Elevation, "Interior Elevation");
        // A 200 mm width, so each boundary wall's centreline sits 100 mm outside its room edge.
        s.WallType = new WallType(doc, "Generic 200", WallKind.Basic, 200 / Ft);
        s.Ceiling = new CeilingType(doc, "Gypsum 15", 15 / Ft);
        s.Band = new CeilingType(doc, "Band");
        s.Floor = new FloorType(doc, "Finish 50", 50 / Ft);
        // A foundation slab type and a curtain wall type, which the finish scan must leave out of
        // its type lists.
        new FloorType(doc, "Foundation", 1, isFoundationSlab: true);
        new WallType(doc, "Glazing", WallKind.Curtain);
        s.Room = AddRoom(s, "101", 0, 0, 20, 10, s.Level);
        return s;
    }

    private static Room AddRoom(Site s, string number, double x0, double y0, double x1, double y1, Level level)
    {
        // Half the wall width. Each wall's centreline is moved this far out from its room edge so
        // that the wall's inner face lies on the boundary.
        var h = s.WallType.Width / 2;
        var c = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
        // Offsets match the edges in order: bottom edge down, right edge right, top edge up, left
        // edge left.
        var outward = new[] { new XYZ(0, -h, 0), new XYZ(h, 0, 0), new XYZ(0, h, 0), new XYZ(-h, 0, 0) };
        var loop = new List<BoundarySegment>();
        for (int i = 0; i < 4; i++)
        {
            var a = c[i]; var b = c[(i + 1) % 4];
            var wall = new Wall(s.Doc, Line.CreateBound(a + outward[i], b + outward[i]), s.WallType, level.Id);
            s.Walls.Add(wall);
            // The boundary segment follows the room edge itself, not the wall centreline, and
            // names the wall as its element.
            loop.Add(new BoundarySegment(Line.CreateBound(a, b), wall.Id));
        }
        // The room point is the rectangle's centre at the level's elevation, where the elevation
        // marker is later expected.
        var room = new Room(s.Doc, level, number, "Ofis", new XYZ((x0 + x1) / 2, (y0 + y1) / 2, level.Elevation));
        // The phase set here is what the finish scan reports as phase.
        new Parameter(room, "Phase", StorageType.ElementId, new Phase(s.Doc, "New Construction").Id, BuiltInParameter.ROOM_PHASE);
        room.SetBoundary(new List<IList<BoundarySegment>> { loop });
        return room;
    }

    private static JsonElement J(string reply) => JsonDocument.Parse(reply).RootElement;

    /// <summary>
    /// Every element of class T in the document, used to count what a command created.
    /// </summary>
    private static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>
    /// Empty when the comment parameter is absent, so tests can compare against a plain string.
    /// </summary>
    private static string Comment(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";

    /// <summary>
    /// One closed counter-clockwise rectangle at z 0, given as the single loop a ceiling needs.
    /// </summary>
    private static IList<CurveLoop> Rect(double x0, double y0, double x1, double y1) => new List<CurveLoop>
    {
        CurveLoop.Create(new List<Curve>
        {
            Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y0, 0)), Line.CreateBound(new XYZ(x1, y0, 0), new XYZ(x1, y1, 0)),
            Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x0, y1, 0)), Line.CreateBound(new XYZ(x0, y1, 0), new XYZ(x0, y0, 0)),
        }),
    };

    [Fact]
    public void FinishScanListsRoomsTheirFinishesAndTypes()
    {
        var s = Build();
        // A hand-made ceiling inside the room without the command's comment, so it counts among
        // the room's ceilings but not as ours.
        Model.Change(s.Doc, () => Ceiling.Create(s.Doc, Rect(1, 1, 19, 9), s.Ceiling.Id, s.Level.Id));

        var r = J(RoomFinish.Scan(s.Ui));

        var room = r.GetProperty("rooms")[0];
        Assert.Equal(s.Room.UniqueId, room.GetProperty("uid").GetString());
        Assert.Equal("Level 1", room.GetProperty("level").GetString());
        Assert.Equal("New Construction", room.GetProperty("phase").GetString());
        // 20 × 10 = 200 ft², × 0.09290304 = 18.5806 m², reported to two decimals.
        Assert.Equal(18.58, room.GetProperty("areaM2").GetDouble());
        Assert.Equal(1, room.GetProperty("ceilings").GetInt32());
        Assert.Equal(0, room.GetProperty("ceilingsOurs").GetInt32());
        // Both ceiling types count, while the foundation slab and the curtain type are left out;
        // wall widths come back in mm.
        Assert.Equal(2, r.GetProperty("ceilingTypes").GetArrayLength());
        Assert.Equal("Finish 50", r.GetProperty("floorTypes")[0].GetProperty("name").GetString());
        Assert.Equal(1, r.GetProperty("floorTypes").GetArrayLength());
        Assert.Equal(200, r.GetProperty("wallTypes")[0].GetProperty("mm").GetDouble());
        Assert.Equal(1, r.GetProperty("wallTypes").GetArrayLength());
    }

    [Fact]
    public void CeilingIsPreviewedThenBuiltToTheRoom()
    {
        var s = Build();
        // After R: room, ceiling type, height 2600 mm, 0, and a replace flag of 1.
        string row = $"R\t{s.Room.UniqueId}\t{s.Ceiling.UniqueId}\t2600\t0\t1";

        // Preview marks the row ready and creates no ceiling.
        var preview = J(RoomFinish.Run(s.Ui, "M\tpreview\nK\tceiling\n" + row));
        Assert.Equal("ready", preview.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.Empty(All<Ceiling>(s.Doc));

        var r = J(RoomFinish.Run(s.Ui, "M\tapply\nK\tceiling\n" + row));

        Assert.Equal(1, r.GetProperty("created").GetInt32());
        var ceiling = Assert.Single(All<Ceiling>(s.Doc));
        // The ceiling is tagged LanmeTo plus the room number, the tag the ownership tests depend
        // on.
        Assert.Equal("LanmeTo 101", Comment(ceiling));
        Assert.Equal(2600 / Ft, ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)!.AsDouble(), 9);
        // The outline follows the room boundary out to the far edge at x 20 ft.
        Assert.Equal(20, ceiling.get_BoundingBox(null)!.Max.X, 9);
        // After apply the document is no longer modifiable, so the command left no transaction
        // open.
        Assert.False(s.Doc.IsModifiable);
    }

    [Fact]
    public void BandCeilingRingsTheLidAndFasciaClosesTheStep()
    {
        var s = Build();

        // The B line, placed before the room row, sets a 300 mm band of the Band type at 2700 mm
        // and a wall type for the fascia.
        var r = J(RoomFinish.Run(s.Ui, $"M\tapply\nK\tceiling\nB\t300\t{s.Band.UniqueId}\t2700\t{s.WallType.UniqueId}\n"
            + $"R\t{s.Room.UniqueId}\t{s.Ceiling.UniqueId}\t2600\t0\t1"));

        Assert.Equal("done", r.GetProperty("rows")[0].GetProperty("status").GetString());
        var lid = All<Ceiling>(s.Doc).Single(c => c.GetTypeId() == s.Ceiling.Id);
        var band = All<Ceiling>(s.Doc).Single(c => c.GetTypeId() == s.Band.Id);
        // The lid shrinks 300 mm from every edge (min X 300 mm, max Y 10 ft less 300 mm), while
        // the band reaches the boundary at x 0 and sits 100 mm higher.
        Assert.Equal(300 / Ft, lid.get_BoundingBox(null)!.Min.X, 9);
        Assert.Equal(10 - 300 / Ft, lid.get_BoundingBox(null)!.Max.Y, 9);
        Assert.Equal(0, band.get_BoundingBox(null)!.Min.X, 9);
        Assert.Equal(2700 / Ft, band.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)!.AsDouble(), 9);
        // Four fascia walls, one per edge, carry their own tag. They are not room bounding and
        // start at the lid's 2600 mm to close the step up to the band.
        var fascia = All<Wall>(s.Doc).Where(w => Comment(w) == "LanmeTo alın 101").ToList();
        Assert.Equal(4, fascia.Count);
        Assert.All(fascia, w => Assert.Equal(0, w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)!.AsInteger()));
        Assert.All(fascia, w => Assert.Equal(2600 / Ft, w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)!.AsDouble(), 9));
    }

    [Fact]
    public void OursIsKeptOrReplacedAndSomeoneElsesBlocksTheRoom()
    {
        var s = Build();
        string Row(string replace) => $"M\tapply\nK\tceiling\nR\t{s.Room.UniqueId}\t{s.Ceiling.UniqueId}\t2600\t0\t{replace}";
        // The first apply creates our ceiling, which the later rows find.
        RoomFinish.Run(s.Ui, Row("1"));

        // With replace 0, our existing ceiling blocks the row as exists; with 1 it is deleted and
        // rebuilt, leaving one ceiling.
        Assert.Equal("exists", J(RoomFinish.Run(s.Ui, Row("0"))).GetProperty("rows")[0].GetProperty("status").GetString());
        var again = J(RoomFinish.Run(s.Ui, Row("1"))).GetProperty("rows")[0];
        Assert.Equal("done", again.GetProperty("status").GetString());
        Assert.Equal(1, again.GetProperty("deleted").GetInt32());
        Assert.Single(All<Ceiling>(s.Doc));

        // An untagged ceiling in the room blocks the row as manual even with replace 1, so nothing
        // is deleted or added.
        Model.Change(s.Doc, () => Ceiling.Create(s.Doc, Rect(2, 2, 6, 6), s.Ceiling.Id, s.Level.Id));
        Assert.Equal("manual", J(RoomFinish.Run(s.Ui, Row("1"))).GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.Equal(2, All<Ceiling>(s.Doc).Count);
    }

    [Fact]
    public void FloorIsInsetByTheOutset()
    {
        var s = Build();

        // Floor row: type, 50 mm above the level, and 100 mm inset on every side.
        var r = J(RoomFinish.Run(s.Ui, $"M\tapply\nK\tfloor\nR\t{s.Room.UniqueId}\t{s.Floor.UniqueId}\t50\t100\t0"));

        Assert.Equal("floor", r.GetProperty("kind").GetString());
        var floor = Assert.Single(All<Floor>(s.Doc));
        Assert.Equal(100 / Ft, floor.get_BoundingBox(null)!.Min.Y, 9);
        Assert.Equal(20 - 100 / Ft, floor.get_BoundingBox(null)!.Max.X, 9);
        Assert.Equal(50 / Ft, floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)!.AsDouble(), 9);
    }

    [Fact]
    public void WallFinishRunsAlongTheBoundaryAroundTheDoors()
    {
        var s = Build();
        var door = new FamilySymbol(s.Doc, new Family(s.Doc, "Door", BuiltInCategory.OST_Doors), "900");
        // The door sits in the bottom wall, its box spanning x 5 to 8 ft.
        new FamilyInstance(s.Doc, door, new XYZ(6.5, 0, 0), s.Walls[0])
        { Box = new BoundingBoxXYZ { Min = new XYZ(5, -0.4, 0), Max = new XYZ(8, 0.4, 7) } };
        var finish = new WallType(s.Doc, "Tile 20", WallKind.Basic, 20 / Ft);
        string row = $"K\twall\nR\t{s.Room.UniqueId}\t{finish.UniqueId}\t2800\t0\t0";

        // Preview reports the planned count of lining walls. The door cuts the bottom edge into 5
        // ft and 12 ft pieces; with the other three edges that makes 5.
        Assert.Equal("5", J(RoomFinish.Run(s.Ui, "M\tpreview\n" + row)).GetProperty("rows")[0].GetProperty("message").GetString());
        RoomFinish.Run(s.Ui, "M\tapply\n" + row);

        var ours = All<Wall>(s.Doc).Where(w => Comment(w) == "LanmeTo 101").ToList();
        Assert.Equal(5, ours.Count);
        // Total length 5 + 12 + 20 + 10 + 10 = 57 ft, with the 3 ft door gap left open.
        Assert.Equal(5 + 12 + 20 + 10 + 10, ours.Sum(w => ((LocationCurve)w.Location!).Curve.Length), 9);
        // The scan counts these tagged walls as the room's wallsOurs.
        Assert.Equal(5, J(RoomFinish.Scan(s.Ui)).GetProperty("rooms")[0].GetProperty("wallsOurs").GetInt32());
    }

    [Fact]
    public void ViewsScanListsRoomsElevationTypesAndNames()
    {
        var s = Build();
        var upper = new Level(s.Doc, "Level 2", 12);
        // Level 2 has no floor plan, so this room's plan flag is false.
        AddRoom(s, "201", 0, 0, 10, 10, upper);

        var r = J(RoomViews.Scan(s.Ui));

        Assert.Equal("roomViewsScan", r.GetProperty("type").GetString());
        var rooms = r.GetProperty("rooms").EnumerateArray().ToDictionary(x => x.GetProperty("number").GetString()!);
        Assert.True(rooms["101"].GetProperty("plan").GetBoolean());
        Assert.False(rooms["201"].GetProperty("plan").GetBoolean());
        // Only the elevation family type is offered, not the floor plan type, and the Level 1 plan
        // is the only view listed.
        Assert.Equal(s.Elevation.UniqueId, Assert.Single(r.GetProperty("viewTypes").EnumerateArray()).GetProperty("uid").GetString());
        Assert.Equal("Level 1", Assert.Single(r.GetProperty("views").EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public void ViewsMakeFourNamedElevationsAtTheRoomCentre()
    {
        var s = Build();

        // T names the elevation type and O sets scale 25; the fourth name is empty.
        var r = J(RoomViews.Run(s.Ui, $"M\tapply\nT\t{s.Elevation.UniqueId}\nO\t25\nR\t{s.Room.UniqueId}\t101 - A|101 - B|101 - C|"));

        var row = r.GetProperty("rows")[0];
        Assert.Equal("done", row.GetProperty("status").GetString());
        var names = row.GetProperty("views").EnumerateArray().Select(v => v.GetString()).ToList();
        // The empty fourth name keeps the default name the host gave that view.
        Assert.Equal(new[] { "101 - A", "101 - B", "101 - C", "Elevation 1 - d" }, names);
        var marker = Assert.Single(All<ElevationMarker>(s.Doc));
        // The marker stands at the room centre (10, 5, 0); its four views, in marker index order,
        // carry the names in request order.
        Assert.Equal(new XYZ(10, 5, 0).ToString(), ((LocationPoint)marker.Location!).Point.ToString());
        var views = Enumerable.Range(0, 4).Select(i => (View)s.Doc.GetElement(marker.GetViewId(i))!).ToList();
        Assert.Equal(names, views.Select(v => v.Name));
        Assert.All(views, v => Assert.Equal(25, v.Scale));
    }

    [Fact]
    public void ViewsRefuseRoomsAndNamesThatCannotBeMadeAndPreviewWritesNothing()
    {
        var s = Build();
        var upper = new Level(s.Doc, "Level 2", 12);
        var noPlan = AddRoom(s, "201", 0, 0, 10, 10, upper);
        var other = AddRoom(s, "102", 30, 0, 40, 10, s.Level);
        var third = AddRoom(s, "103", 50, 0, 60, 10, s.Level);
        string head = $"M\tpreview\nT\t{s.Elevation.UniqueId}\n";

        // Six preview rows: an unknown id, a room without a plan, a name containing ';', a name
        // matching view Level 1 in another case, a fresh pair, and x, which clashes with X
        // reserved by the row before.
        var r = J(RoomViews.Run(s.Ui, head
            + "R\tnope\tA\n"
            + $"R\t{noPlan.UniqueId}\tB\n"
            + $"R\t{s.Room.UniqueId}\tC;1\n"
            + $"R\t{s.Room.UniqueId}\tlevel 1\n"
            + $"R\t{other.UniqueId}\tX|Y\n"
            + $"R\t{third.UniqueId}\tx\n"));

        var statuses = r.GetProperty("rows").EnumerateArray().Select(x => x.GetProperty("status").GetString()).ToList();
        // Names are compared without regard to case, and names claimed by earlier rows count as
        // taken even in preview.
        Assert.Equal(new[] { "notFound", "noPlan", "invalid", "taken", "ready", "taken" }, statuses);
        Assert.Empty(All<ElevationMarker>(s.Doc));
        // Without a T line the request fails with noType before any row is read; an empty request
        // fails.
        Assert.Equal("noType", J(RoomViews.Run(s.Ui, $"R\t{s.Room.UniqueId}\tA")).GetProperty("reason").GetString());
        Assert.Equal("failed", J(RoomViews.Run(s.Ui, "")).GetProperty("reason").GetString());
    }

    [Fact]
    public void ViewsRollBackARoomThatFailsAndKeepNothingWhenNoneIsDone()
    {
        var s = Build();
        // An existing elevation named 101 - B makes the second view's name unusable.
        new View(s.Doc, ViewType.Elevation, "101 - B", isTemplate: true);

        var r = J(RoomViews.Run(s.Ui, $"M\tapply\nT\t{s.Elevation.UniqueId}\nR\t{s.Room.UniqueId}\t101 - A|101 - B"));

        // The failing room is rolled back whole: its marker and the already named A view are gone,
        // leaving only the pre-existing elevation.
        Assert.Equal(0, r.GetProperty("done").GetInt32());
        Assert.Equal("failed", r.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.Empty(All<ElevationMarker>(s.Doc));
        Assert.Single(All<View>(s.Doc), v => v.ViewType == ViewType.Elevation);
    }

    [Fact]
    public void SheetScanListsRoomsTitleBlocksAndViews()
    {
        var s = Build();
        new FamilySymbol(s.Doc, new Family(s.Doc, "A1", BuiltInCategory.OST_TitleBlocks), "Metric");
        // A sheet numbered A-100, made without a title block.
        Model.Change(s.Doc, () => ViewSheet.Create(s.Doc, ElementId.InvalidElementId).SheetNumber = "A-100");

        var r = J(RoomSheet.Scan(s.Ui));

        Assert.True(r.GetProperty("rooms")[0].GetProperty("plan").GetBoolean());
        // Title blocks are named family : type.
        Assert.Equal("A1 : Metric", r.GetProperty("titleBlocks")[0].GetProperty("name").GetString());
        Assert.Equal("A-100", r.GetProperty("sheetNumbers")[0].GetString());
        Assert.Equal("Level 1", Assert.Single(r.GetProperty("views").EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public void SheetPlacesTheCalloutAndTheRoomElevations()
    {
        var s = Build();
        var tb = new FamilySymbol(s.Doc, new Family(s.Doc, "A3", BuiltInCategory.OST_TitleBlocks), "Metric");
        // A3 size on the title block type, 420 × 297 mm, which the layout must use for the sheet.
        new Parameter(tb, "Sheet Width", StorageType.Double, 420 / Ft, BuiltInParameter.SHEET_WIDTH);
        new Parameter(tb, "Sheet Height", StorageType.Double, 297 / Ft, BuiltInParameter.SHEET_HEIGHT);
        var views = J(RoomViews.Run(s.Ui, $"M\tapply\nT\t{s.Elevation.UniqueId}\nR\t{s.Room.UniqueId}\t101 - A|101 - B|101 - C|101 - D"))
            .GetProperty("rows")[0].GetProperty("views").EnumerateArray().Select(v => v.GetString());

        // O sets callout scale 20 and a 500 mm margin. The row gives sheet number, sheet name,
        // callout name and the four elevation names joined by |.
        var r = J(RoomSheet.Run(s.Ui, $"M\tapply\nT\t{tb.UniqueId}\nO\t20\t500\n"
            + $"R\t{s.Room.UniqueId}\tA-101\tOda 101\t101 - Plan\t{string.Join("|", views)}"));

        var row = r.GetProperty("rows")[0];
        Assert.Equal("done", row.GetProperty("status").GetString());
        // Five views placed: the callout and the four elevations.
        Assert.Equal(5, row.GetProperty("placed").GetInt32());
        var sheet = All<ViewSheet>(s.Doc).Single(x => x.SheetNumber == "A-101");
        Assert.Equal("Oda 101", sheet.Name);
        Assert.Single(new FilteredElementCollector(s.Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks));
        var callout = All<ViewPlan>(s.Doc).Single(v => v.Name == "101 - Plan");
        Assert.Equal(20, callout.Scale);
        // The callout reaches 500 mm beyond the room's edge at x 0.
        Assert.Equal(-500 / Ft, callout.get_BoundingBox(null)!.Min.X, 9);
        var placed = sheet.GetAllPlacedViews();
        Assert.Contains(callout.Id, placed);
        Assert.Equal(5, placed.Count);
        // The views are laid out on the title block's A3 sheet, not on an A1 one.
        Assert.All(sheet.GetAllViewports().Select(id => ((Viewport)s.Doc.GetElement(id)!).GetBoxCenter()),
            c => Assert.True(c.X > 0 && c.X < 420 / Ft && c.Y > 0 && c.Y < 297 / Ft));
    }

    [Fact]
    public void SheetRowsStopAtTheFirstFailingCheckAndPreviewWritesNothing()
    {
        var s = Build();
        var upper = new Level(s.Doc, "Level 2", 12);
        var noPlan = AddRoom(s, "201", 0, 0, 10, 10, upper);
        Model.Change(s.Doc, () => ViewSheet.Create(s.Doc, ElementId.InvalidElementId).SheetNumber = "A-100");

        var r = J(RoomSheet.Run(s.Ui, "M\tpreview\n"
            + "R\tnope\tA-1\tX\t\n"
            + $"R\t{s.Room.UniqueId}\t\tX\t\n"
            + $"R\t{s.Room.UniqueId}\ta-100\tX\t\n"
            + $"R\t{s.Room.UniqueId}\tA-101\tX\t\tmissing|Level 1\n"
            + $"R\t{s.Room.UniqueId}\tA-101\tX\t\n"
            + $"R\t{noPlan.UniqueId}\tA-201\tX\tP\n"
            + $"R\t{s.Room.UniqueId}\tA-102\tX\tlevel 1\n"));

        var rows = r.GetProperty("rows").EnumerateArray().ToList();
        // One status per row: unknown room, empty sheet number, a-100 clashing with A-100 without
        // case, a ready row, the next row reusing its A-101, a room without a plan, and a callout
        // name clashing with Level 1.
        Assert.Equal(new[] { "notFound", "failed", "taken", "ready", "taken", "noPlan", "calloutTaken" },
            rows.Select(x => x.GetProperty("status").GetString()));
        // Of the listed views, only "missing" cannot be found, counted as 1; the row is still
        // ready.
        Assert.Equal(1, rows[3].GetProperty("missing").GetInt32());
        // Preview leaves A-100 as the only sheet.
        Assert.Single(All<ViewSheet>(s.Doc));
    }
}
