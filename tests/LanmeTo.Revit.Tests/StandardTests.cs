using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class StandardTests
{
    private static JsonElement Reply(string json) => JsonDocument.Parse(json).RootElement;

    // A title block family type, with its sheets placed the way the host has them.
    private static FamilySymbol TitleBlock(Document doc, string family, string type, double widthMm, double heightMm, int sheets)
    {
        var symbol = new FamilySymbol(doc, new Family(doc, family, BuiltInCategory.OST_TitleBlocks), type);
        for (int i = 0; i < sheets; i++)
        {
            var sheet = new ViewSheet(doc, family + type + i, "Sheet");
            var tb = new FamilyInstance(doc, symbol) { OwnerViewId = sheet.Id };
            new Parameter(tb, "Sheet Width", StorageType.Double, widthMm / 304.8, BuiltInParameter.SHEET_WIDTH);
            new Parameter(tb, "Sheet Height", StorageType.Double, heightMm / 304.8, BuiltInParameter.SHEET_HEIGHT);
        }
        return symbol;
    }

    [Fact]
    public void TitleBlocksAreListedWithSizeAndUse()
    {
        var (doc, ui) = Model.Project();
        TitleBlock(doc, "Antet", "A1", 841, 594, 2);
        TitleBlock(doc, "Antet", "A0", 1189, 841, 0);

        var r = Reply(TitleBlockStandard.Read(ui));

        Assert.True(r.GetProperty("ok").GetBoolean());
        var tbs = r.GetProperty("titleBlocks").EnumerateArray().ToList();
        Assert.Equal(["A0", "A1"], tbs.Select(t => t.GetProperty("type").GetString()));
        Assert.Equal((0, 0, 0), (tbs[0].GetProperty("widthMm").GetInt32(), tbs[0].GetProperty("heightMm").GetInt32(), tbs[0].GetProperty("used").GetInt32()));
        Assert.Equal((841, 594, 2), (tbs[1].GetProperty("widthMm").GetInt32(), tbs[1].GetProperty("heightMm").GetInt32(), tbs[1].GetProperty("used").GetInt32()));
    }

    // A model with a Walls subcategory and a DWG setup the host already keeps.
    private static (Document, UIApplication) DwgModel()
    {
        var (doc, ui) = Model.Project();
        Model.Change(doc, () => doc.Settings.Categories.NewSubcategory(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls)!, "Common Edges"));
        new ExportDWGSettings(doc, "Ofis DWG", active: true);
        return (doc, ui);
    }

    [Fact]
    public void DwgSetupLayersAreRead()
    {
        var (_, ui) = DwgModel();

        var r = Reply(DwgStandard.Read(ui, "ofis dwg"));

        Assert.True(r.GetProperty("exists").GetBoolean());
        Assert.True(r.GetProperty("setups")[0].GetProperty("active").GetBoolean());
        Assert.Equal("IndexColors", r.GetProperty("colors").GetString());
        var edges = r.GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("subcategory").GetString() == "Common Edges");
        Assert.Equal(("Walls", "Default", "Walls"), (edges.GetProperty("category").GetString(), edges.GetProperty("special").GetString(), edges.GetProperty("layer").GetString()));
    }

    [Fact]
    public void DwgStandardSetsLayersAndReportsMissingRows()
    {
        var (doc, ui) = DwgModel();

        var r = Reply(DwgStandard.Apply(ui, "N\tOfis DWG\nC\tTrueColor\nL\tWalls\t\tDefault\tA-WALL\t1\tA-WALL-CUT\t2\nL\tWalls\tCommon Edges\tDefault\tWalls\tx\tWalls\t\nL\tNope\t\tDefault\tX\t1\tX\t1"));

        Assert.Equal((1, 1, 1), (r.GetProperty("updated").GetInt32(), r.GetProperty("same").GetInt32(), r.GetProperty("missingCount").GetInt32()));
        var options = new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>().Single().GetDWGExportOptions();
        Assert.Equal(ExportColorMode.TrueColor, options.Colors);
        var walls = options.GetExportLayerTable()[new ExportLayerKey("Walls", "", SpecialType.Default)];
        Assert.Equal(("A-WALL", 1, "A-WALL-CUT", 2), (walls.LayerName, walls.ColorNumber, walls.CutLayerName, walls.CutColorNumber));

        r = Reply(DwgStandard.Apply(ui, "N\tYeni"));
        Assert.True(r.GetProperty("created").GetBoolean());
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Count());
    }

    private static List<JsonElement> Rows(JsonElement r) => r.GetProperty("rows").EnumerateArray().ToList();

    [Fact]
    public void FiltersAreReadWithCategoriesAndRuleTree()
    {
        var (doc, ui) = Model.Project();
        var fire = new SharedParameterElement(doc, "Yangın", Guid.NewGuid());
        Model.Change(doc, () => ParameterFilterElement.Create(doc, "Fire walls",
            [new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Doors)],
            new LogicalAndFilter(new ElementFilter[]
            {
                new ElementParameterFilter(ParameterFilterRuleFactory.CreateContainsRule(new ElementId(BuiltInParameter.FIRE_RATING), "60")),
                new LogicalOrFilter(new ElementFilter[]
                {
                    new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(fire.Id, 2)),
                    new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasNoValueParameterRule(fire.Id)),
                }),
            })));

        var f = Reply(ViewFilterStandard.Read(ui)).GetProperty("filters")[0];

        Assert.Equal(["OST_Doors", "OST_Walls"], f.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));
        var root = f.GetProperty("root");
        Assert.Equal("and", root.GetProperty("kind").GetString());
        var rule = root.GetProperty("items")[0];
        Assert.Equal(("bip:FIRE_RATING", "Fire Rating", "contains", "60"), (rule.GetProperty("param").GetString(), rule.GetProperty("paramLabel").GetString(), rule.GetProperty("op").GetString(), rule.GetProperty("text").GetString()));
        var or = root.GetProperty("items")[1].GetProperty("items");
        Assert.Equal(("guid:" + fire.GuidValue.ToString("D"), "notEquals", "integer"), (or[0].GetProperty("param").GetString(), or[0].GetProperty("op").GetString(), or[0].GetProperty("value").GetString()));
        Assert.Equal("hasNoValue", or[1].GetProperty("op").GetString());
    }

    [Fact]
    public void FilterStandardCreatesUpdatesAndReportsMissingParameters()
    {
        var (doc, ui) = Model.Project();
        Model.Change(doc, () => ParameterFilterElement.Create(doc, "ROOMS ONLY", [new ElementId(BuiltInCategory.OST_Walls)]));
        const string standard = "M\tapply\nU\t1\nF\tFire walls\tOST_Walls,OST_Doors\nN\t0\tand\nR\t1\tbip:FIRE_RATING\tcontains\tstring\t60\nR\t1\tbip:WALL_BASE_OFFSET\tgreater\tdouble\t0.5\nF\tRooms only\tOST_Rooms\nF\tKeynotes\tOST_Walls\nR\t0\tname:Anahtar\tequals\tstring\tK1";

        var r = Reply(ViewFilterStandard.Apply(ui, standard));

        Assert.Equal(2, r.GetProperty("changed").GetInt32());
        Assert.Equal(["created", "updated", "noParameter"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        Assert.Equal("categories", Rows(r)[1].GetProperty("diff")[0].GetString());
        Assert.Equal("name:Anahtar", Rows(r)[2].GetProperty("message").GetString());
        var rooms = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().Single(f => f.Name == "ROOMS ONLY");
        Assert.Equal([new ElementId(BuiltInCategory.OST_Rooms)], rooms.GetCategories());

        // The standard applied again finds the filters it wrote the same.
        r = Reply(ViewFilterStandard.Apply(ui, standard.Replace("M\tapply", "M\tpreview")));
        Assert.Equal(["same", "same", "noParameter"], Rows(r).Select(x => x.GetProperty("status").GetString()));
    }

    [Fact]
    public void BrokenFilterPayloadsWriteNothing()
    {
        var (doc, ui) = Model.Project();

        Assert.Equal("badPayload", Reply(ViewFilterStandard.Apply(ui, "M\tapply\nF\tA\tOST_Walls\nR\t2\tbip:FIRE_RATING\tequals\tstring\tx")).GetProperty("reason").GetString());
        // An unknown operator fails the whole run, and the filter made before it is rolled back.
        var r = Reply(ViewFilterStandard.Apply(ui, "M\tapply\nF\tA\tOST_Walls\nF\tB\tOST_Walls\nR\t0\tbip:FIRE_RATING\tlike\tstring\tx"));
        Assert.Equal("failed", r.GetProperty("reason").GetString());
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)));
    }
}
