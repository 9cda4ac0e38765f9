/*
 * Tests for SetupApplier, BrowserOrganizer and IssueCommands. SetupApplier parses a setup payload
 * of P (parameter), B (browser group) and S (browser sort) lines. It then previews or applies
 * shared parameter bindings, lists the categories that take parameters, and compares sheet browser
 * organizations. The helpers Bindings and ParameterId read the resulting model state. The issue
 * tests hand IssueCommands a list as its callback, to record what it queues for a later round, and
 * check captures, goto answers and the Settle rounds that follow.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class SetupTests
{
    private static JsonElement Reply(string json) => JsonDocument.Parse(json).RootElement;

    // The BEP's setup as the page sends it: a sheet discipline parameter, and the sheet browser
    // grouped by it and by the current revision, sorted by the current revision.
    private const string Setup = "P\t\tLMT_Disiplin\t\t\t1\tOST_Sheets\nB\tLMT_Disiplin\nB\tSheet Current Revision\nS\tSheet Current Revision";

    /// <summary>
    /// Walks the document's parameter binding map and pairs each definition name with its binding,
    /// in map order.
    /// </summary>
    private static List<(string Name, ElementBinding Binding)> Bindings(Document doc)
    {
        var list = new List<(string, ElementBinding)>();
        var it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext()) list.Add((it.Key.Name, (ElementBinding)it.Current));
        return list;
    }

    /// <summary>
    /// First throws when no shared parameter element has the name, so this is only safe after an
    /// apply.
    /// </summary>
    private static ElementId ParameterId(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).First(e => e.Name == name).Id;

    /// <summary>
    /// The built-in current revision parameter as an element id, used as both a grouping and a sort
    /// key.
    /// </summary>
    private static readonly ElementId Revision = new(BuiltInParameter.SHEET_CURRENT_REVISION);

    // Bridge: "preview\n<setup>" and "apply\n<setup>".
    [Fact]
    public void ApplyBindsTheMissingParameterAndPreviewThenAnswersSame()
    {
        var (doc, ui) = Model.Project();
        new ViewSheet(doc, "A-101", "Plan");
        // A shared parameter file path that does not exist; apply must leave this setting as it
        // found it.
        doc.Application.SharedParametersFilename = "/nowhere/office.txt";

        // Setup is parsed again for every call, so no parsed state carries over between preview
        // and apply.
        var before = Reply(SetupApplier.Parse(Setup).Preview(doc));
        Assert.Equal("preview", before.GetProperty("type").GetString());
        Assert.Equal("missing", before.GetProperty("rows")[0].GetProperty("status").GetString());
        Assert.False(before.GetProperty("browser").GetProperty("matches").GetBoolean());
        Assert.Empty(Bindings(doc));

        var applied = Reply(SetupApplier.Parse(Setup).Apply(doc));
        Assert.True(applied.GetProperty("ok").GetBoolean());
        // Only the one parameter binding counts as changed.
        Assert.Equal(1, applied.GetProperty("changed").GetInt32());
        Assert.Equal("created", applied.GetProperty("rows")[0].GetProperty("status").GetString());
        var (name, binding) = Assert.Single(Bindings(doc));
        Assert.Equal("LMT_Disiplin", name);
        // The 1 in the P line gives an instance binding; the next test shows 0 gives a type
        // binding.
        Assert.IsType<InstanceBinding>(binding);
        Assert.Equal([BuiltInCategory.OST_Sheets], binding.Categories.Select(c => c.BuiltInCategory));
        // The user's own shared parameter file is put back and the temporary one is gone.
        Assert.Equal("/nowhere/office.txt", doc.Application.SharedParametersFilename);
        // Any temporary file left under this prefix would fail the test.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "lanmeto-setup-*"));

        var after = Reply(SetupApplier.Parse(Setup).Preview(doc));
        // Once bound, the same setup previews as same.
        Assert.Equal("same", after.GetProperty("rows")[0].GetProperty("status").GetString());
    }

    [Fact]
    public void ApplyLeavesDifferentBindingsAndUnknownCategoriesAlone()
    {
        var (doc, _) = Model.Project();
        // Binds LMT_Faz as a type parameter and LMT_Alan as an instance parameter, both on walls.
        SetupApplier.Parse("P\t\tLMT_Faz\t\t\t0\tOST_Walls\nP\t\tLMT_Alan\t\t\t1\tOST_Walls").Apply(doc);

        // The Faz row now asks for an instance binding with doors added. Yok names one unknown
        // category and grids. The Alan row gives the Area spec.
        var r = Reply(SetupApplier.Parse("P\t\tLMT_Faz\t\t\t1\tOST_Walls,OST_Doors\nP\t\tLMT_Yok\t\t\t1\tOST_Nope,OST_Grids\nP\t\tLMT_Alan\t"
            + SpecTypeId.Area.TypeId + "\t\t1\tOST_Walls").Apply(doc));

        var rows = r.GetProperty("rows");
        Assert.Equal("different", rows[0].GetProperty("status").GetString());
        Assert.Contains("bound as a type parameter", rows[0].GetProperty("message").GetString());
        Assert.Contains("Doors", rows[0].GetProperty("message").GetString());
        // A name that is no category, and one that takes no parameters, stop the row.
        Assert.Equal("noCategory", rows[1].GetProperty("status").GetString());
        Assert.Contains("OST_Nope, OST_Grids", rows[1].GetProperty("message").GetString());
        // A parameter bound under the row's name with another data type does not meet the setup.
        Assert.Equal("different", rows[2].GetProperty("status").GetString());
        Assert.Contains("another data type", rows[2].GetProperty("message").GetString());
        // No row reached a write, and the two earlier bindings are untouched.
        Assert.Equal(0, r.GetProperty("changed").GetInt32());
        Assert.Equal(2, Bindings(doc).Count);
        Assert.IsType<TypeBinding>(Bindings(doc).Single(b => b.Name == "LMT_Faz").Binding);
        // A malformed guid field throws from Parse itself rather than becoming a row status.
        Assert.Throws<FormatException>(() => SetupApplier.Parse("P\tnot-a-guid\tX\t\t\t1\tOST_Walls"));
    }

    // Bridge: bare "categories".
    [Fact]
    public void CategoriesListThoseThatTakeParameters()
    {
        var (doc, _) = Model.Project("Proje");
        var r = Reply(SetupApplier.Categories(doc));

        Assert.Equal("Proje", r.GetProperty("document").GetString());
        var cats = r.GetProperty("categories").EnumerateArray().ToDictionary(c => c.GetProperty("bic").GetString()!, c => c.GetProperty("name").GetString());
        Assert.Equal("Sheets", cats["OST_Sheets"]);
        Assert.Equal("Walls", cats["OST_Walls"]);
        // Grids take no parameters, so they are left out of the list.
        Assert.False(cats.ContainsKey("OST_Grids"));
    }

    // Bridge: "organize\n<setup>": a current organization that matches answers at once.
    [Fact]
    public void OrganizeAnswersAlreadyWhenTheCurrentOrganizationMatches()
    {
        var (doc, ui) = Model.Project();
        new ViewSheet(doc, "A-101", "Plan");
        // Apply creates LMT_Disiplin, so ParameterId can find it below.
        SetupApplier.Parse(Setup).Apply(doc);
        // A current organization grouped by the parameter and then the revision, sorted ascending
        // by revision, matching Setup.
        new BrowserOrganization(doc, "Ofis", true, [ParameterId(doc, "LMT_Disiplin"), Revision], Revision, SortingOrder.Ascending, current: true);
        var sent = new List<string>();
        var requeued = new List<string>();
        // Replies go to the first callback and anything put back for later goes to the second;
        // lists capture both.
        var organizer = new BrowserOrganizer(sent.Add, requeued.Add);

        var ordered = SetupApplier.Parse(Setup);
        organizer.Start(ui, ordered.BrowserGroups, ordered.BrowserSort);

        // A matching organization gets exactly one reply at once, flagged already, and nothing is
        // requeued.
        var r = Reply(Assert.Single(sent));
        Assert.Equal("organized", r.GetProperty("type").GetString());
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.True(r.GetProperty("already").GetBoolean());
        Assert.Equal("Ofis", r.GetProperty("name").GetString());
        Assert.Empty(requeued);
        // Preview now also reports that the browser matches.
        Assert.True(Reply(SetupApplier.Parse(Setup).Preview(doc)).GetProperty("browser").GetProperty("matches").GetBoolean());
    }

    [Fact]
    public void BrowserComparisonFollowsTheDialogsRulesAndNeverThrows()
    {
        var (doc, _) = Model.Project();
        // The group is given in lower case; the match below still succeeds.
        List<string> groups = ["sheet current revision"];
        // No organization, and no sheet to read one on.
        Assert.False(SetupApplier.BrowserMatches(doc, groups, "", out var none));
        Assert.Equal("", none);
        new BrowserOrganization(doc, "LanmeTo", true, [Revision], Revision, SortingOrder.Descending, current: true);
        // The named check answers null while the model has no sheet, even though an organization
        // with that name exists.
        Assert.Null(SetupApplier.NamedBrowserMatches(doc, "LanmeTo", groups, ""));

        new ViewSheet(doc, "A-101", "Plan");
        // An empty sort is accepted, and the current organization's name is reported.
        Assert.True(SetupApplier.BrowserMatches(doc, groups, "", out var current));
        Assert.Equal("LanmeTo", current);
        // The drive sorts ascending, so a descending sort on the same key is no match.
        Assert.False(SetupApplier.BrowserMatches(doc, groups, "Sheet Current Revision", out _));
        // The name is found despite its case, so the answer is false rather than null; the extra
        // Sheet Width group is what fails.
        Assert.False(SetupApplier.NamedBrowserMatches(doc, "lanmeto", ["Sheet Current Revision", "Sheet Width"], ""));
        // A name that matches no organization gives null.
        Assert.Null(SetupApplier.NamedBrowserMatches(doc, "Other", groups, ""));

        // A grouping parameter Revit has no label for makes a false, not an exception.
        new BrowserOrganization(doc, "Bozuk", true, [new ElementId(-12999L)], ElementId.InvalidElementId, SortingOrder.Ascending, current: true);
        Assert.False(SetupApplier.BrowserMatches(doc, groups, "", out current));
        Assert.Equal("Bozuk", current);
        Assert.Null(SetupApplier.NamedBrowserMatches(doc, "Bozuk", groups, ""));
    }

    // ---- issues ----

    private static (Document Doc, UIApplication Ui, View3D View, Element Wall, Element Door) IssueModel()
    {
        // A 3D view, a 10-unit wall box at the origin and a 2-unit door box at x 20.
        var (doc, ui) = Model.Project("Proje");
        var view = new View3D(doc, "{3D}");
        var wall = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0, 10, "Wall");
        var door = Model.Box(doc, BuiltInCategory.OST_Doors, 20, 0, 0, 2, "Door");
        return (doc, ui, view, wall, door);
    }

    // Bridge: bare "issue-capture"; its ids take "issue-goto" back to the same elements.
    [Fact]
    public void CaptureAnswersTheViewCameraAndSelectionWhoseIdsGotoFinds()
    {
        var (doc, ui, view, wall, door) = IssueModel();
        // A compressed IFC GUID stored on the door; the capture must report it as the door's
        // globalId.
        string stored = IfcGuid.Compress(Guid.NewGuid());
        new Parameter(door, "IfcGUID", StorageType.String, stored, BuiltInParameter.IFC_GUID);
        ui.ActiveUIDocument!.ActiveView = view;
        ui.ActiveUIDocument.Selection.SetElementIds([wall.Id, door.Id]);
        // Capture queues nothing, so the callback does nothing.
        var issues = new IssueCommands(_ => { });

        var r = Reply(issues.Capture(ui));

        Assert.Equal("{3D}", r.GetProperty("view").GetProperty("name").GetString());
        Assert.Equal(view.UniqueId, r.GetProperty("view").GetProperty("uniqueId").GetString());
        Assert.Equal(100, r.GetProperty("camera").GetProperty("eye")[0].GetDouble());
        // The 3D capture carries a camera but no zoom rectangle; the plan test shows when zoom is
        // filled.
        Assert.Equal(JsonValueKind.Null, r.GetProperty("zoom").ValueKind);
        var elements = r.GetProperty("elements").EnumerateArray().ToList();
        Assert.Equal([wall.UniqueId, door.UniqueId], elements.Select(e => e.GetProperty("uniqueId").GetString()));
        Assert.Equal(stored, elements[1].GetProperty("globalId").GetString());
        Assert.Equal("Walls", elements[0].GetProperty("category").GetString());

        // Clearing the selection first means the selection checked below is goto's own work.
        ui.ActiveUIDocument.Selection.SetElementIds([]);
        // Both elements are found again from their globalIds alone, through G lines.
        var back = Reply(issues.Goto(ui, "LANMETO-GOTO\n" + string.Join("\n", elements.Select(e => "G\t" + e.GetProperty("globalId").GetString()))));
        Assert.Equal(2, back.GetProperty("selected").GetInt32());
        Assert.Equal([wall.Id, door.Id], ui.ActiveUIDocument.Selection.GetElementIds());
    }

    // Bridge: "issue-goto\n<refs>" in a view that shows the elements zooms at once; the plan's
    // rectangle is what a capture then answers.
    [Fact]
    public void GotoZoomsTheActiveViewThatShowsTheElements()
    {
        var (doc, ui, _, wall, _) = IssueModel();
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "KAT 01", null);
        ui.ActiveUIDocument!.ActiveView = plan;
        var later = new List<string>();
        var issues = new IssueCommands(later.Add);

        // This payload has no LANMETO-GOTO header, and goto still accepts it.
        var r = Reply(issues.Goto(ui, "E\t" + wall.UniqueId + "\nE\tgone"));

        Assert.True(r.GetProperty("zoomed").GetBoolean());
        Assert.False(r.GetProperty("deferred").GetBoolean());
        Assert.Equal(["gone"], r.GetProperty("missing").EnumerateArray().Select(m => m.GetString()));
        Assert.Empty(later);
        var zoom = Reply(issues.Capture(ui)).GetProperty("zoom");
        // The wall spans 0..10, and 15% of 10 is 1.5, giving -1.5 and 11.5. zoom[0] is the minimum
        // corner and zoom[1] the maximum.
        Assert.Equal(-1.5, zoom[0][0].GetDouble(), 6);
        Assert.Equal(11.5, zoom[1][2].GetDouble(), 6);
    }

    // Bridge: "issue-goto" from a sheet opens the 3D view and hands "issue-zoom" on; Settle zooms.
    [Fact]
    public void GotoFromASheetOpensA3DViewAndSettleZoomsIt()
    {
        var (doc, ui, view, _, door) = IssueModel();
        var sheet = new ViewSheet(doc, "A-101", "Plan");
        var uidoc = ui.ActiveUIDocument!;
        uidoc.ActiveView = sheet;
        var later = new List<string>();
        var issues = new IssueCommands(later.Add);

        // A sheet cannot show the door, so goto opens the 3D view and queues issue-zoom rather
        // than zooming.
        var r = Reply(issues.Goto(ui, "E\t" + door.UniqueId));

        Assert.True(r.GetProperty("deferred").GetBoolean());
        Assert.Equal("{3D}", r.GetProperty("view").GetString());
        Assert.Equal(["issue-zoom"], later);
        Assert.Equal(view.Id, uidoc.ActiveView!.Id);
        var tab = uidoc.GetOpenUIViews().Single(u => u.ViewId == view.Id);
        // The new tab has no zoom until Settle runs.
        Assert.Null(tab.ZoomMin);

        issues.Settle(ui);
        // Settle zooms the tab around the door without queueing again, and a second Settle neither
        // zooms nor queues.
        Assert.Equal(new XYZ(19, -1, -1).ToString(), tab.ZoomMin!.ToString());
        Assert.Single(later);
        issues.Settle(ui);
        Assert.Single(later);
    }

    [Fact]
    public void SettleWaitsAFewRoundsForTheViewAndGotoFailuresAreAnswered()
    {
        var (doc, ui, view, wall, _) = IssueModel();
        var sheet = new ViewSheet(doc, "A-101", "Plan");
        var uidoc = ui.ActiveUIDocument!;
        uidoc.ActiveView = sheet;
        var later = new List<string>();
        var issues = new IssueCommands(later.Add);
        issues.Goto(ui, "E\t" + wall.UniqueId);
        // The user went back to the sheet before the zoom came round.
        uidoc.ActiveView = sheet;
        // The user is back on the sheet, so every round finds the 3D view not active. Requeues
        // stop after 4, for 5 entries with the first issue-zoom, and the tab is never zoomed.
        for (int i = 0; i < 8; i++) issues.Settle(ui);
        Assert.Equal(5, later.Count);
        Assert.Null(uidoc.GetOpenUIViews().Single(u => u.ViewId == view.Id).ZoomMin);

        // An empty payload fails; refs that match nothing, by uid or by globalId, give notFound.
        Assert.Equal("failed", Reply(issues.Goto(ui, "")).GetProperty("reason").GetString());
        Assert.Equal("notFound", Reply(issues.Goto(ui, "E\tgone\nG\t" + IfcGuid.Compress(Guid.NewGuid()))).GetProperty("reason").GetString());
        var closed = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        // Both goto and capture refuse when no document is open.
        Assert.Equal("noDocument", Reply(issues.Goto(closed, "E\t" + wall.UniqueId)).GetProperty("reason").GetString());
        Assert.Equal("noDocument", Reply(issues.Capture(closed)).GetProperty("reason").GetString());
    }
}
