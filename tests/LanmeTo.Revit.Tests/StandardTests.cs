/*
 * Checks the office-standard commands for title blocks, DWG export layers, view filters, view
 * templates, text types, line styles and dimension types. Each command reads the model into JSON
 * or writes it back from a tab-separated payload. Builders such as TitleBlock, DwgModel, Office
 * and Styled prepare a project, and the tests compare Read output, per-row Apply statuses and the
 * model state afterwards. Rows match existing items by name; where a run is meant to update such
 * items it also sends U 1. VtLines turns a template from Read back into Apply lines, which lets
 * one template travel from one model into another and be compared field by field.
 */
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
        // With sheets set to 0 no instance exists, so the type has no size to report and reads as
        // 0 × 0.
        for (int i = 0; i < sheets; i++)
        {
            var sheet = new ViewSheet(doc, family + type + i, "Sheet");
            var tb = new FamilyInstance(doc, symbol) { OwnerViewId = sheet.Id };
            // Sizes are stored in feet: 841 mm becomes 841 / 304.8 ≈ 2.759 ft, and Read turns it
            // back into whole millimetres.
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
        // Types come back sorted by name, so A0 precedes A1 even though it was made second.
        Assert.Equal(["A0", "A1"], tbs.Select(t => t.GetProperty("type").GetString()));
        Assert.Equal((0, 0, 0), (tbs[0].GetProperty("widthMm").GetInt32(), tbs[0].GetProperty("heightMm").GetInt32(), tbs[0].GetProperty("used").GetInt32()));
        Assert.Equal((841, 594, 2), (tbs[1].GetProperty("widthMm").GetInt32(), tbs[1].GetProperty("heightMm").GetInt32(), tbs[1].GetProperty("used").GetInt32()));
    }

    // A model with a Walls subcategory and a DWG setup the host already keeps.
    private static (Document, UIApplication) DwgModel()
    {
        var (doc, ui) = Model.Project();
        // The subcategory gives the Walls category a second layer row of its own.
        Model.Change(doc, () => doc.Settings.Categories.NewSubcategory(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls)!, "Common Edges"));
        // Created active, so Read reports this setup with active true.
        new ExportDWGSettings(doc, "Ofis DWG", active: true);
        return (doc, ui);
    }

    [Fact]
    public void DwgSetupLayersAreRead()
    {
        var (_, ui) = DwgModel();

        // The setup name is matched ignoring case: "ofis dwg" finds "Ofis DWG".
        var r = Reply(DwgStandard.Read(ui, "ofis dwg"));

        Assert.True(r.GetProperty("exists").GetBoolean());
        Assert.True(r.GetProperty("setups")[0].GetProperty("active").GetBoolean());
        Assert.Equal("IndexColors", r.GetProperty("colors").GetString());
        var edges = r.GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("subcategory").GetString() == "Common Edges");
        // The subcategory row carries its parent's layer name Walls and the special type Default.
        Assert.Equal(("Walls", "Default", "Walls"), (edges.GetProperty("category").GetString(), edges.GetProperty("special").GetString(), edges.GetProperty("layer").GetString()));
    }

    [Fact]
    public void DwgStandardSetsLayersAndReportsMissingRows()
    {
        var (doc, ui) = DwgModel();

        // N names the setup, C sets the colour mode, and L rows give category, subcategory,
        // special type, layer, colour, cut layer and cut colour. The Walls row changes names and
        // colours and is updated. The Common Edges row keeps layer names Walls and counts as same.
        // Nope is not a category, so it is missing.
        var r = Reply(DwgStandard.Apply(ui, "N\tOfis DWG\nC\tTrueColor\nL\tWalls\t\tDefault\tA-WALL\t1\tA-WALL-CUT\t2\nL\tWalls\tCommon Edges\tDefault\tWalls\tx\tWalls\t\nL\tNope\t\tDefault\tX\t1\tX\t1"));

        Assert.Equal((1, 1, 1), (r.GetProperty("updated").GetInt32(), r.GetProperty("same").GetInt32(), r.GetProperty("missingCount").GetInt32()));
        var options = new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>().Single().GetDWGExportOptions();
        Assert.Equal(ExportColorMode.TrueColor, options.Colors);
        // The layer table key is category, subcategory (empty for the category itself) and special
        // type.
        var walls = options.GetExportLayerTable()[new ExportLayerKey("Walls", "", SpecialType.Default)];
        Assert.Equal(("A-WALL", 1, "A-WALL-CUT", 2), (walls.LayerName, walls.ColorNumber, walls.CutLayerName, walls.CutColorNumber));

        // A setup name not found in the model is created, which gives two setups.
        r = Reply(DwgStandard.Apply(ui, "N\tYeni"));
        Assert.True(r.GetProperty("created").GetBoolean());
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Count());
    }

    private static List<JsonElement> Rows(JsonElement r) => r.GetProperty("rows").EnumerateArray().ToList();

    [Fact]
    public void FiltersAreReadWithCategoriesAndRuleTree()
    {
        var (doc, ui) = Model.Project();
        // A shared parameter lets a rule refer to a parameter by GUID rather than by built-in id.
        var fire = new SharedParameterElement(doc, "Yangın", Guid.NewGuid());
        // Builds an AND of a contains rule on fire rating with an OR of not-equals and
        // has-no-value rules on the shared parameter.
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

        // Categories are written as built-in category names in sorted order, not in the order
        // given.
        Assert.Equal(["OST_Doors", "OST_Walls"], f.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));
        var root = f.GetProperty("root");
        Assert.Equal("and", root.GetProperty("kind").GetString());
        var rule = root.GetProperty("items")[0];
        // A built-in parameter is encoded as bip: plus its enum name, with the display name in
        // paramLabel.
        Assert.Equal(("bip:FIRE_RATING", "Fire Rating", "contains", "60"), (rule.GetProperty("param").GetString(), rule.GetProperty("paramLabel").GetString(), rule.GetProperty("op").GetString(), rule.GetProperty("text").GetString()));
        var or = root.GetProperty("items")[1].GetProperty("items");
        // A shared parameter is encoded as guid: plus the GUID in D format.
        Assert.Equal(("guid:" + fire.GuidValue.ToString("D"), "notEquals", "integer"), (or[0].GetProperty("param").GetString(), or[0].GetProperty("op").GetString(), or[0].GetProperty("value").GetString()));
        Assert.Equal("hasNoValue", or[1].GetProperty("op").GetString());
    }

    [Fact]
    public void FilterStandardCreatesUpdatesAndReportsMissingParameters()
    {
        var (doc, ui) = Model.Project();
        // The existing filter ROOMS ONLY is matched by the Rooms only row ignoring case, and its
        // categories change from Walls to Rooms.
        Model.Change(doc, () => ParameterFilterElement.Create(doc, "ROOMS ONLY", [new ElementId(BuiltInCategory.OST_Walls)]));
        // F gives a filter name and comma-separated categories. N takes a parent group index and a
        // kind, and opens group 1 under root 0. R gives a group index, parameter, operator,
        // storage type and value. Keynotes refers to a parameter the model lacks.
        const string standard = "M\tapply\nU\t1\nF\tFire walls\tOST_Walls,OST_Doors\nN\t0\tand\nR\t1\tbip:FIRE_RATING\tcontains\tstring\t60\nR\t1\tbip:WALL_BASE_OFFSET\tgreater\tdouble\t0.5\nF\tRooms only\tOST_Rooms\nF\tKeynotes\tOST_Walls\nR\t0\tname:Anahtar\tequals\tstring\tK1";

        var r = Reply(ViewFilterStandard.Apply(ui, standard));

        // changed counts the created and updated rows; the noParameter row writes nothing.
        Assert.Equal(2, r.GetProperty("changed").GetInt32());
        Assert.Equal(["created", "updated", "noParameter"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        // diff names the fields that changed, here only categories.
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

        // R 2 points at a group the filter does not have, so the payload is rejected before
        // anything is written.
        Assert.Equal("badPayload", Reply(ViewFilterStandard.Apply(ui, "M\tapply\nF\tA\tOST_Walls\nR\t2\tbip:FIRE_RATING\tequals\tstring\tx")).GetProperty("reason").GetString());
        // An unknown operator fails the whole run, and the filter made before it is rolled back.
        var r = Reply(ViewFilterStandard.Apply(ui, "M\tapply\nF\tA\tOST_Walls\nF\tB\tOST_Walls\nR\t0\tbip:FIRE_RATING\tlike\tstring\tx"));
        Assert.Equal("failed", r.GetProperty("reason").GetString());
        // Neither run left a filter behind.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)));
    }

    // An office model: levels, patterns, a phase filter, a view filter, a Walls subcategory and a
    // floor plan to make templates from; with a template when asked.
    private static (Document, UIApplication) Office(string title, bool withTemplate)
    {
        var (doc, ui) = Model.Project(title);
        var l1 = new Level(doc, "L1", 0);
        new Level(doc, "L2", 10);
        var dash = new LinePatternElement(doc, "Dash");
        var hatch = new FillPatternElement(doc, "Crosshatch", FillPatternTarget.Model);
        var phase = new PhaseFilter(doc, "Show All");
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", l1);
        // The plan has an empty phase filter, unlike the template built below.
        new Parameter(plan, "Phase Filter", StorageType.ElementId, null, BuiltInParameter.VIEW_PHASE_FILTER);
        var cats = doc.Settings.Categories;
        var (filter, edges) = Model.Change(doc, () => (
            ParameterFilterElement.Create(doc, "Demolished", [new ElementId(BuiltInCategory.OST_Walls)]),
            cats.NewSubcategory(cats.get_Item(BuiltInCategory.OST_Walls)!, "Common Edges")));
        // Without a template the model still has the same levels, patterns, filter and
        // subcategory, so a template read elsewhere can find its references by name.
        if (!withTemplate) return (doc, ui);

        var t = new ViewPlan(doc, ViewType.FloorPlan, "A-Plan 1-50", null, isTemplate: true);
        new Parameter(t, "Phase Filter", StorageType.ElementId, phase.Id, BuiltInParameter.VIEW_PHASE_FILTER);
        new ViewSchedule(doc, "Door schedule", isTemplate: true);
        Model.Change(doc, () =>
        {
            t.Scale = 50;
            t.DetailLevel = ViewDetailLevel.Fine;
            t.DisplayStyle = DisplayStyle.Shading;
            var range = t.GetViewRange();
            // Top at the level above, cut 4 ft above the view's own level, and depth at L1; Read
            // reports these as above, current with offset 4, and level:L1.
            range.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.LevelAbove);
            range.SetOffset(PlanViewPlane.CutPlane, 4);
            range.SetLevelId(PlanViewPlane.ViewDepthPlane, l1.Id);
            t.SetViewRange(range);
            t.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Furniture), true);
            t.SetCategoryHidden(edges.Id, true);
            t.SetCategoryOverrides(new ElementId(BuiltInCategory.OST_Walls), new OverrideGraphicSettings()
                .SetProjectionLineColor(new Color(255, 0, 0)).SetProjectionLineWeight(5).SetProjectionLinePatternId(dash.Id)
                .SetSurfaceForegroundPatternId(hatch.Id).SetHalftone(true));
            t.AddFilter(filter.Id);
            // The filter is added but disabled, so Read reports visible true and enabled false.
            t.SetIsFilterEnabled(filter.Id, false);
            t.SetFilterOverrides(filter.Id, new OverrideGraphicSettings().SetCutLinePatternId(LinePatternElement.GetSolidPatternId()));
            // The phase filter is left outside the template's control and appears in uncontrolled.
            t.SetNonControlledTemplateParameterIds([new ElementId(BuiltInParameter.VIEW_PHASE_FILTER)]);
        });
        return (doc, ui);
    }

    // The vt-apply lines the page writes for a template that vt-read gave.
    private static string VtLines(JsonElement t)
    {
        // String fields are taken as they are; numbers and other kinds are taken as raw JSON text,
        // so scale 50 becomes "50".
        string P(string name) => t.GetProperty(name).ValueKind == JsonValueKind.String ? t.GetProperty(name).GetString()! : t.GetProperty(name).GetRawText();
        // T row order: name, view type, scale, detail level, discipline, display style and phase
        // filter.
        var lines = new List<string> { string.Join("\t", "T", P("name"), P("viewType"), P("scale"), P("detailLevel"), P("discipline"), P("displayStyle"), P("phaseFilter")) };
        // A V row is written only when Read gave a view range object; each of the four planes adds
        // a level and an offset.
        if (t.GetProperty("viewRange").ValueKind == JsonValueKind.Object)
            lines.Add("V\t" + string.Join("\t", new[] { "top", "cut", "bottom", "depth" }.Select(k => t.GetProperty("viewRange").GetProperty(k))
                .Select(x => x.GetProperty("level").GetString() + "\t" + x.GetProperty("offset").GetRawText())));
        foreach (var c in t.GetProperty("categories").EnumerateArray())
            lines.Add($"C\t{c.GetProperty("cat").GetString()}\t{(c.GetProperty("hidden").GetBoolean() ? 1 : 0)}\t{c.GetProperty("ovr").GetString()}");
        foreach (var f in t.GetProperty("filters").EnumerateArray())
            lines.Add($"F\t{f.GetProperty("name").GetString()}\t{(f.GetProperty("visible").GetBoolean() ? 1 : 0)}\t{(f.GetProperty("enabled").GetBoolean() ? 1 : 0)}\t{f.GetProperty("ovr").GetString()}");
        // The X row is always written, even when no parameter is uncontrolled.
        lines.Add("X\t" + string.Join(",", t.GetProperty("uncontrolled").EnumerateArray().Select(x => x.GetString())));
        return string.Join("\n", lines);
    }

    [Fact]
    public void TemplatesAreReadInTheirEncoding()
    {
        var (_, ui) = Office("Ofis", withTemplate: true);

        // The schedule template is listed second with unsupported set to viewType.
        var templates = Reply(ViewTemplateStandard.Read(ui)).GetProperty("templates");

        var t = templates[0];
        Assert.Equal(("A-Plan 1-50", 50, "Fine", "Shading", "Show All"), (t.GetProperty("name").GetString(), t.GetProperty("scale").GetInt32(),
            t.GetProperty("detailLevel").GetString(), t.GetProperty("displayStyle").GetString(), t.GetProperty("phaseFilter").GetString()));
        var range = t.GetProperty("viewRange");
        Assert.Equal(("above", "current", 4.0, "level:L1"), (range.GetProperty("top").GetProperty("level").GetString(),
            range.GetProperty("cut").GetProperty("level").GetString(), range.GetProperty("cut").GetProperty("offset").GetDouble(), range.GetProperty("depth").GetProperty("level").GetString()));
        // Each category is written as name, hidden flag and overrides. Overrides are ;-separated
        // key=value pairs, and a subcategory is named parent/child.
        Assert.Equal(["OST_Furniture=True:", "OST_Walls=False:pc=#ff0000;pw=5;pp=Dash;sfp=Crosshatch%40m;ht=1", "OST_Walls/Common Edges=True:"],
            t.GetProperty("categories").EnumerateArray().Select(c => $"{c.GetProperty("cat").GetString()}={c.GetProperty("hidden").GetBoolean()}:{c.GetProperty("ovr").GetString()}"));
        var f = t.GetProperty("filters")[0];
        // The filter's solid cut pattern is written by name as Solid.
        Assert.Equal(("Demolished", true, false, "cp=Solid"), (f.GetProperty("name").GetString(), f.GetProperty("visible").GetBoolean(), f.GetProperty("enabled").GetBoolean(), f.GetProperty("ovr").GetString()));
        Assert.Equal("VIEW_PHASE_FILTER", t.GetProperty("uncontrolled")[0].GetString());
        Assert.Equal("viewType", templates[1].GetProperty("unsupported").GetString());
    }

    [Fact]
    public void TemplateStandardRoundTripsIntoAnotherModel()
    {
        var (_, office) = Office("Ofis", withTemplate: true);
        // This project has the same supporting elements as the office model but no template of its
        // own.
        var (doc, ui) = Office("Proje", withTemplate: false);
        var read = Reply(ViewTemplateStandard.Read(office)).GetProperty("templates")[0];

        var r = Reply(ViewTemplateStandard.Apply(ui, "M\tapply\n" + VtLines(read)));

        Assert.Equal("created", Rows(r)[0].GetProperty("status").GetString());
        var made = Reply(ViewTemplateStandard.Read(ui)).GetProperty("templates")[0];
        // The written template reads back as exactly the same JSON as the source.
        Assert.Equal(read.GetRawText(), made.GetRawText());
        // Creating the template leaves the ordinary plan and its name as they were.
        Assert.Equal("Level 1", new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => !v.IsTemplate).Name);
        r = Reply(ViewTemplateStandard.Apply(ui, "M\tapply\nU\t1\n" + VtLines(made)));
        // With U 1 the template is found unchanged, so nothing is counted.
        Assert.Equal(("same", 0), (Rows(r)[0].GetProperty("status").GetString(), r.GetProperty("changed").GetInt32()));
    }

    [Fact]
    public void TemplateRowsThatCannotBeWrittenSayWhy()
    {
        var (doc, ui) = Office("Proje", withTemplate: false);
        // A section template named Kesit already exists, so a FloorPlan row of that name clashes.
        new View(doc, ViewType.Section, "Kesit", isTemplate: true);

        // Trace: Kesit is typeMismatch. Yeni's F row names a filter the model lacks, so Yeni
        // becomes noFilter and is not created. Uyarı's override names a pattern the model lacks
        // and is still created with a warning.
        var r = Reply(ViewTemplateStandard.Apply(ui, "M\tapply\nT\tKesit\tFloorPlan\nT\tYeni\tFloorPlan\t100\nF\tYok\t1\t1\nT\tUyarı\tFloorPlan\t100\nC\tOST_Walls\t0\tpp=Dotted;pc=#00ff00"));

        Assert.Equal(["typeMismatch", "noFilter", "created"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        Assert.Equal("Yok", Rows(r)[1].GetProperty("message").GetString());
        Assert.Equal("Dotted", Rows(r)[2].GetProperty("warnings")[0].GetString());
        var made = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => v.Name == "Uyarı");
        // The rest of the override still applies: #00ff00 gives green 255.
        Assert.Equal(255, made.GetCategoryOverrides(new ElementId(BuiltInCategory.OST_Walls)).ProjectionLineColor.Green);
        // The V row offset "x" is not a number, so the whole payload is rejected.
        Assert.Equal("badPayload", Reply(ViewTemplateStandard.Apply(ui, "T\tA\tFloorPlan\nV\tcurrent\tx\tcurrent\t0\tcurrent\t0\tcurrent\t0")).GetProperty("reason").GetString());
    }

    // A model with a text type, a dashed line style, and an office project open beside it.
    private static (Document, UIApplication, Document) Styled()
    {
        var (doc, ui) = Model.Project();
        // The colour integer 255 reads back as #ff0000.
        new TextNoteType(doc, "2.5 mm Arial", 2.5 / 304.8, "Arial", color: 255);
        var dash = new LinePatternElement(doc, "Dash");
        new DimensionType(doc, "Angular");
        // A second open document acts as the source for the dimension types.
        var office = new Document(ui.Application, "Ofis");
        new DimensionType(office, "Linear 2.5");
        new DimensionType(office, "Angular");
        Model.Change(doc, () =>
        {
            // A line style is a subcategory of Lines; this one gets weight 3 and the Dash pattern.
            var thin = doc.Settings.Categories.NewSubcategory(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines)!, "A-İnce");
            thin.SetLineWeight(3, GraphicsStyleType.Projection);
            thin.SetLinePatternId(dash.Id, GraphicsStyleType.Projection);
        });
        return (doc, ui, office);
    }

    [Fact]
    public void StylesAreRead()
    {
        var (_, ui, _) = Styled();

        var r = Reply(StyleStandard.Read(ui));

        Assert.Equal("""{"name":"2.5 mm Arial","font":"Arial","sizeMm":2.5,"widthFactor":1,"bold":false,"italic":false,"underline":false,"background":"transparent","color":"#ff0000"}""",
            r.GetProperty("textTypes")[0].GetRawText());
        Assert.Equal("""{"name":"A-İnce","weight":3,"color":"#000000","pattern":"Dash"}""", r.GetProperty("lineStyles")[0].GetRawText());
        // sources lists the other open document with its dimension types sorted.
        Assert.Equal("""[{"title":"Ofis","dimTypes":["Angular","Linear 2.5"]}]""", r.GetProperty("sources").GetRawText());
    }

    [Fact]
    public void StyleStandardCreatesAndUpdatesTextTypesAndLineStyles()
    {
        var (doc, ui, _) = Styled();
        // With no M row this previews. T rows give name, font, size in mm, width factor, bold,
        // italic, underline, background and colour; L rows give name, weight, colour and pattern.
        const string standard = "U\t1\nT\t2.5 mm Arial\tArial\t2.5\t0.8\t0\t0\t0\topaque\t#ff0000\nT\t3.5 mm Arial\tArial\t3.5\t1\t1\t0\t0\ttransparent\t#000000\nL\tA-Kalın\t5\t#0000ff\tSolid\nL\tA-İnce\t3\t#000000\tDotted";

        var r = Reply(StyleStandard.Apply(ui, standard));
        // Trace: the existing text type differs in width (0.8 against 1) and background. The new
        // text type and A-Kalın are missing. A-İnce differs, and the Dotted pattern it names is
        // not in the model.
        Assert.Equal(["different", "missing", "missing", "different"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        Assert.Equal(["width", "background"], Rows(r)[0].GetProperty("diff").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("Dotted", Rows(r)[3].GetProperty("warnings")[0].GetString());
        // The preview created no text type.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)));

        r = Reply(StyleStandard.Apply(ui, "M\tapply\n" + standard));

        Assert.Equal(["updated", "created", "created", "updated"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        var made = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().Single(t => t.Name == "3.5 mm Arial");
        // The size is stored in feet and converted back to millimetres, then rounded for the
        // comparison.
        Assert.Equal((3.5, 1), (Math.Round(made.get_Parameter(BuiltInParameter.TEXT_SIZE)!.AsDouble() * 304.8, 6), made.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)!.AsInteger()));
        var thick = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines)!.SubCategories.Single(c => c.Name == "A-Kalın");
        Assert.Equal((5, (byte)255), (thick.GetLineWeight(GraphicsStyleType.Projection), thick.LineColor.Blue));
        // A weight that is not a number rejects the payload.
        Assert.Equal("badPayload", Reply(StyleStandard.Apply(ui, "L\tX\tkalın\t#000000\tSolid")).GetProperty("reason").GetString());
    }

    [Fact]
    public void DimensionTypesAreCopiedFromTheOpenOfficeProject()
    {
        var (doc, ui, _) = Styled();

        // S names the source document by title and D names each type. Linear 2.5 is copied,
        // angular matches the local Angular ignoring case, and Yok is notFound.
        var r = Reply(StyleStandard.CopyDims(ui, "S\tOfis\nD\tLinear 2.5\nD\tangular\nD\tYok"));

        Assert.Equal(1, r.GetProperty("copied").GetInt32());
        Assert.Equal(["copied", "exists", "notFound"], Rows(r).Select(x => x.GetProperty("status").GetString()));
        Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(DimensionType)), t => t.Name == "Linear 2.5");
        // No open document is titled Model, so the run stops with noSource.
        Assert.Equal("noSource", Reply(StyleStandard.CopyDims(ui, "S\tModel\nD\tAngular")).GetProperty("reason").GetString());
    }
}
