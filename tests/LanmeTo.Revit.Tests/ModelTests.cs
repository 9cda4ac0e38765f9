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
}
