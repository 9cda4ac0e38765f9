using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

/// <summary>The view tools: template transfer, view range, template assignment, hide in views, coordination views.</summary>
public class ViewTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    private static string[] Statuses(JsonElement reply) =>
        reply.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()!).ToArray();

    private static View Template(Document doc, ViewType type, string name) => Model.Change(doc, () => new View(doc, type, name, isTemplate: true));

    [Fact]
    public void TemplatesOfAnotherProjectAreListedAndCopied()
    {
        var (doc, ui) = Model.Project("Active");
        var oldPlan = Template(doc, ViewType.FloorPlan, "Arch Plan");
        var level = Model.Change(doc, () => new Level(doc, "L1", 0));
        var plan = Model.Change(doc, () => new ViewPlan(doc, ViewType.FloorPlan, "Ground", level) { ViewTemplateId = oldPlan.Id });
        var planType = Model.Change(doc, () => new ViewFamilyType(doc, ViewFamily.FloorPlan, "Floor Plan") { DefaultTemplateId = oldPlan.Id });
        var other = new Document(doc.Application, "Other");
        Template(other, ViewType.Section, "Section 1:50");
        Template(other, ViewType.FloorPlan, "Arch Plan");
        new Document(doc.Application, "Linked") { IsLinked = true };
        new Document(doc.Application, "Door", isFamilyDocument: true);

        var scan = Parse(TemplateTransfer.Scan(ui));
        Assert.Equal("Arch Plan", scan.GetProperty("own")[0].GetString());
        var source = Assert.Single(scan.GetProperty("sources").EnumerateArray());
        Assert.Equal("Other", source.GetProperty("title").GetString());
        Assert.Equal(new[] { "Arch Plan", "Section 1:50" }, source.GetProperty("templates").EnumerateArray().Select(t => t.GetProperty("name").GetString()));

        var reply = Parse(TemplateTransfer.Run(ui, "S\tOther\nO\t1\nT\tArch Plan\nT\tSection 1:50\nT\tsection 1:50\nT\tNone"));
        Assert.Equal(new[] { "replaced", "copied", "notFound" }, Statuses(reply));
        Assert.Equal(2, reply.GetProperty("copied").GetInt32());
        Assert.Equal("1", reply.GetProperty("rows")[0].GetProperty("message").GetString());
        Assert.Null(doc.GetElement(oldPlan.Id));
        var copy = (View)doc.GetElement(plan.ViewTemplateId)!;
        Assert.True(copy.IsTemplate);
        Assert.Equal("Arch Plan", copy.Name);
        Assert.Equal(copy.Id, planType.DefaultTemplateId);
        Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.IsTemplate && v.Name == "Section 1:50");
    }

    [Fact]
    public void TemplateCopyKeepsExistingNamesAndReportsRenames()
    {
        var (doc, ui) = Model.Project("Active");
        Template(doc, ViewType.FloorPlan, "Arch Plan");
        Model.Change(doc, () => new View(doc, ViewType.Section, "Cut"));
        var other = new Document(doc.Application, "Other");
        Template(other, ViewType.FloorPlan, "Arch Plan");
        Template(other, ViewType.Section, "Cut");

        Assert.Equal("noSource", Parse(TemplateTransfer.Run(ui, "")).GetProperty("reason").GetString());
        Assert.Equal("noSource", Parse(TemplateTransfer.Run(ui, "S\tActive\nT\tArch Plan")).GetProperty("reason").GetString());
        Assert.Equal("failed", Parse(TemplateTransfer.Run(ui, "S\tOther")).GetProperty("reason").GetString());

        // Without O=1 an existing name stays; a template named like a view of its kind comes in under another name.
        var reply = Parse(TemplateTransfer.Run(ui, "S\tOther\nT\tArch Plan\nT\tCut"));
        Assert.Equal(new[] { "exists", "renamed" }, Statuses(reply));
        Assert.Equal(0, reply.GetProperty("copied").GetInt32());
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.IsTemplate && v.ViewType == ViewType.Section);
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.IsTemplate && v.Name == "Arch Plan");
    }

    // The parameter the add-in reads as a plan's view range among a template's settings.
    private static readonly ElementId RangeParameter = new((BuiltInParameter)(-1005162L));

    [Fact]
    public void PlanRangesAreListedAndApplied()
    {
        var (doc, ui) = Model.Project();
        var (l1, l2) = Model.Change(doc, () => (new Level(doc, "L1", 0), new Level(doc, "L2", 10)));
        var free = Template(doc, ViewType.FloorPlan, "Free");
        var locked = Template(doc, ViewType.FloorPlan, "Locked");
        var (upper, ground, fixedPlan) = Model.Change(doc, () =>
        {
            free.SetNonControlledTemplateParameterIds(new List<ElementId> { RangeParameter });
            return (new ViewPlan(doc, ViewType.FloorPlan, "Upper", l2),
                new ViewPlan(doc, ViewType.FloorPlan, "Ground", l1) { ViewTemplateId = free.Id },
                new ViewPlan(doc, ViewType.FloorPlan, "Fixed", l1) { ViewTemplateId = locked.Id });
        });
        var sheet = Model.Change(doc, () => new ViewSheet(doc, "A-101", "Plans"));
        Model.Change(doc, () => Viewport.Create(doc, sheet.Id, ground.Id, XYZ.Zero));

        var scan = Parse(ViewRange.Scan(ui)).GetProperty("views").EnumerateArray().ToList();
        Assert.Equal(new[] { "Fixed", "Ground", "Upper" }, scan.Select(v => v.GetProperty("name").GetString()));
        Assert.Equal(new[] { true, false, false }, scan.Select(v => v.GetProperty("locked").GetBoolean()));
        Assert.Equal("A-101", scan[1].GetProperty("sheet").GetString());
        Assert.Equal(1200, scan[1].GetProperty("range").GetProperty("cut").GetProperty("offsetMm").GetDouble());

        var payload = "P\tcut\tcurrent\t1500\nP\ttop\tabove\t0\nP\tdepth\tunlimited\t99\nV\t" + ground.UniqueId + "\nV\t" + fixedPlan.UniqueId + "\nV\t" + sheet.UniqueId;
        var preview = Parse(ViewRange.Apply(ui, "M\tpreview\n" + payload));
        Assert.Equal(new[] { "ready", "locked", "missing" }, Statuses(preview));
        Assert.Equal(1200 / 304.8, ground.GetViewRange().GetOffset(PlanViewPlane.CutPlane), 6);

        var reply = Parse(ViewRange.Apply(ui, "M\tapply\n" + payload));
        Assert.Equal(new[] { "done", "locked", "missing" }, Statuses(reply));
        Assert.Equal(1, reply.GetProperty("done").GetInt32());
        var range = ground.GetViewRange();
        Assert.Equal(1500 / 304.8, range.GetOffset(PlanViewPlane.CutPlane), 6);
        Assert.Equal(PlanViewRange.LevelAbove, range.GetLevelId(PlanViewPlane.TopClipPlane));
        Assert.Equal(PlanViewRange.Unlimited, range.GetLevelId(PlanViewPlane.ViewDepthPlane));
        var rescanned = Parse(ViewRange.Scan(ui)).GetProperty("views")[1].GetProperty("range");
        Assert.Equal("above", rescanned.GetProperty("top").GetProperty("level").GetString());
        Assert.Equal("unlimited", rescanned.GetProperty("depth").GetProperty("level").GetString());

        // A cut above the top is refused for that plan only; the plan keeps its range.
        reply = Parse(ViewRange.Apply(ui, "M\tapply\nP\tcut\tcurrent\t5000\nP\ttop\tcurrent\t2300\nV\t" + upper.UniqueId));
        Assert.Equal("failed", Statuses(reply).Single());
        Assert.Equal(1200 / 304.8, upper.GetViewRange().GetOffset(PlanViewPlane.CutPlane), 6);
    }

    [Fact]
    public void ChosenViewsGetOrLoseATemplate()
    {
        var (doc, ui) = Model.Project();
        var level = Model.Change(doc, () => new Level(doc, "L1", 0));
        var planTemplate = Template(doc, ViewType.FloorPlan, "Plan 1:100");
        Template(doc, ViewType.Section, "Section 1:50");
        var (bare, styled, cut) = Model.Change(doc, () => (new ViewPlan(doc, ViewType.FloorPlan, "Bare", level),
            new ViewPlan(doc, ViewType.FloorPlan, "Styled", level) { ViewTemplateId = planTemplate.Id }, new View(doc, ViewType.Section, "Cut")));

        var scan = Parse(TemplateAssign.Scan(ui));
        Assert.Equal(new[] { 1, 0 }, scan.GetProperty("templates").EnumerateArray().Select(t => t.GetProperty("used").GetInt32()));
        Assert.Equal(planTemplate.UniqueId, scan.GetProperty("views").EnumerateArray().Single(v => v.GetProperty("name").GetString() == "Styled").GetProperty("templateId").GetString());

        Assert.Equal("failed", Parse(TemplateAssign.Run(ui, "M\tapply\nV\t" + bare.UniqueId)).GetProperty("reason").GetString());
        Assert.Equal("noTemplate", Parse(TemplateAssign.Run(ui, "T\t" + bare.UniqueId)).GetProperty("reason").GetString());

        var views = "\nV\t" + bare.UniqueId + "\nV\t" + styled.UniqueId + "\nV\t" + cut.UniqueId + "\nV\t" + planTemplate.UniqueId;
        Assert.Equal(new[] { "ready", "same", "invalid", "missing" }, Statuses(Parse(TemplateAssign.Run(ui, "T\t" + planTemplate.UniqueId + views))));
        Assert.Equal(ElementId.InvalidElementId, bare.ViewTemplateId);
        var reply = Parse(TemplateAssign.Run(ui, "M\tapply\nT\t" + planTemplate.UniqueId + views));
        Assert.Equal(new[] { "done", "same", "invalid", "missing" }, Statuses(reply));
        Assert.Equal(planTemplate.Id, bare.ViewTemplateId);

        // An empty template line takes the template off.
        reply = Parse(TemplateAssign.Run(ui, "M\tapply\nT\t\nV\t" + styled.UniqueId + "\nV\t" + cut.UniqueId));
        Assert.Equal(new[] { "done", "same" }, Statuses(reply));
        Assert.Equal(ElementId.InvalidElementId, styled.ViewTemplateId);
    }

    [Fact]
    public void SelectionIsHiddenAndShownInChosenViews()
    {
        var (doc, ui) = Model.Project();
        var wall = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0);
        var door = Model.Box(doc, BuiltInCategory.OST_Doors, 5, 0, 0);
        var (plan, cut) = Model.Change(doc, () => (new View(doc, ViewType.FloorPlan, "Plan"), new View(doc, ViewType.Section, "Cut")));
        ui.ActiveUIDocument!.Selection.SetElementIds(new List<ElementId> { wall.Id, door.Id });

        var scan = Parse(HideInViews.Scan(ui));
        Assert.Equal(new[] { "OST_Walls", "OST_Doors" }, scan.GetProperty("selection").EnumerateArray().Select(e => e.GetProperty("bic").GetString()));
        Assert.Equal(2, scan.GetProperty("views").GetArrayLength());

        var targets = "\nE\t" + wall.UniqueId + "\nE\tgone\nV\t" + plan.UniqueId + "\nV\t" + cut.UniqueId + "\nV\t" + wall.UniqueId;
        var preview = Parse(HideInViews.Run(ui, "A\thide" + targets));
        Assert.Equal(new[] { "ready", "ready", "missing" }, Statuses(preview));
        Assert.False(wall.IsHidden(plan));

        var reply = Parse(HideInViews.Run(ui, "M\tapply\nA\thide" + targets));
        Assert.Equal(new[] { "done", "done", "missing" }, Statuses(reply));
        Assert.Equal(1, reply.GetProperty("found").GetInt32());
        Assert.DoesNotContain(wall.Id, new FilteredElementCollector(doc, plan.Id).ToElementIds());
        Assert.Contains(door.Id, new FilteredElementCollector(doc, plan.Id).ToElementIds());
        reply = Parse(HideInViews.Run(ui, "M\tapply\nA\thide" + targets));
        Assert.Equal(1, reply.GetProperty("rows")[0].GetProperty("already").GetInt32());
        Assert.Equal(0, reply.GetProperty("views").GetInt32());

        Assert.Equal(new[] { "done", "done", "missing" }, Statuses(Parse(HideInViews.Run(ui, "M\tapply\nA\tunhide" + targets))));
        Assert.False(wall.IsHidden(cut));

        // By category: an unreadable id is dropped, an internal category cannot be hidden.
        reply = Parse(HideInViews.Run(ui, "M\tapply\nK\tcategories\nC\t-2000002\nC\tdoors\nC\t" + (long)BuiltInCategory.OST_Views + "\nV\t" + plan.UniqueId));
        Assert.Equal(2, reply.GetProperty("found").GetInt32());
        var row = reply.GetProperty("rows")[0];
        Assert.Equal(("done", 1, 1), (row.GetProperty("status").GetString(), row.GetProperty("change").GetInt32(), row.GetProperty("cannot").GetInt32()));
        Assert.DoesNotContain(door.Id, new FilteredElementCollector(doc, plan.Id).ToElementIds());
    }

    [Fact]
    public void CoordinationViewsAreMadeOrUpdated()
    {
        var (doc, ui) = Model.Project();
        var wall = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0);
        doc.EnableWorksharing("Shared Levels and Grids", "Architecture");
        var structure = Model.Change(doc, () => Workset.Create(doc, "Structure"));
        doc.GetWorksetTable().SetActiveWorksetId(structure.Id);
        var beam = Model.Box(doc, BuiltInCategory.OST_StructuralFraming, 5, 0, 0);
        doc.GetWorksetTable().SetActiveWorksetId(new WorksetId(2));
        var room = Model.Box(doc, BuiltInCategory.OST_Rooms, 9, 0, 0);
        var strLink = new RevitLinkInstance(doc, new RevitLinkType(doc, "Structure.rvt"));
        var mepLink = new RevitLinkInstance(doc, new RevitLinkType(doc, "MEP.rvt"));
        new ViewFamilyType(doc, ViewFamily.ThreeDimensional, "3D View");
        var old = Model.Change(doc, () =>
        {
            new View(doc, ViewType.FloorPlan, "Plan");
            var v = new View3D(doc, "COORD - Old");
            v.HideElements(new List<ElementId> { strLink.Id });
            return v;
        });

        var scan = Parse(CoordViews.Scan(ui));
        Assert.Equal(new[] { "Architecture", "Shared Levels and Grids", "Structure" }, scan.GetProperty("worksets").EnumerateArray().Select(w => w.GetProperty("name").GetString()));
        Assert.Equal(new[] { "Structure", "MEP" }, scan.GetProperty("links").EnumerateArray().Select(l => l.GetProperty("name").GetString()));
        Assert.True(scan.GetProperty("has3d").GetBoolean());

        var payload = "V\tws\t" + structure.Id.IntegerValue + "\tCOORD - Structure\nV\tlink\t" + strLink.UniqueId + "\tcoord - old\nV\tnwc\t\tNavisworks"
            + "\nV\tws\t999\tX\nV\tlink\t" + wall.UniqueId + "\tY\nV\tnwc\t\tplan\nV\tnwc\t\tA|B\nV\tnwc";
        var preview = Parse(CoordViews.Run(ui, "M\tpreview\n" + payload));
        Assert.Equal(new[] { "create", "update", "create", "notFound", "notFound", "blocked", "invalid" }, Statuses(preview));
        int before = new FilteredElementCollector(doc).OfClass(typeof(View3D)).GetElementCount();

        var reply = Parse(CoordViews.Run(ui, "M\tapply\n" + payload));
        Assert.Equal(new[] { "created", "updated", "created", "notFound", "notFound", "blocked", "invalid" }, Statuses(reply));
        Assert.Equal(3, reply.GetProperty("done").GetInt32());
        var views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().ToDictionary(v => v.Name);
        Assert.Equal(before + 2, views.Count);

        var shown = new FilteredElementCollector(doc, views["COORD - Structure"].Id).ToElementIds();
        Assert.Contains(beam.Id, shown);
        Assert.DoesNotContain(wall.Id, shown);
        shown = new FilteredElementCollector(doc, old.Id).ToElementIds();
        Assert.Contains(strLink.Id, shown);
        Assert.DoesNotContain(mepLink.Id, shown);
        shown = new FilteredElementCollector(doc, views["Navisworks"].Id).ToElementIds();
        Assert.DoesNotContain(room.Id, shown);
        Assert.Contains(wall.Id, shown);
    }
}
