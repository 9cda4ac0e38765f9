using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class ModelTests
{
    /// <summary>
    /// Parses a reply into its root JSON element for property reads.
    /// </summary>
    private static JsonElement Json(string reply) => JsonDocument.Parse(reply).RootElement;

    /// <summary>
    /// Maps each reply row's uid to its status. ToDictionary throws on a repeated uid, so this only
    /// suits replies that give each uid one row.
    /// </summary>
    private static Dictionary<string, string> Rows(JsonElement root) =>
        root.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("uid").GetString()!, r => r.GetProperty("status").GetString()!);

    // --- datum pins ---

    [Fact]
    public void PinStatusListsUnpinnedDatumsAndPinningPinsThem()
    {
        var (doc, ui) = Model.Project();
        var level = new Level(doc, "Level 1", 0);
        var pinnedLevel = new Level(doc, "Level 0", -3);
        var grid = new Grid(doc, "A", Line.CreateBound(XYZ.Zero, new XYZ(0, 10, 0)));
        var scope = new Element(doc, BuiltInCategory.OST_VolumeOfInterest, "Scope Box 1");
        // An unnamed reference plane, which the status list must leave out, unlike the named one
        // below.
        new ReferencePlane(doc, "", XYZ.Zero, XYZ.BasisX);
        var named = new ReferencePlane(doc, "Axis", XYZ.Zero, XYZ.BasisY);
        var cadType = new CADLinkType(doc, "site.dwg");
        // The true flag makes this the linked CAD instance; the import made next with false must
        // not be listed.
        var linked = new ImportInstance(doc, cadType, true);
        new ImportInstance(doc, cadType, false);
        // Pinned inside a transaction so that Level 0 starts pinned and drops out of the status
        // list.
        Model.Change(doc, () => pinnedLevel.Pinned = true);

        var status = Json(PinDatums.Status(ui));
        var items = status.GetProperty("items").EnumerateArray()
            .Select(i => (i.GetProperty("kind").GetString()!, i.GetProperty("uid").GetString()!)).ToList();
        // Only unpinned datums appear, grouped by kind in the order level, grid, scope box,
        // reference plane, CAD.
        Assert.Equal(new[]
        {
            ("level", level.UniqueId), ("grid", grid.UniqueId), ("scopeBox", scope.UniqueId),
            ("refPlane", named.UniqueId), ("cad", linked.UniqueId),
        }, items.ToArray());

        // Mixes \r\n and \n separators and names Level 1 twice. The reply counts 2 pins (Level 1
        // and the grid) and gives four rows: the repeat collapses into one row, the already pinned
        // level reports same and the unknown id reports notFound.
        var reply = Json(PinDatums.Run(ui, "X\t" + level.UniqueId + "\r\nX\t" + grid.UniqueId + "\nX\t" + pinnedLevel.UniqueId + "\nX\tnope\nX\t" + level.UniqueId));
        Assert.Equal(2, reply.GetProperty("pinned").GetInt32());
        var rows = Rows(reply);
        Assert.Equal(4, rows.Count);
        Assert.Equal("done", rows[level.UniqueId]);
        Assert.Equal("same", rows[pinnedLevel.UniqueId]);
        Assert.Equal("notFound", rows["nope"]);
        Assert.True(level.Pinned && grid.Pinned);
    }

    [Fact]
    public void PinningSkipsWhatAnotherUserOwnsAndNeedsRows()
    {
        var (doc, ui) = Model.Project();
        var level = new Level(doc, "Level 1", 0);
        // Worksharing must be on for the Edited by value to mark the level as held by another
        // user.
        doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
        new Parameter(level, "Edited by", StorageType.String, "someone", BuiltInParameter.EDITED_BY);

        // The owned row is skipped, so nothing is pinned and no change is committed to the
        // document.
        var reply = Json(PinDatums.Run(ui, "X\t" + level.UniqueId));
        Assert.Equal("owned", Rows(reply)[level.UniqueId]);
        Assert.False(level.Pinned);
        Assert.False(doc.IsModified);

        // An empty request has no rows and fails outright; a session with no open document answers
        // noDocument.
        Assert.Equal("failed", Json(PinDatums.Run(ui, "")).GetProperty("reason").GetString());
        var none = Json(PinDatums.Status(new UIApplication(new Autodesk.Revit.ApplicationServices.Application())));
        Assert.Equal("noDocument", none.GetProperty("reason").GetString());
    }

    // --- walls and warnings ---

    private static (Level Level, Wall A, Wall B, FamilyInstance Door) TwoWalls(Document doc)
    {
        // Two walls on the same 10 ft line along X, plus a door hosted by the second at x 5 ft.
        // This gives the warning and duplicate tests an overlapping pair where only one wall has
        // an insert.
        var level = new Level(doc, "Level 1", 0);
        var type = new WallType(doc, "Generic 200");
        var line = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
        var a = new Wall(doc, line, type, level.Id);
        var b = new Wall(doc, line, type, level.Id);
        var doorType = new FamilySymbol(doc, new Family(doc, "Door", BuiltInCategory.OST_Doors), "900");
        var door = new FamilyInstance(doc, doorType, new XYZ(5, 0, 0), b, level.Id);
        return (level, a, b, door);
    }

    [Fact]
    public void WarningsAreGroupedByDefinitionWithTheirElementsOnce()
    {
        var (doc, ui) = Model.Project();
        var (level, a, b, door) = TwoWalls(doc);
        var top = new Level(doc, "Level 2", 10);
        // Gives wall b a top constraint at Level 2, 10 ft above Level 1, so its reported height is
        // 10 × 304.8 = 3048 mm.
        new Parameter(b, "Top Constraint", StorageType.ElementId, top.Id, BuiltInParameter.WALL_HEIGHT_TYPE);
        var room = new Autodesk.Revit.DB.Architecture.Room(doc, level, "101", "Office", XYZ.Zero);
        // All three failures are posted in one transaction. Two share the WallsOverlap definition,
        // and the room failure names the room both as failing element and again among the
        // additional elements.
        Model.Change(doc, () =>
        {
            doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.WallsOverlap) { Description = "Walls overlap." }
                .SetFailingElements(new[] { a.Id, b.Id }));
            doc.PostFailure(new FailureMessage(BuiltInFailures.RoomFailures.RoomNotEnclosed) { Description = "Room is not enclosed." }
                .SetFailingElement(room.Id).SetAdditionalElements(new[] { b.Id, room.Id }));
            doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.WallsOverlap) { Description = "Walls overlap." }
                .SetFailingElements(new[] { b.Id, door.Id }));
        });

        var root = Json(WarningScan.Run(ui));

        // Three warnings in total, but each definition is listed once, in order of first use.
        Assert.Equal(3, root.GetProperty("total").GetInt32());
        Assert.Equal(new[] { "OverlapFailures.WallsOverlap", "RoomFailures.RoomNotEnclosed" },
            root.GetProperty("definitions").EnumerateArray().Select(d => d.GetProperty("name").GetString()).ToArray());
        var warnings = root.GetProperty("warnings").EnumerateArray().ToList();
        // Each warning's d is an index into the definitions list: overlap 0, room 1, overlap 0.
        Assert.Equal(new[] { 0, 1, 0 }, warnings.Select(w => w.GetProperty("d").GetInt32()).ToArray());
        Assert.Equal("Warning", warnings[0].GetProperty("s").GetString());
        // Element indices follow first appearance across warnings: a 0, b 1, room 2, door 3. The
        // room warning lists the room and then b; the room's second mention adds nothing, giving
        // [2,1].
        Assert.Equal(new[] { 2, 1 }, warnings[1].GetProperty("e").EnumerateArray().Select(e => e.GetInt32()).ToArray());
        var elements = root.GetProperty("elements").EnumerateArray().ToList();
        // Four elements in all, each listed once although b appears in every warning.
        Assert.Equal(4, elements.Count);
        Assert.Equal("OST_Walls", elements[1].GetProperty("bic").GetString());
        Assert.Equal("Level 1", elements[1].GetProperty("level").GetString());
        Assert.Equal("Generic 200", elements[1].GetProperty("type").GetString());
        var wall = elements[1].GetProperty("wall");
        // Wall data are in millimetres: the midpoint at 5 ft becomes 1524, and the door hosted in
        // b makes one insert.
        Assert.Equal("[1524,0,0]", wall.GetProperty("m").GetRawText());
        Assert.Equal(top.UniqueId, wall.GetProperty("top").GetString());
        Assert.Equal(3048, wall.GetProperty("height").GetDouble());
        Assert.Equal(1, wall.GetProperty("inserts").GetInt32());
        // Only walls carry the wall block, so the room entry has none.
        Assert.False(elements[2].TryGetProperty("wall", out _));
    }

    [Fact]
    public void DuplicateWallsPreviewDescribesTheClusterAndApplyKeepsTheKeeper()
    {
        var (doc, ui) = Model.Project();
        var (_, a, b, door) = TwoWalls(doc);

        // Preview with two groups that share wall b. The reply lists a, b and the door once each,
        // in first-seen order, and nothing is written.
        var preview = Json(DuplicateWalls.Run(ui, "M\tpreview\nG\t" + a.UniqueId + "\t" + b.UniqueId + "\nG\t" + b.UniqueId + "\t" + door.UniqueId));
        Assert.False(doc.IsModified);
        var walls = preview.GetProperty("walls").EnumerateArray().ToList();
        Assert.Equal(3, walls.Count);
        Assert.Equal("Level 1", walls[0].GetProperty("level").GetString());
        Assert.Empty(walls[0].GetProperty("insertList").EnumerateArray());
        // The door is b's only insert, reported by its type's UniqueId and its position in
        // millimetres (5 ft = 1524).
        var insert = Assert.Single(walls[1].GetProperty("insertList").EnumerateArray());
        Assert.Equal(door.Symbol.UniqueId, insert.GetProperty("type").GetString());
        Assert.Equal("[1524,0,0]", insert.GetProperty("p").GetRawText());
        // The door's id does not name a wall, so its entry reports exists false.
        Assert.False(walls[2].GetProperty("exists").GetBoolean());

        // Applies "delete b, keep a" twice. The first row removes b together with the door it
        // hosts, hence removed 2. The repeat finds b gone and reports missing.
        var reply = Json(DuplicateWalls.Run(ui, "M\tapply\r\nD\t" + b.UniqueId + "\t" + a.UniqueId + "\r\nD\t" + b.UniqueId + "\t" + a.UniqueId));
        Assert.Equal(2, reply.GetProperty("removed").GetInt32());
        Assert.Equal(new[] { "deleted", "missing" }, reply.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()).ToArray());
        Assert.Null(doc.GetElement(b.UniqueId));
        Assert.NotNull(doc.GetElement(a.UniqueId));
    }

    [Fact]
    public void DuplicateWallsRefusesAGoneKeeperAndWallsNamingEachOther()
    {
        var (doc, ui) = Model.Project();
        var (level, a, b, _) = TwoWalls(doc);
        var c = new Wall(doc, Line.CreateBound(XYZ.Zero, new XYZ(0, 10, 0)), a.WallType, level.Id);

        // Every row has an unusable keeper: a and b each keep the other, and c keeps an id that
        // does not exist. So all rows report keeperMissing and nothing is written.
        var reply = Json(DuplicateWalls.Run(ui, "M\tapply\nD\t" + a.UniqueId + "\t" + b.UniqueId + "\nD\t" + b.UniqueId + "\t" + a.UniqueId
            + "\nD\t" + c.UniqueId + "\tgone"));
        Assert.All(reply.GetProperty("rows").EnumerateArray(), r => Assert.Equal("keeperMissing", r.GetProperty("status").GetString()));
        Assert.False(doc.IsModified);

        // A mode line with no rows fails just as an empty request does.
        Assert.Equal("failed", Json(DuplicateWalls.Run(ui, "M\tapply")).GetProperty("reason").GetString());
        Assert.Equal("failed", Json(DuplicateWalls.Run(ui, "")).GetProperty("reason").GetString());
    }

    // --- clean-up ---

    private sealed record Unused(Document Doc, UIApplication Ui, WallType Spare, Family Family, FamilySymbol Symbol,
        View UsedTemplate, View SpareTemplate, ParameterFilterElement SpareFilter, Element Unplaced, Element Imported,
        View Loose, View Section);

    /// <summary>A workshared model with one used and one unused item of each kind the clean-up reads.</summary>
    private static Unused Cleanable()
    {
        var (doc, ui) = Model.Project();
        var level = new Level(doc, "Level 1", 0);
        // The Used type gets a wall below and Spare gets none, so only Spare is purgeable.
        var used = new WallType(doc, "Used");
        var spare = new WallType(doc, "Spare");
        new Wall(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), used, level.Id);
        var family = new Family(doc, "Chair", BuiltInCategory.OST_Furniture);
        var symbol = new FamilySymbol(doc, family, "Chair 1");
        var planType = new ViewFamilyType(doc, ViewFamily.FloorPlan, "Floor Plan");
        // Three templates: one assigned to the plan, one set as the floor plan type's default, and
        // one used by neither, so only the last counts as unused.
        var byView = new ViewPlan(doc, ViewType.FloorPlan, "T used", null, true);
        var byDefault = new ViewPlan(doc, ViewType.FloorPlan, "T default", null, true);
        var spareTemplate = new ViewPlan(doc, ViewType.FloorPlan, "T spare", null, true);
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", level);
        // The plan goes on the sheet, Active becomes the active view and Start the starting view.
        // That leaves Loose and the section as the only unused views; the schedule and the sheet
        // are not listed as views.
        var active = new ViewPlan(doc, ViewType.FloorPlan, "Active", level);
        var start = new ViewPlan(doc, ViewType.FloorPlan, "Start", level);
        var loose = new ViewPlan(doc, ViewType.FloorPlan, "Loose", level);
        var section = new View(doc, ViewType.Section, "Section 1");
        new ViewSchedule(doc, "Doors");
        var sheet = new ViewSheet(doc, "A101", "Plans");
        // A room with area 10 counts as placed; the one made without area or point is the unplaced
        // one.
        new Autodesk.Revit.DB.Architecture.Room(doc, level, "101", "Office", XYZ.Zero, 10);
        var unplaced = new Autodesk.Revit.DB.Architecture.Room(doc, level, "102", "Store");
        var cadType = new CADLinkType(doc, "site.dwg");
        // The non-linked import is owned by the Level 1 plan, and its scan detail reads Level 1.
        // The linked one made next is not listed.
        var imported = new ImportInstance(doc, cadType, false, plan.Id);
        new ImportInstance(doc, cadType, true);
        // Template links, the viewport, the starting view and both filters are set inside one
        // transaction. Only the Used filter is added to the plan, and the unused Spare filter is
        // returned for the tests.
        var spareFilter = Model.Change(doc, () =>
        {
            plan.ViewTemplateId = byView.Id;
            planType.DefaultTemplateId = byDefault.Id;
            Viewport.Create(doc, sheet.Id, plan.Id, XYZ.Zero);
            StartingViewSettings.GetStartingViewSettings(doc).ViewId = start.Id;
            var walls = new[] { new ElementId(BuiltInCategory.OST_Walls) };
            plan.AddFilter(ParameterFilterElement.Create(doc, "Used", walls).Id);
            return ParameterFilterElement.Create(doc, "Spare", walls);
        });
        ui.ActiveUIDocument!.ActiveView = active;
        // Worksharing creates the two named user worksets. The third, Empty, holds nothing and is
        // what the scan lists as ws:3.
        doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
        Model.Change(doc, () => Workset.Create(doc, "Empty"));
        return new Unused(doc, ui, spare, family, symbol, byView, spareTemplate, spareFilter, unplaced, imported, loose, section);
    }

    [Fact]
    public void CleanupScanListsTheUnusedItemsOfEachKind()
    {
        var m = Cleanable();

        var root = Json(ModelCleanup.Scan(m.Ui));

        var items = root.GetProperty("items").EnumerateArray().ToList();
        // The uids of one kind, in reply order.
        string[] Kind(string k) => items.Where(i => i.GetProperty("kind").GetString() == k).Select(i => i.GetProperty("uid").GetString()!).ToArray();
        Assert.Equal(new[] { m.Loose.UniqueId, m.Section.UniqueId }, Kind("view"));
        Assert.Equal(new[] { m.SpareTemplate.UniqueId }, Kind("template"));
        Assert.Equal(new[] { m.SpareFilter.UniqueId }, Kind("filter"));
        Assert.Equal(new[] { m.Unplaced.UniqueId }, Kind("room"));
        Assert.Equal(new[] { m.Imported.UniqueId }, Kind("cad"));
        Assert.Equal(new[] { "ws:3" }, Kind("workset"));
        // Checked with Contains because the purge list holds more than these two items; its total
        // is 4.
        Assert.Contains(m.Spare.UniqueId, Kind("purge"));
        Assert.Contains(m.Family.UniqueId, Kind("purge"));
        Assert.Equal("Level 1", items.Single(i => i.GetProperty("kind").GetString() == "cad").GetProperty("detail").GetString());
        Assert.Contains(items, i => i.GetProperty("detail").GetString() == "ViewFamilyType");
        // A room's name joins its number and name.
        Assert.Equal("102 Store", items.Single(i => i.GetProperty("kind").GetString() == "room").GetProperty("name").GetString());
        var totals = root.GetProperty("totals");
        Assert.Equal(4, totals.GetProperty("purge").GetInt32());
        Assert.Equal(1, totals.GetProperty("workset").GetInt32());
        // Every kind could be read, so the unread list is empty.
        Assert.Empty(root.GetProperty("unread").EnumerateArray());
    }

    [Fact]
    public void CleanupDeletesWhatIsStillUnusedAndAnswersPerRow()
    {
        var m = Cleanable();

        // Ten request lines. The loose view's uid carries a leading space that must be trimmed,
        // and the template is still in use. The symbol goes with its family on the first row, and
        // room none does not exist. ws:2 is not the empty workset. The bogus kind, the Y line and
        // the line without a uid are malformed.
        var root = Json(ModelCleanup.Run(m.Ui, "X\tpurge\t" + m.Family.UniqueId + "\nX\tpurge\t" + m.Symbol.UniqueId
            + "\r\nX\tview\t " + m.Loose.UniqueId + "\nX\ttemplate\t" + m.UsedTemplate.UniqueId + "\nX\troom\tnone"
            + "\nX\tworkset\tws:3\nX\tworkset\tws:2\nX\tbogus\t" + m.Section.UniqueId + "\nY\tview\t" + m.Section.UniqueId + "\nX\tview"));

        // Removed totals element deletions, 2 + 1 + 0 = 3. The family takes its symbol with it,
        // and the deleted workset adds nothing to the count.
        Assert.Equal(3, root.GetProperty("removed").GetInt32());
        var rows = root.GetProperty("rows").EnumerateArray().Select(r => (r.GetProperty("status").GetString()!, r.GetProperty("removed").GetInt32())).ToArray();
        // Seven rows for ten lines: the three malformed lines are dropped without a row. Items no
        // longer unused, or not unused, report changed and are kept.
        Assert.Equal(new[] { ("deleted", 2), ("gone", 0), ("deleted", 1), ("changed", 0), ("gone", 0), ("deleted", 0), ("changed", 0) }, rows);
        Assert.Null(m.Doc.GetElement(m.Family.UniqueId));
        Assert.Null(m.Doc.GetElement(m.Loose.UniqueId));
        Assert.NotNull(m.Doc.GetElement(m.Section.UniqueId));
        Assert.NotNull(m.Doc.GetElement(m.UsedTemplate.UniqueId));
        // Only the empty workset was removed; both worksets made by enabling worksharing remain.
        Assert.Equal(new[] { "Shared Levels and Grids", "Workset1" },
            new FilteredWorksetCollector(m.Doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).ToArray());
    }

    [Fact]
    public void CleanupSkipsWhatAnotherUserOwnsAndNeedsPicks()
    {
        var m = Cleanable();
        // The spare filter now reads as held by another user.
        new Parameter(m.SpareFilter, "Edited by", StorageType.String, "someone", BuiltInParameter.EDITED_BY);
        var empty = m.Doc.GetWorksetTable().GetWorkset(new WorksetId(3))!;
        empty.Owner = "someone";
        // The scan still lists the held workset but flags it as owned.
        Assert.True(Json(ModelCleanup.Scan(m.Ui)).GetProperty("items").EnumerateArray()
            .Single(i => i.GetProperty("uid").GetString() == "ws:3").GetProperty("owned").GetBoolean());

        var root = Json(ModelCleanup.Run(m.Ui, "X\tfilter\t" + m.SpareFilter.UniqueId + "\nX\tworkset\tws:3"));
        // The held filter is skipped and stays in the document.
        Assert.Equal("owned", Rows(root)[m.SpareFilter.UniqueId]);
        Assert.NotNull(m.Doc.GetElement(m.SpareFilter.UniqueId));
        // Revit refuses to delete a workset another user holds.
        Assert.Equal("failed", Rows(root)["ws:3"]);
        Assert.Contains(empty, new FilteredWorksetCollector(m.Doc));

        // The message has parts joined by " / ", and with no rows the second one reads Nothing to
        // delete.
        Assert.Equal("Nothing to delete.", Json(ModelCleanup.Run(m.Ui, "")).GetProperty("message").GetString()!.Split(" / ")[1]);
        var none = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Assert.Equal("noDocument", Json(ModelCleanup.Scan(none)).GetProperty("reason").GetString());
    }

    // --- model health ---

    [Fact]
    public void ModelHealthCountsWhatTheModelHolds()
    {
        var (doc, ui) = Model.Project("Tower");
        // Writing a 1234-byte file at the model's path gives fileBytes; the title gives central.
        doc.PathName = Path.Combine(Model.Home, "Tower.rvt");
        File.WriteAllBytes(doc.PathName, new byte[1234]);
        var (level, a, b, _) = TwoWalls(doc);
        // The in-place family. The door family made by TwoWalls is the single loadable family.
        new Family(doc, "Stair", BuiltInCategory.OST_Stairs, isInPlace: true);
        var cadType = new CADLinkType(doc, "site.dwg");
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", level);
        var template = new ViewPlan(doc, ViewType.FloorPlan, "Plan template", null, true);
        new ViewPlan(doc, ViewType.FloorPlan, "Spare template", null, true);
        var sheet = new ViewSheet(doc, "A101", "Plans");
        new ScheduleSheetInstance(doc, sheet, new ViewSchedule(doc, "Doors"));
        new ViewSchedule(doc, "Walls");
        // One import owned by the plan and one linked without an owner view: importedCad 1,
        // linkedCad 1 and cadIn3d 1.
        new ImportInstance(doc, cadType, false, plan.Id);
        new ImportInstance(doc, cadType, true);
        new ImageType(doc, "logo.png");
        // Group A has two placed instances and Group B none, giving 2 groups and 2 group types,
        // with Group B unused.
        var group = new ElementType(doc, BuiltInCategory.OST_IOSModelGroups, "Group A");
        new Element(doc, BuiltInCategory.OST_IOSModelGroups, "Group A").SetTypeIdOnCreate(group.Id);
        new Element(doc, BuiltInCategory.OST_IOSModelGroups, "Group A").SetTypeIdOnCreate(group.Id);
        new ElementType(doc, BuiltInCategory.OST_IOSModelGroups, "Group B");
        // Area 10 is a normal room, area 0 is placed but not enclosed, and 103 has no placement,
        // so rooms 3, roomsNotEnclosed 1 and roomsUnplaced 1.
        new Autodesk.Revit.DB.Architecture.Room(doc, level, "101", "Office", XYZ.Zero, 10);
        new Autodesk.Revit.DB.Architecture.Room(doc, level, "102", "Open", XYZ.Zero, 0);
        new Autodesk.Revit.DB.Architecture.Room(doc, level, "103", "Store");
        // Structure is loaded with a document and MEP has none, so one of two links is unloaded;
        // neither instance is pinned.
        var linked = new RevitLinkType(doc, "Structure.rvt");
        new RevitLinkInstance(doc, linked, new Document(doc.Application, "Structure"));
        new RevitLinkInstance(doc, new RevitLinkType(doc, "MEP.rvt"));
        // Pins the only level, gives the plan a template and places it on the sheet, so no view
        // lacks a template or a sheet.
        Model.Change(doc, () =>
        {
            plan.ViewTemplateId = template.Id;
            Viewport.Create(doc, sheet.Id, plan.Id, XYZ.Zero);
            level.Pinned = true;
            // The first description ends in a space yet is counted together with the third, so
            // texts are grouped after trimming and "Walls overlap." gets count 2.
            doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.WallsOverlap) { Description = "Walls overlap. " }.SetFailingElements(new[] { a.Id, b.Id }));
            doc.PostFailure(new FailureMessage(BuiltInFailures.RoomFailures.RoomNotEnclosed) { Description = "Room is not enclosed." });
            doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.WallsOverlap) { Description = "Walls overlap." }.SetFailingElements(new[] { b.Id }));
        });
        doc.EnableWorksharing("Shared Levels and Grids", "Workset1");

        var root = Json(ModelHealth.Run(ui));

        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal("Tower", root.GetProperty("central").GetString());
        Assert.Equal(1234, root.GetProperty("fileBytes").GetInt64());
        Assert.Equal(3, root.GetProperty("warnings").GetInt32());
        var top = root.GetProperty("warningTypes")[0];
        Assert.Equal(("Walls overlap.", 2), (top.GetProperty("text").GetString(), top.GetProperty("count").GetInt32()));
        var expected = new Dictionary<string, int>
        {
            ["inPlaceFamilies"] = 1, ["loadableFamilies"] = 1, ["importedCad"] = 1, ["linkedCad"] = 1, ["cadIn3d"] = 1,
            ["imageTypes"] = 1, ["modelGroups"] = 2, ["modelGroupTypes"] = 2, ["detailGroups"] = 0, ["rooms"] = 3,
            ["roomsUnplaced"] = 1, ["roomsNotEnclosed"] = 1, ["views"] = 1, ["viewsNotOnSheets"] = 0, ["viewTemplates"] = 2,
            ["unusedViewTemplates"] = 1, ["sheets"] = 1, ["viewsWithoutTemplate"] = 0, ["schedules"] = 2,
            ["schedulesNotOnSheets"] = 1, ["unpinnedLevels"] = 0, ["unpinnedLinks"] = 2, ["revitLinks"] = 2,
            ["revitLinksUnloaded"] = 1, ["worksets"] = 2,
        };
        // Reads each expected key from the reply as an integer and compares the whole set at once.
        Assert.Equal(expected, expected.ToDictionary(kv => kv.Key, kv => root.GetProperty(kv.Key).GetInt32()));
        Assert.Equal(1, root.GetProperty("templatesInUse")[0].GetProperty("views").GetInt32());
        // Three purgeable items in all, reported by type name; the names are sorted before
        // comparing.
        Assert.Equal(3, root.GetProperty("purgeable").GetInt32());
        Assert.Equal(new[] { "Family", "ImageType", "Model Groups" },
            root.GetProperty("purgeableByType").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order().ToArray());
    }

    [Fact]
    public void ModelHealthWithoutAProjectSaysNoDocument()
    {
        // A family document is not a project, so the reply carries noDocument in status and has no
        // ok field.
        var family = new Document(new Autodesk.Revit.ApplicationServices.Application(), "Chair", isFamilyDocument: true);
        var root = Json(ModelHealth.Run(new UIApplication(family)));
        Assert.Equal("noDocument", root.GetProperty("status").GetString());
        Assert.False(root.TryGetProperty("ok", out _));
    }
}
