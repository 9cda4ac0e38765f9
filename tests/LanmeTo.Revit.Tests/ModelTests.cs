using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class ModelTests
{
    private static JsonElement Json(string reply) => JsonDocument.Parse(reply).RootElement;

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
        new ReferencePlane(doc, "", XYZ.Zero, XYZ.BasisX);
        var named = new ReferencePlane(doc, "Axis", XYZ.Zero, XYZ.BasisY);
        var cadType = new CADLinkType(doc, "site.dwg");
        var linked = new ImportInstance(doc, cadType, true);
        new ImportInstance(doc, cadType, false);
        Model.Change(doc, () => pinnedLevel.Pinned = true);

        var status = Json(PinDatums.Status(ui));
        var items = status.GetProperty("items").EnumerateArray()
            .Select(i => (i.GetProperty("kind").GetString()!, i.GetProperty("uid").GetString()!)).ToList();
        Assert.Equal(new[]
        {
            ("level", level.UniqueId), ("grid", grid.UniqueId), ("scopeBox", scope.UniqueId),
            ("refPlane", named.UniqueId), ("cad", linked.UniqueId),
        }, items.ToArray());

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
        doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
        new Parameter(level, "Edited by", StorageType.String, "someone", BuiltInParameter.EDITED_BY);

        var reply = Json(PinDatums.Run(ui, "X\t" + level.UniqueId));
        Assert.Equal("owned", Rows(reply)[level.UniqueId]);
        Assert.False(level.Pinned);
        Assert.False(doc.IsModified);

        Assert.Equal("failed", Json(PinDatums.Run(ui, "")).GetProperty("reason").GetString());
        var none = Json(PinDatums.Status(new UIApplication(new Autodesk.Revit.ApplicationServices.Application())));
        Assert.Equal("noDocument", none.GetProperty("reason").GetString());
    }

    // --- walls and warnings ---

    private static (Level Level, Wall A, Wall B, FamilyInstance Door) TwoWalls(Document doc)
    {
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
        new Parameter(b, "Top Constraint", StorageType.ElementId, top.Id, BuiltInParameter.WALL_HEIGHT_TYPE);
        var room = new Autodesk.Revit.DB.Architecture.Room(doc, level, "101", "Office", XYZ.Zero);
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

        Assert.Equal(3, root.GetProperty("total").GetInt32());
        Assert.Equal(new[] { "OverlapFailures.WallsOverlap", "RoomFailures.RoomNotEnclosed" },
            root.GetProperty("definitions").EnumerateArray().Select(d => d.GetProperty("name").GetString()).ToArray());
        var warnings = root.GetProperty("warnings").EnumerateArray().ToList();
        Assert.Equal(new[] { 0, 1, 0 }, warnings.Select(w => w.GetProperty("d").GetInt32()).ToArray());
        Assert.Equal("Warning", warnings[0].GetProperty("s").GetString());
        Assert.Equal(new[] { 2, 1 }, warnings[1].GetProperty("e").EnumerateArray().Select(e => e.GetInt32()).ToArray());
        var elements = root.GetProperty("elements").EnumerateArray().ToList();
        Assert.Equal(4, elements.Count);
        Assert.Equal("OST_Walls", elements[1].GetProperty("bic").GetString());
        Assert.Equal("Level 1", elements[1].GetProperty("level").GetString());
        Assert.Equal("Generic 200", elements[1].GetProperty("type").GetString());
        var wall = elements[1].GetProperty("wall");
        Assert.Equal("[1524,0,0]", wall.GetProperty("m").GetRawText());
        Assert.Equal(top.UniqueId, wall.GetProperty("top").GetString());
        Assert.Equal(3048, wall.GetProperty("height").GetDouble());
        Assert.Equal(1, wall.GetProperty("inserts").GetInt32());
        Assert.False(elements[2].TryGetProperty("wall", out _));
    }

    [Fact]
    public void DuplicateWallsPreviewDescribesTheClusterAndApplyKeepsTheKeeper()
    {
        var (doc, ui) = Model.Project();
        var (_, a, b, door) = TwoWalls(doc);

        var preview = Json(DuplicateWalls.Run(ui, "M\tpreview\nG\t" + a.UniqueId + "\t" + b.UniqueId + "\nG\t" + b.UniqueId + "\t" + door.UniqueId));
        Assert.False(doc.IsModified);
        var walls = preview.GetProperty("walls").EnumerateArray().ToList();
        Assert.Equal(3, walls.Count);
        Assert.Equal("Level 1", walls[0].GetProperty("level").GetString());
        Assert.Empty(walls[0].GetProperty("insertList").EnumerateArray());
        var insert = Assert.Single(walls[1].GetProperty("insertList").EnumerateArray());
        Assert.Equal(door.Symbol.UniqueId, insert.GetProperty("type").GetString());
        Assert.Equal("[1524,0,0]", insert.GetProperty("p").GetRawText());
        Assert.False(walls[2].GetProperty("exists").GetBoolean());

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

        var reply = Json(DuplicateWalls.Run(ui, "M\tapply\nD\t" + a.UniqueId + "\t" + b.UniqueId + "\nD\t" + b.UniqueId + "\t" + a.UniqueId
            + "\nD\t" + c.UniqueId + "\tgone"));
        Assert.All(reply.GetProperty("rows").EnumerateArray(), r => Assert.Equal("keeperMissing", r.GetProperty("status").GetString()));
        Assert.False(doc.IsModified);

        Assert.Equal("failed", Json(DuplicateWalls.Run(ui, "M\tapply")).GetProperty("reason").GetString());
        Assert.Equal("failed", Json(DuplicateWalls.Run(ui, "")).GetProperty("reason").GetString());
    }
}
