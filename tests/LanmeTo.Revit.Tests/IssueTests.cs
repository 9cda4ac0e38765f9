using System.Text.Json;
using Autodesk.Revit.DB;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class IssueTests
{
    [Fact]
    public void VerifyReadsInstanceThenTypeValuesByUniqueIdAndGlobalId()
    {
        var (doc, ui) = Model.Project();
        var type = new ElementType(doc, BuiltInCategory.OST_Walls, "Generic 200");
        // The wall type carries both parameters. The reply must take Fire Rating from the type,
        // while the instance's own Comments wins over the type's.
        new Parameter(type, "Fire Rating", StorageType.String, "EI 60", BuiltInParameter.FIRE_RATING);
        new Parameter(type, "Comments", StorageType.String, "type comment");
        var byUid = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0, name: "Wall A");
        byUid.SetTypeIdOnCreate(type.Id);
        new Parameter(byUid, "Comments", StorageType.String, "instance comment");
        var byParam = Model.Box(doc, BuiltInCategory.OST_Doors, 1, 0, 0, name: "Door");
        string gid = IfcGuid.Compress(Guid.NewGuid());
        new Parameter(byParam, "IfcGUID", StorageType.String, gid, BuiltInParameter.IFC_GUID);
        var byExport = Model.Box(doc, BuiltInCategory.OST_Floors, 2, 0, 0, name: "Floor");
        // The floor has no IfcGUID parameter, so it can be matched only through the compressed
        // export GUID.
        string exported = IfcGuid.Compress(ExportUtils.GetExportId(doc, byExport.Id));

        var reply = IssueVerify.Run(ui, "LANMETO-VERIFY\nE\t" + byUid.UniqueId + "\nG\t" + gid + "\nG\t" + exported
            + "\nE\tmissing\nP\tComments\nP\tFire Rating");

        var root = JsonDocument.Parse(reply).RootElement;
        Assert.True(root.GetProperty("ok").GetBoolean());
        // Elements come back in request order, and the unknown id still gets a row with found
        // false.
        var items = root.GetProperty("elements").EnumerateArray().ToList();
        Assert.Equal("Wall A", items[0].GetProperty("name").GetString());
        Assert.Equal("Generic 200", items[0].GetProperty("typeName").GetString());
        Assert.Equal("Walls", items[0].GetProperty("category").GetString());
        Assert.Equal("instance comment", items[0].GetProperty("values").GetProperty("Comments").GetString());
        Assert.Equal("EI 60", items[0].GetProperty("values").GetProperty("Fire Rating").GetString());
        Assert.Equal("Door", items[1].GetProperty("name").GetString());
        // The door has no Comments value anywhere, so the key is present with a JSON null rather
        // than left out.
        Assert.Equal(JsonValueKind.Null, items[1].GetProperty("values").GetProperty("Comments").ValueKind);
        Assert.Equal("Floor", items[2].GetProperty("name").GetString());
        Assert.False(items[3].GetProperty("found").GetBoolean());
    }

    [Fact]
    public void VerifyWithoutTheHeaderFails()
    {
        var (_, ui) = Model.Project();
        // Without the header line the whole request fails rather than being read row by row.
        var root = JsonDocument.Parse(IssueVerify.Run(ui, "E\tx\nP\tMark")).RootElement;
        Assert.False(root.GetProperty("ok").GetBoolean());
        Assert.Equal("failed", root.GetProperty("reason").GetString());
    }
}
