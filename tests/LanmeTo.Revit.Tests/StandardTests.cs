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
}
