/*
 * Tests the family list, export, load and shared-parameter commands, and the system-type listing
 * and creation commands, on projects built by the test helpers. Families for loading come from a
 * second "Library" project: Rfa exports them there and writes the returned base64 bytes to disk.
 * FamilyWatch is hooked in where a test needs the messages sent during a load or parameter change.
 * Each test parses the command's JSON reply and checks both the reply and the model.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class FamilyTests
{
    private const double Ft = 304.8;
    /// <summary>
    /// Id of the shared parameter that FamilyParams adds and deletes.
    /// </summary>
    private const string Bep = "3c8e1f52-6d0b-4a7e-9f41-2b5d7c9e0a13";

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Two types, with any instances all of the first type, spaced 1 ft apart along X.
    /// </summary>
    private static Family Door(Document doc, string name, int instances = 0)
    {
        var family = new Family(doc, name, BuiltInCategory.OST_Doors);
        var a = new FamilySymbol(doc, family, "900 x 2100");
        new FamilySymbol(doc, family, "1000 x 2100");
        for (int i = 0; i < instances; i++) new FamilyInstance(doc, a, new XYZ(i, 0, 0));
        return family;
    }

    /// <summary>A family of a library model, exported by family-export and saved where pick-files would find it.</summary>
    private static string Rfa(string name)
    {
        // A separate project, so the exported family is not already in the project under test.
        var (lib, ui) = Model.Project("Library");
        var r = Parse(FamilyHarvest.Export(ui, Door(lib, name).UniqueId));
        // A fresh folder under Model.Home per call, so two families of one name never overwrite
        // each other.
        var dir = Directory.CreateDirectory(Path.Combine(Model.Home, "library", Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(dir, r.GetProperty("fileName").GetString()!);
        File.WriteAllBytes(path, Convert.FromBase64String(r.GetProperty("data").GetString()!));
        return path;
    }

    [Fact]
    public void FamilyListReportsEveryFamily()
    {
        var (doc, ui) = Model.Project();
        Door(doc, "Kapı", instances: 3);
        new Family(doc, "Merdiven", BuiltInCategory.OST_GenericModel, isInPlace: true);

        var r = Parse(FamilyHarvest.List(ui));

        var families = r.GetProperty("families");
        Assert.Equal(2, families.GetArrayLength());
        var door = families[0];
        Assert.Equal("Kapı", door.GetProperty("name").GetString());
        Assert.Equal("Doors", door.GetProperty("category").GetString());
        Assert.Equal("OST_Doors", door.GetProperty("bic").GetString());
        Assert.True(door.GetProperty("editable").GetBoolean());
        // Two types, and all three instances counted at family level.
        Assert.Equal(2, door.GetProperty("types").GetInt32());
        Assert.Equal(3, door.GetProperty("instances").GetInt32());
        // The in-place family reports inPlace and cannot be edited.
        Assert.True(families[1].GetProperty("inPlace").GetBoolean());
        Assert.False(families[1].GetProperty("editable").GetBoolean());
    }

    [Fact]
    public void FamilyExportShipsTheRfaAndLeavesNoTempFolder()
    {
        var (doc, ui) = Model.Project();
        var door = Door(doc, "Kapı 900/2100");
        var inPlace = new Family(doc, "Merdiven", BuiltInCategory.OST_GenericModel, isInPlace: true);
        var temp = Path.Combine(Path.GetTempPath(), "LanmeTo", "families");
        // The temp folder count is taken before the export to check that none stays behind.
        var before = Directory.Exists(temp) ? Directory.GetDirectories(temp).Length : 0;

        // The trailing newline after the id is trimmed.
        var r = Parse(FamilyHarvest.Export(ui, door.UniqueId + "\n"));

        Assert.True(r.GetProperty("ok").GetBoolean());
        // The "/" in the family name becomes "_" in the file name.
        Assert.Equal("Kapı 900_2100.rfa", r.GetProperty("fileName").GetString());
        Assert.Equal(r.GetProperty("size").GetInt64(), Convert.FromBase64String(r.GetProperty("data").GetString()!).Length);
        // The working folder is gone after the export, and the family document is closed.
        Assert.Equal(before, Directory.GetDirectories(temp).Length);
        Assert.Single(doc.Application.Documents);
        Assert.Equal("notEditable", Parse(FamilyHarvest.Export(ui, inPlace.UniqueId)).GetProperty("reason").GetString());
    }

    [Fact]
    public void FamilyLoadLoadsPickedFilesAndLeavesExistingOnes()
    {
        var (doc, ui) = Model.Project();
        var old = Door(doc, "Pencere");
        // Pencere is exported from the library though the project already has its own Pencere.
        string kapi = Rfa("Kapı"), pencere = Rfa("Pencere");

        // Mixes CRLF and LF endings, a missing file, and a path whose extension is not .rfa.
        var r = Parse(FamilyLoad.Run(ui, $"F\t{kapi}\r\nF\t{pencere}\nF\t{Path.Combine(Model.Home, "yok.rfa")}\nF\t{Path.ChangeExtension(kapi, ".txt")}"));

        Assert.Equal("familyLoad", r.GetProperty("type").GetString());
        // Only the newly loaded Kapı counts.
        Assert.Equal(1, r.GetProperty("loaded").GetInt32());
        var rows = r.GetProperty("rows");
        Assert.Equal(new[] { "loaded", "exists", "notFound", "badName" }, rows.EnumerateArray().Select(x => x.GetProperty("status").GetString()));
        var loaded = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "Kapı");
        Assert.Equal(loaded.UniqueId, rows[0].GetProperty("uniqueId").GetString());
        Assert.Equal(2, rows[0].GetProperty("types").GetInt32());
        // The existing family reports the project's own Pencere id.
        Assert.Equal(old.UniqueId, rows[1].GetProperty("uniqueId").GetString());

        // With the W 1 line, the same file is loaded over the existing family instead of being
        // left as exists.
        var again = Parse(FamilyLoad.Run(ui, $"W\t1\nF\t{pencere}"));
        Assert.Equal("reloaded", again.GetProperty("rows")[0].GetProperty("status").GetString());

        Assert.Equal("failed", Parse(FamilyLoad.Run(ui, "")).GetProperty("reason").GetString());
        var none = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Assert.Equal("noDocument", Parse(FamilyLoad.Run(none, $"F\t{kapi}")).GetProperty("reason").GetString());
    }

    [Fact]
    public void FamilyLoadOfABlockedFamilyFails()
    {
        var (doc, ui) = Model.Project();
        var sent = new List<string>();
        // Every message FamilyWatch sends lands in sent. The using disposes the watch at the end
        // of the test.
        using var watch = new FamilyWatch(new UIControlledApplication(doc.Application), sent.Add);
        watch.Configure("B\t1\nA\tOnaylı");

        var r = Parse(FamilyLoad.Run(ui, $"F\t{Rfa("Dolap")}"));

        // The load fails, no family enters the project and exactly one familyBlocked message is
        // sent.
        Assert.Equal("failed", r.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.Equal(0, r.GetProperty("loaded").GetInt32());
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Family)));
        Assert.Equal("familyBlocked", Parse(Assert.Single(sent)).GetProperty("type").GetString());
    }

    [Fact]
    public void FamilyParamsAddsAndDeletesTheSharedParameter()
    {
        var (doc, ui) = Model.Project();
        var door = Door(doc, "Kapı", instances: 1);
        var inPlace = new Family(doc, "Merdiven", BuiltInCategory.OST_GenericModel, isInPlace: true);
        // A set path that the add must leave as it found it.
        doc.Application.SharedParametersFilename = "/firm/bep.txt";
        var sent = new List<string>();
        using var watch = new FamilyWatch(new UIControlledApplication(doc.Application), sent.Add);
        // Mode and action lines, the shared parameter line for Bep named LMT_Sınıf, then the
        // editable door and the in-place family.
        string Payload(string mode, string action) =>
            $"M\t{mode}\nA\t{action}\nS\t{Bep}\tLMT_Sınıf\t\t\t0\nF\t{door.UniqueId}\nF\t{inPlace.UniqueId}";

        var preview = Parse(FamilyParams.Run(ui, Payload("preview", "add")));
        Assert.Equal(new[] { "ready", "notEditable" }, preview.GetProperty("rows").EnumerateArray().Select(x => x.GetProperty("status").GetString()));
        // Preview added the parameter to no door type.
        Assert.All(door.GetFamilySymbolIds(), id => Assert.Null(doc.GetElement(id)!.get_Parameter(Guid.Parse(Bep))));

        var apply = Parse(FamilyParams.Run(ui, Payload("apply", "add")));
        Assert.Equal("added", apply.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.Equal(1, apply.GetProperty("changed").GetInt32());
        // Every type of the door family now carries the parameter under its GUID, with the given
        // name.
        Assert.All(door.GetFamilySymbolIds(), id => Assert.Equal("LMT_Sınıf", doc.GetElement(id)!.get_Parameter(Guid.Parse(Bep))!.Definition.Name));
        Assert.Equal("/firm/bep.txt", doc.Application.SharedParametersFilename);
        // The add sends a message carrying reload true.
        Assert.Contains(sent, m => m.Contains("\"reload\":true"));
        // A second add finds the parameter already there.
        Assert.Equal("same", Parse(FamilyParams.Run(ui, Payload("apply", "add"))).GetProperty("rows")[0].GetProperty("status").GetString());

        var delete = Parse(FamilyParams.Run(ui, Payload("apply", "delete")));
        Assert.Equal("deleted", delete.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.All(door.GetFamilySymbolIds(), id => Assert.Null(doc.GetElement(id)!.get_Parameter(Guid.Parse(Bep))));

        // A GUID that does not parse refuses the whole run before any family is touched.
        Assert.Equal("badParameter", Parse(FamilyParams.Run(ui, "M\tapply\nS\tnot-a-guid\tX\nF\t" + door.UniqueId)).GetProperty("reason").GetString());
    }

    /// <summary>A basic wall type with a plaster / concrete / plaster structure, the concrete as core.</summary>
    private static WallType Wall(Document doc, string name)
    {
        // Layers of 20 + 160 + 20 = 200 mm. One shell layer on each side leaves the concrete as
        // the only core layer.
        var plaster = new Material(doc, "Sıva").Id;
        var concrete = new Material(doc, "Beton").Id;
        var type = new WallType(doc, name);
        new Parameter(type, "Fire Rating", StorageType.String, "", BuiltInParameter.FIRE_RATING);
        Model.Change(doc, () =>
        {
            var cs = CompoundStructure.CreateSimpleCompoundStructure(new[]
            {
                new CompoundStructureLayer(20 / Ft, MaterialFunctionAssignment.Finish1, plaster),
                new CompoundStructureLayer(160 / Ft, MaterialFunctionAssignment.Structure, concrete),
                new CompoundStructureLayer(20 / Ft, MaterialFunctionAssignment.Finish2, plaster),
            });
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, 1);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, 1);
            type.SetCompoundStructure(cs);
        });
        return type;
    }

    [Fact]
    public void SystemTypesListsHostTypesWithTheirLayers()
    {
        var (doc, ui) = Model.Project();
        Wall(doc, "Duvar 200");
        // A curtain wall type and a ceiling type, which the listing leaves out, so only two items
        // remain.
        new WallType(doc, "Cam", WallKind.Curtain);
        new FloorType(doc, "Döşeme 150", 150 / Ft);
        new CeilingType(doc, "Izgara");

        var items = Parse(SystemTypes.Run(ui)).GetProperty("items");

        Assert.Equal(2, items.GetArrayLength());
        var wall = items[0];
        Assert.Equal("walls", wall.GetProperty("category").GetString());
        Assert.Equal("Exterior", wall.GetProperty("function").GetString());
        // 20 + 160 + 20 = 200 mm.
        Assert.Equal(200, wall.GetProperty("thicknessMm").GetDouble());
        var layers = wall.GetProperty("layers");
        Assert.Equal("Finish1", layers[0].GetProperty("function").GetString());
        Assert.Equal("Sıva", layers[0].GetProperty("material").GetString());
        // Only the middle concrete layer is core.
        Assert.Equal(new[] { false, true, false }, layers.EnumerateArray().Select(l => l.GetProperty("core").GetBoolean()));
        Assert.Equal("floors", items[1].GetProperty("category").GetString());
        Assert.Equal(150, items[1].GetProperty("thicknessMm").GetDouble());
    }

    [Fact]
    public void SystemTypeCreateBuildsTheCatalogStructure()
    {
        var (doc, ui) = Model.Project();
        Wall(doc, "Duvar 200");
        // The K line gives category, name, function and a flag. Each L line gives layer function,
        // material, thickness in mm and a core flag. The P line carries the fire rating.
        const string payload = "K\twalls\tDuvar 250\tInterior\t0\nL\tFinish1\tAlçı\t20\t0\nL\tStructure\tBeton\t200\t1\nL\tInsulation\tTaş yünü\t30\t0\nP\t60 dk\tKatalog";

        var r = Parse(SystemTypeCreate.Run(ui, payload));

        Assert.Equal("created", r.GetProperty("result").GetString());
        // Beton already exists from the Wall helper, so only the two new materials are listed.
        Assert.Equal(new[] { "Alçı", "Taş yünü" }, r.GetProperty("materials").EnumerateArray().Select(m => m.GetString()));
        var type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Single(t => t.Name == "Duvar 250");
        Assert.Equal(WallFunction.Interior, type.Function);
        Assert.Equal("60 dk", type.get_Parameter(BuiltInParameter.FIRE_RATING)!.AsString());
        var cs = type.GetCompoundStructure()!;
        // 20 + 200 + 30 = 250 mm.
        Assert.Equal(250, Math.Round(cs.GetWidth() * Ft, 6));
        Assert.Equal((1, 1), (cs.GetFirstCoreLayerIndex(), cs.GetLastCoreLayerIndex()));
        Assert.Equal(new[] { "Alçı", "Beton", "Taş yünü" }, cs.GetLayers().Select(l => doc.GetElement(l.MaterialId)!.Name));

        // A name differing only in case with flag 0 finds the existing type and changes nothing.
        Assert.Equal("exists", Parse(SystemTypeCreate.Run(ui, payload.Replace("Duvar 250", "duvar 250"))).GetProperty("result").GetString());
        // With flag 1 and an empty function, the existing type is rebuilt to a single 100 mm
        // structure layer.
        var update = Parse(SystemTypeCreate.Run(ui, "K\twalls\tDuvar 250\t\t1\nL\tStructure\tBeton\t100\t1"));
        Assert.Equal("updated", update.GetProperty("result").GetString());
        Assert.Equal(100, Math.Round(type.GetCompoundStructure()!.GetWidth() * Ft, 6));
    }
}
