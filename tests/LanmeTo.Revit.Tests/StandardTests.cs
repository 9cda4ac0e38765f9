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
}
