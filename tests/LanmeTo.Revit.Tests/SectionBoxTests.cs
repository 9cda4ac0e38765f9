/*
 * Tests for SectionBoxCommand, run through its Execute entry with fake command data. A selection
 * gets a new active 3D view whose section box encloses the selected boxes plus a margin. With
 * nothing selected, the active view's box is switched off. Without a document the command is
 * cancelled and shows a dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class SectionBoxTests
{
    /// <summary>
    /// Calls Execute the way Revit would, with an empty message and an empty element set.
    /// </summary>
    private static Result Run(UIApplication ui)
    {
        string message = "";
        return new SectionBoxCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet());
    }

    [Fact]
    public void BoxesTheSelectionWithMarginInANewActiveView()
    {
        var (doc, ui) = Model.Project();
        // A 3D view family type must exist for the command to create its view.
        new ViewFamilyType(doc, ViewFamily.ThreeDimensional, "3D View");
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", new Level(doc, "Level 1", 0));
        ui.ActiveUIDocument!.ActiveView = plan;
        var a = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0);
        // The second box is kept in its own coordinates, moved by its transform into the model.
        var b = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0);
        // The transform moves b's box by 5 on every axis, so the union of the two boxes reaches z
        // 6.
        b.Box!.Transform = Transform.CreateTranslation(new XYZ(5, 5, 5));
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { a.Id, b.Id });

        Assert.Equal(Result.Succeeded, Run(ui));

        var view = Assert.IsType<View3D>(ui.ActiveUIDocument.ActiveView);
        Assert.Equal(SectionBoxCommand.ViewName, view.Name);
        Assert.True(view.IsSectionBoxActive);
        // A 300 mm margin in feet, at 304.8 mm per foot.
        double m = 300 / 304.8;
        var box = view.GetSectionBox();
        Assert.Equal(-m, box.Min.X, 9);
        // The minimum comes from box a at 0 and the maximum from the moved box b, each pushed out
        // by the margin.
        Assert.Equal(6 + m, box.Max.Z, 9);
    }

    [Fact]
    public void NothingSelectedTurnsTheActiveBoxOff()
    {
        var (doc, ui) = Model.Project();
        var view = new View3D(doc, "3D");
        Model.Change(doc, () => view.IsSectionBoxActive = true);
        ui.ActiveUIDocument!.ActiveView = view;

        Assert.Equal(Result.Succeeded, Run(ui));
        Assert.False(view.IsSectionBoxActive);
    }

    [Fact]
    public void NoDocumentIsCancelledWithAMessage()
    {
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        // Clears dialogs recorded by earlier tests so the check below sees only this run's dialog.
        TaskDialog.Shown.Clear();
        Assert.Equal(Result.Cancelled, Run(ui));
        Assert.Contains(TaskDialog.Shown, d => d.Text == "No project model is open.");
    }
}
