/*
 * Tests for the model scan and the tools that act on its rows, run against the in-memory Revit
 * model from Model.Project. Each test builds the same small project with Build and sends a tool's
 * static entry a payload of tab-separated lines, each led by a one-letter code. It then parses the
 * JSON reply and checks both the reply and the model's state. The workset move test builds its
 * request from the cat and workset values a scan returned, so a change to the scan's row format
 * shows up there too. Each test names its own project and shares no state with the others.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

/// <summary>The model scan and the tools that use its rows: workset move, view colour, select, quick search, rename.</summary>
public class ScanTests
{
    /// <summary>
    /// Carries the built document and UI application, plus the elements the tests look up later by
    /// Id or UniqueId.
    /// </summary>
    private sealed record Walls(Document Doc, UIApplication Ui, Level Level, Wall Basic, Wall Curtain, Wall Owned, FamilyInstance Door);

    /// <summary>Two basic walls (one held by another user), a curtain wall and a door, optionally workshared.</summary>
    private static Walls Build(string title, bool workshared = true)
    {
        // The title only keeps each test's project apart; the same elements are built every time.
        var (doc, ui) = Model.Project(title);
        var level = new Level(doc, "Level 1", 0);
        var basic = new WallType(doc, "Generic 200");
        // The Fire Rating lives only on the wall type, so the scan test can check that a type
        // value fills in for a wall that has none of its own.
        new Parameter(basic, "Fire Rating", StorageType.String, "60");
        var glazed = new WallType(doc, "Storefront", WallKind.Curtain);
        // Every wall is a 10-unit line along x at height y. The y values 0, 20 and 40 give the
        // select test its 0..40 span.
        Wall W(WallType t, double y) => new(doc, Line.CreateBound(new XYZ(0, y, 0), new XYZ(10, y, 0)), t, level.Id);
        var a = W(basic, 0);
        new Parameter(a, "Mark", StorageType.String, "W1");
        // Comments is created with no value, so the scan answers an empty string for it rather
        // than null.
        new Parameter(a, "Comments", StorageType.String);
        var owned = W(basic, 20);
        // An EDITED_BY value naming another user is what the workset move preview counts as owned,
        // 1 of the 3 walls.
        new Parameter(owned, "Edited by", StorageType.String, "someone else", BuiltInParameter.EDITED_BY);
        var curtain = W(glazed, 40);
        var family = new Family(doc, "Single Door", BuiltInCategory.OST_Doors);
        var symbol = new FamilySymbol(doc, family, "900x2100");
        // The type says 30 and the instance below says EI 60; the scan test expects the instance
        // value.
        new Parameter(symbol, "Fire Rating", StorageType.String, "30");
        // The door is hosted on wall a at x 5, inside that wall's 0..10 run.
        var door = new FamilyInstance(doc, symbol, new XYZ(5, 0, 0), a, level.Id);
        new Parameter(door, "Fire Rating", StorageType.String, "EI 60");
        // Grid A is made before worksharing is enabled; the scan test finds it on "Shared Levels
        // and Grids".
        new Grid(doc, "A", Line.CreateBound(XYZ.Zero, new XYZ(0, 50, 0)));
        // Worksharing is enabled after every element exists. The scan and move tests then find all
        // three walls on Workset1, which is WorksetId 2.
        if (workshared) doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
        return new Walls(doc, ui, level, a, curtain, owned, door);
    }

    /// <summary>
    /// Parses a tool's reply text and returns the root object for property lookups.
    /// </summary>
    private static JsonElement Json(string reply) => JsonDocument.Parse(reply).RootElement;

    /// <summary>
    /// Single throws when no row has the uid or when several do, so a duplicated row also fails the
    /// test.
    /// </summary>
    private static JsonElement Row(JsonElement reply, string uid) =>
        reply.GetProperty("elements").EnumerateArray().Single(e => e.GetProperty("uid").GetString() == uid);

    [Fact]
    public void ModelScanReadsElementsOfTheNamedCategories()
    {
        var m = Build("Scan");
        // A grid made once worksharing is on goes on the active workset.
        var later = new Grid(m.Doc, "B", Line.CreateBound(XYZ.Zero, new XYZ(50, 0, 0)));
        // The payload has C lines for categories and P lines for parameter names. One line ends in
        // \r\n, so both line endings must be accepted. OST_Nothing is no category.
        var r = Json(ModelScan.Run(m.Ui, "C\tOST_Walls\r\nC\tOST_Doors\nC\tOST_Nothing\nC\tOST_Grids\nP\tFire Rating\nP\tMark\nP\tComments"));

        Assert.True(r.GetProperty("ok").GetBoolean());
        // Categories come back in request order with their counts: 3 walls (basic, owned,
        // curtain), 1 door and 2 grids (A and B).
        Assert.Equal(new[] { "OST_Walls:3", "OST_Doors:1", "OST_Grids:2" },
            r.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("key").GetString() + ":" + c.GetProperty("count").GetInt32()));
        // A name that matches no category goes to the unknown list and is left out of categories.
        Assert.Equal("OST_Nothing", r.GetProperty("unknown")[0].GetString());
        // 6 rows is 3 walls + 1 door + 2 grids.
        Assert.Equal(6, r.GetProperty("elements").GetArrayLength());
        // Grid A was made before worksharing; grid B, made after, sits on Workset1.
        Assert.Equal(new[] { "Shared Levels and Grids", "Workset1" },
            r.GetProperty("elements").EnumerateArray().Where(e => e.GetProperty("cat").GetString() == "OST_Grids").Select(e => e.GetProperty("workset").GetString()));

        var wall = Row(r, m.Basic.UniqueId);
        Assert.Equal("OST_Walls", wall.GetProperty("cat").GetString());
        // The scan reports "Basic Wall" as the family, although Build creates no family for this
        // wall type.
        Assert.Equal("Basic Wall", wall.GetProperty("family").GetString());
        Assert.Equal("Generic 200", wall.GetProperty("type").GetString());
        Assert.Equal("Level 1", wall.GetProperty("level").GetString());
        Assert.Equal("Workset1", wall.GetProperty("workset").GetString());
        var values = wall.GetProperty("values");
        Assert.Equal("60", values.GetProperty("Fire Rating").GetString());   // from the type
        Assert.Equal("W1", values.GetProperty("Mark").GetString());
        Assert.Equal("", values.GetProperty("Comments").GetString());         // there, but empty

        var door = Row(r, m.Door.UniqueId);
        Assert.Equal("Single Door", door.GetProperty("family").GetString());
        Assert.Equal("EI 60", door.GetProperty("values").GetProperty("Fire Rating").GetString()); // instance wins
        // Mark does not exist on the door, so its value is null; Comments on the wall exists but
        // is empty, so it was "".
        Assert.Equal(JsonValueKind.Null, door.GetProperty("values").GetProperty("Mark").ValueKind);
    }

    [Fact]
    public void ModelScanRefusals()
    {
        // An application with no open document must be refused before any payload is read.
        var empty = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Assert.Equal("noDocument", Json(ModelScan.Run(empty, "C\tOST_Walls")).GetProperty("reason").GetString());

        // Built without worksharing, so the scan has no workset to report.
        var m = Build("ScanRefusals", workshared: false);
        // Bare model-scan, numbers, a kind on a category without kinds: nothing known to scan.
        foreach (var payload in new[] { "", "C\t-2000001", "C\tOST_Doors:Curtain\nC\tWalls" })
            Assert.Equal("failed", Json(ModelScan.Run(m.Ui, payload)).GetProperty("reason").GetString());
        // One category plus 65 P lines is refused as a whole request.
        var many = "C\tOST_Walls\n" + string.Join("\n", Enumerable.Range(0, 65).Select(i => "P\tp" + i));
        Assert.Equal("failed", Json(ModelScan.Run(m.Ui, many)).GetProperty("reason").GetString());

        // A wall kind narrows the key; without worksharing there is no workset.
        var r = Json(ModelScan.Run(m.Ui, "C\tOST_Walls:Curtain"));
        // Assert.Single both checks that exactly one row exists and returns it for the checks
        // below.
        var only = Assert.Single(r.GetProperty("elements").EnumerateArray());
        Assert.Equal(m.Curtain.UniqueId, only.GetProperty("uid").GetString());
        // The row's cat keeps the kind suffix, so the row can go back to a tool as its category
        // key.
        Assert.Equal("OST_Walls:Curtain", only.GetProperty("cat").GetString());
        // Without worksharing, workset is JSON null rather than a name.
        Assert.Equal(JsonValueKind.Null, only.GetProperty("workset").ValueKind);
    }

    [Fact]
    public void WorksetMovePreviewsAndMovesWhatTheScanListed()
    {
        var m = Build("Move");
        // The target workset is created inside Model.Change so the move below has somewhere to go.
        var target = Model.Change(m.Doc, () => Workset.Create(m.Doc, "ARC-Curtain"));

        // The M line picks the mode. The T line gives category, source workset and target workset.
        var preview = Json(WorksetMove.Run(m.Ui, "M\tpreview\nT\tOST_Walls\tWorkset1\tARC-Curtain"));
        var row = preview.GetProperty("rows")[0];
        Assert.Equal("ready", row.GetProperty("status").GetString());
        // All 3 walls are on Workset1; the one held by another user is counted as owned, leaving 2
        // movable.
        Assert.Equal(3, row.GetProperty("total").GetInt32());
        Assert.Equal(2, row.GetProperty("movable").GetInt32());
        Assert.Equal(1, row.GetProperty("owned").GetInt32());
        // A preview changes nothing: the curtain wall is still on Workset1.
        Assert.Equal(new WorksetId(2), m.Curtain.WorksetId);

        // The page moves the scan's rows by the key and workset the scan gave them.
        var scanned = Json(ModelScan.Run(m.Ui, "C\tOST_Walls:Curtain")).GetProperty("elements")[0];
        // Built from the scan row, the key is "OST_Walls:Curtain", so only the curtain wall
        // qualifies for the move.
        var line = "T\t" + scanned.GetProperty("cat").GetString() + "\t" + scanned.GetProperty("workset").GetString() + "\tARC-Curtain";
        var applied = Json(WorksetMove.Run(m.Ui, "M\tapply\n" + line)).GetProperty("rows")[0];
        Assert.Equal("moved", applied.GetProperty("status").GetString());
        Assert.Equal(1, applied.GetProperty("moved").GetInt32());
        Assert.Equal(target.Id, m.Curtain.WorksetId);
        // The basic wall is also on Workset1 but falls outside the curtain key, so it stays.
        Assert.Equal(new WorksetId(2), m.Basic.WorksetId);
    }

    [Fact]
    public void WorksetMoveStatuses()
    {
        var m = Build("MoveStatuses");
        // Each row gets its own status, in request order. The first row misspells the category.
        // The second names a target workset that does not exist. The third names its source
        // workset in lower case and comes back empty.
        var rows = Json(WorksetMove.Run(m.Ui, "T\tOST_Wall\tWorkset1\tWorkset1\nT\tOST_Walls\tWorkset1\tNo such\nT\tOST_Doors\tworkset1\tWorkset1"))
            .GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString());
        Assert.Equal(new[] { "unknownCategory", "noTarget", "empty" }, rows);
        // An empty payload fails the whole request, not a single row.
        Assert.Equal("failed", Json(WorksetMove.Run(m.Ui, "")).GetProperty("reason").GetString());

        var plain = Build("MovePlain", workshared: false);
        // A model without worksharing is refused as a whole before any row is looked at.
        Assert.Equal("notWorkshared", Json(WorksetMove.Run(plain.Ui, "T\tOST_Walls\tWorkset1\tWorkset1")).GetProperty("reason").GetString());
    }

    [Fact]
    public void ViewColorPaintsAndClearPutsBackWhatWasThere()
    {
        var m = Build("Colour");
        // A solid fill pattern must exist for the reply's solid flag and for the surface pattern
        // checked below.
        var solid = new FillPatternElement(m.Doc, "<Solid fill>", true);
        var plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Level 1", m.Level);
        m.Ui.ActiveUIDocument!.ActiveView = plan;
        var blue = new Color(0, 0, 255);
        // An earlier blue line override on the basic wall, which clear has to put back afterwards.
        Model.Change(m.Doc, () => plan.SetElementOverrides(m.Basic.Id, new OverrideGraphicSettings().SetProjectionLineColor(blue)));

        // After the LANMETO-COLOR header, each E line gives a uid and red, green and blue values.
        // "gone" matches no element.
        var r = Json(ViewColor.Run(m.Ui, "LANMETO-COLOR\nE\t" + m.Basic.UniqueId + "\t255\t0\t0\nE\t" + m.Door.UniqueId + "\t0\t128\t255\nE\tgone"));
        // done counts only the two elements found; the unknown uid goes to missing.
        Assert.Equal(2, r.GetProperty("done").GetInt32());
        Assert.True(r.GetProperty("solid").GetBoolean());
        Assert.Equal("gone", r.GetProperty("missing")[0].GetString());
        var painted = plan.GetElementOverrides(m.Basic.Id);
        Assert.Equal((255, 0, 0), (painted.ProjectionLineColor.Red, painted.ProjectionLineColor.Green, painted.ProjectionLineColor.Blue));
        // Painting sets both the line colour and the solid surface pattern.
        Assert.Equal(solid.Id, painted.SurfaceForegroundPatternId);
        // The door's colour 0,128,255 is applied to the surface pattern colour too.
        Assert.Equal(128, plan.GetElementOverrides(m.Door.Id).SurfaceForegroundPatternColor.Green);

        // In clear mode the E lines carry only uids.
        r = Json(ViewColor.Run(m.Ui, "LANMETO-COLOR\nM\tclear\nE\t" + m.Basic.UniqueId + "\nE\t" + m.Door.UniqueId));
        Assert.Equal(2, r.GetProperty("restored").GetInt32());
        var back = plan.GetElementOverrides(m.Basic.Id);
        // Blue is the override from before the paint, so clear restores earlier overrides rather
        // than wiping them.
        Assert.Equal(255, back.ProjectionLineColor.Blue);
        // The surface colour the paint added is gone again.
        Assert.False(back.SurfaceForegroundPatternColor.IsValid);
        // The door had no overrides before, so after clear its line colour is unset.
        Assert.False(plan.GetElementOverrides(m.Door.Id).ProjectionLineColor.IsValid);
    }

    [Fact]
    public void ViewColorRefusesAViewWithoutOverrides()
    {
        var m = Build("ColourRefusal");
        // A rendering view takes no element overrides, so the whole request is refused.
        m.Ui.ActiveUIDocument!.ActiveView = new View(m.Doc, ViewType.Rendering, "Render 1");
        var r = Json(ViewColor.Run(m.Ui, "LANMETO-COLOR\nE\t" + m.Basic.UniqueId + "\t255\t0\t0"));
        Assert.Equal("badView", r.GetProperty("reason").GetString());
    }

    [Fact]
    public void ModelSelectSelectsReportsMissingAndZooms()
    {
        var m = Build("Select");
        var plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Level 1", m.Level);
        var uidoc = m.Ui.ActiveUIDocument!;
        uidoc.ActiveView = plan;

        // The LANMETO-SELECT header, then one E line per uid to select.
        var r = Json(ModelSelect.Run(m.Ui, "LANMETO-SELECT\nE\t" + m.Basic.UniqueId + "\nE\t" + m.Curtain.UniqueId + "\nE\tgone"));
        Assert.Equal(2, r.GetProperty("selected").GetInt32());
        Assert.Equal("gone", r.GetProperty("missing")[0].GetString());
        Assert.True(r.GetProperty("zoomed").GetBoolean());
        // The selection holds the found elements in payload order.
        Assert.Equal(new[] { m.Basic.Id, m.Curtain.Id }, uidoc.Selection.GetElementIds());
        var view = uidoc.GetOpenUIViews().Single();
        // The two walls span y 0..40; the zoom adds 15% of that on every side.
        Assert.Equal(-6, view.ZoomMin!.Y, 6);
        Assert.Equal(46, view.ZoomMax!.Y, 6);
    }

    [Fact]
    public void QuickSearchIndexesAndOpens()
    {
        var m = Build("Quick");
        var plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Level 1", m.Level);
        // A view template is not listed in the index.
        new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan template", null, isTemplate: true);
        new ViewSheet(m.Doc, "A101", "Plans");
        new ViewSchedule(m.Doc, "Door Schedule");
        // A title block revision schedule is also left out; only Door Schedule appears.
        new ViewSchedule(m.Doc, "Revisions", isTitleblockRevisionSchedule: true);
        new Room(m.Doc, m.Level, "101", "Office", new XYZ(1, 1, 0), 20);
        // Room 102 is built without a point or area, and the index lists only room 101.
        new Room(m.Doc, m.Level, "102", "Store");
        new RevitLinkInstance(m.Doc, new RevitLinkType(m.Doc, "Structure.rvt"));

        var items = Json(QuickSearch.Index(m.Ui)).GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("kind").GetString() + ":" + i.GetProperty("name").GetString() + ":" + i.GetProperty("detail").GetString()).ToList();
        // Items come grouped by kind in this order. A sheet's name is its number plus its name, a
        // view's detail is its view type and a room's detail is its level.
        Assert.Equal(new[] { "view:Level 1:FloorPlan", "sheet:A101 Plans:", "schedule:Door Schedule:", "room:101 Office:Level 1", "level:Level 1:", "grid:A:", "link:Structure.rvt:" }, items);

        var uidoc = m.Ui.ActiveUIDocument!;
        // A trailing newline after the uid is tolerated. Opening a view makes it the active view.
        Assert.Equal("view", Json(QuickSearch.Open(m.Ui, plan.UniqueId + "\n")).GetProperty("opened").GetString());
        Assert.Same(plan, uidoc.ActiveView);
        // An element that is not a view is selected and shown instead of opened.
        Assert.Equal("select", Json(QuickSearch.Open(m.Ui, m.Level.UniqueId)).GetProperty("opened").GetString());
        Assert.Equal(new[] { m.Level.Id }, uidoc.Selection.GetElementIds());
        Assert.Equal(new[] { m.Level.Id }, uidoc.ShownElements);
        Assert.Equal("notFound", Json(QuickSearch.Open(m.Ui, "")).GetProperty("reason").GetString());
    }

    [Fact]
    public void ModelRenamePreviewMarksEachRow()
    {
        var m = Build("RenamePreview");
        var l2 = new Level(m.Doc, "Level 2", 3);
        var plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan 1", m.Level);
        // Each N line gives kind, uid and new name. Renaming Level 1 is ready, and renaming the
        // plan to its own name is same. The pipe character is invalid. "level 2" clashes with
        // Level 2 despite the case. Level 2 to KAT 01 is blocked because the first row already
        // takes that name. A grid row carrying a level's uid is missing.
        var payload = string.Join("\n",
            "N\tlevel\t" + m.Level.UniqueId + "\tKAT 01",
            "N\tview\t" + plan.UniqueId + "\tPlan 1",
            "N\tview\t" + plan.UniqueId + "\tPlan|1",
            "N\tlevel\t" + m.Level.UniqueId + "\tlevel 2",
            "N\tlevel\t" + l2.UniqueId + "\tKAT 01",
            "N\tgrid\t" + l2.UniqueId + "\tA");
        var r = Json(ModelRename.Run(m.Ui, payload));
        Assert.Equal(new[] { "ready", "same", "invalid", "blocked", "blocked", "missing" },
            r.GetProperty("rows").EnumerateArray().Select(x => x.GetProperty("status").GetString()));
        // Without an M apply line the request only previews, so the level keeps its name.
        Assert.Equal("Level 1", m.Level.Name);
    }

    [Fact]
    public void ModelRenameAppliesEachKindItsOwnWay()
    {
        var m = Build("RenameApply");
        var plan = new ViewPlan(m.Doc, ViewType.FloorPlan, "Plan 1", m.Level);
        var sheet = new ViewSheet(m.Doc, "A101", "Plans");
        var room = new Room(m.Doc, m.Level, "101", "Office", new XYZ(1, 1, 0), 20);
        // M apply makes the N rows write.
        var payload = string.Join("\n", "M\tapply",
            "N\tview\t" + plan.UniqueId + "\tKAT 01 PLAN",
            "N\tsheet\t" + sheet.UniqueId + "\tM-101",
            "N\tlevel\t" + m.Level.UniqueId + "\tKAT 01",
            "N\troom\t" + room.UniqueId + "\tZ-101",
            "N\tworkset\tWorkset1\tARC");
        var r = Json(ModelRename.Run(m.Ui, payload));
        // All five rows were written, one of each kind.
        Assert.Equal(5, r.GetProperty("written").GetInt32());
        // A sheet row sets the sheet number and leaves the sheet name as it was.
        Assert.Equal(("KAT 01 PLAN", "M-101", "Plans", "KAT 01"), (plan.Name, sheet.SheetNumber, sheet.Name, m.Level.Name));
        // A room row likewise sets the number and keeps the name.
        Assert.Equal(("Z-101", "Office"), (room.Number, room.Name));
        // A workset row names the workset by its current name rather than a uid.
        Assert.Equal("ARC", m.Doc.GetWorksetTable().GetWorkset(m.Basic.WorksetId)!.Name);
    }
}
