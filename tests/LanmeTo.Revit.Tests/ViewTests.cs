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
}
