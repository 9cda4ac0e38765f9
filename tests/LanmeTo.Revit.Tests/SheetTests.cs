/*
 * Drives the sheet commands through their text payloads and checks both the JSON replies and the
 * model they leave behind. A payload is newline-separated rows of tab-separated fields, and the
 * first field is a one-letter code. Placement and duplication only preview unless a row M apply is
 * sent. Each test builds a fresh project, most of them through Sheeted. It reads the command's
 * List, Scan or Info output, calls Run or Batch, and compares per-row statuses from Statuses in
 * payload order. Export tests write into a new folder from Folder, so files from other runs cannot
 * change the file counts they assert.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

/// <summary>Sheet production, duplication, viewport alignment and the sheet and NWC exports.</summary>
public class SheetTests
{
    /// <summary>A project with a level, a plan on it and sheet A-101 carrying an A1 title block.</summary>
    private static (Document Doc, UIApplication Ui, ViewSheet Sheet, ViewPlan Plan) Sheeted()
    {
        var (doc, ui) = Model.Project("Proje");
        var level = new Level(doc, "L1", 0);
        var plan = new ViewPlan(doc, ViewType.FloorPlan, "Plan L1", level);
        var sheet = new ViewSheet(doc, "A-101", "Ground");
        var a1 = new FamilySymbol(doc, new Family(doc, "A1", BuiltInCategory.OST_TitleBlocks), "A1");
        // The title block spans (0,0) to (2.76,1.95) feet on the sheet; placement later centres a
        // view inside this box.
        new FamilyInstance(doc, a1) { OwnerViewId = sheet.Id, Box = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(2.76, 1.95, 0) } };
        return (doc, ui, sheet, plan);
    }

    private static JsonElement Reply(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Gives row statuses in the order the rows were sent, so each assertion lines them up position
    /// by position with the payload.
    /// </summary>
    private static string[] Statuses(JsonElement reply) =>
        reply.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()!).ToArray();

    [Fact]
    public void SheetViewsListsAndSheetPlacePutsViewAndRevisionOnSheet()
    {
        var (doc, ui, sheet, plan) = Sheeted();
        // This is the only revision in the project, so the list reports it with sequence 1.
        var rev = new Revision(doc, "Görüş için", "2026-12-01");

        var list = Reply(SheetPlace.List(ui));
        Assert.True(list.GetProperty("ok").GetBoolean());
        var s = list.GetProperty("sheets")[0];
        Assert.Equal("A-101", s.GetProperty("number").GetString());
        Assert.True(s.GetProperty("titleBlock").GetBoolean());
        var v = list.GetProperty("views").EnumerateArray().Single();
        // The plan is not on any sheet yet, so its sheet field is empty; its level comes from the
        // level the plan was made on.
        Assert.Equal(("Plan L1", "L1", ""), (v.GetProperty("name").GetString(), v.GetProperty("level").GetString(), v.GetProperty("sheet").GetString()));
        Assert.Equal(1, list.GetProperty("revisions")[0].GetProperty("sequence").GetInt32());

        // P places the plan on the sheet and R adds the revision to it; two done rows give written
        // 2.
        var reply = Reply(SheetPlace.Run(ui, $"M\tapply\nP\t{sheet.UniqueId}\t{plan.UniqueId}\nR\t{sheet.UniqueId}\t{rev.UniqueId}"));
        Assert.Equal(new[] { "done", "done" }, Statuses(reply));
        Assert.Equal(2, reply.GetProperty("written").GetInt32());
        var vp = (Viewport)doc.GetElement(sheet.GetAllViewports().Single())!;
        Assert.Equal(plan.Id, vp.ViewId);
        // Placement centres the view in the title block: the box (0,0)-(2.76,1.95) ft gives a
        // centre of (1.38, 0.975).
        Assert.True(vp.GetBoxCenter().IsAlmostEqualTo(new XYZ(1.38, 0.975, 0)));
        Assert.Equal(new[] { rev.Id }, sheet.GetAdditionalRevisionIds());

        // After placement the plan's sheet field holds the sheet's UniqueId, and revisionNumbers
        // is keyed by the revision's UniqueId.
        list = Reply(SheetPlace.List(ui));
        Assert.Equal(sheet.UniqueId, list.GetProperty("views")[0].GetProperty("sheet").GetString());
        Assert.Equal("1", list.GetProperty("sheets")[0].GetProperty("revisionNumbers").GetProperty(rev.UniqueId).GetString());
    }

    [Fact]
    public void SheetPlaceChecksEveryRowAndPreviewWritesNothing()
    {
        var (doc, ui, sheet, plan) = Sheeted();
        var other = new ViewSheet(doc, "A-102", "First");
        var template = new ViewPlan(doc, ViewType.FloorPlan, "Template", null, isTemplate: true);
        var placed = new ViewDrafting(doc, "Detail");
        var issued = new Revision(doc, "Issued", issued: true);
        var shown = new Revision(doc, "Clouded", issued: true);
        new RevisionCloud(doc, sheet, shown);
        var placeholder = new ViewSheet(doc, "P-1", "Later") { IsPlaceholder = true };
        // The drafting view now sits on A-102, which makes it already placed for the fourth and
        // fifth rows.
        Model.Change(doc, () => Viewport.Create(doc, other.Id, placed.Id, XYZ.Zero));

        // Trace: the first row is ready. The placeholder sheet and the template view are notFound.
        // The drafting view on its own sheet is same, and on A-101 it is cannot because it is
        // already on A-102. The issued revision is refused, and the revision already shown by a
        // cloud on the sheet is same.
        var reply = Reply(SheetPlace.Run(ui, string.Join("\n",
            $"P\t{sheet.UniqueId}\t{plan.UniqueId}",
            $"P\t{placeholder.UniqueId}\t{plan.UniqueId}",
            $"P\t{sheet.UniqueId}\t{template.UniqueId}",
            $"P\t{other.UniqueId}\t{placed.UniqueId}",
            $"P\t{sheet.UniqueId}\t{placed.UniqueId}",
            $"R\t{sheet.UniqueId}\t{issued.UniqueId}",
            $"R\t{sheet.UniqueId}\t{shown.UniqueId}")));
        Assert.Equal("preview", reply.GetProperty("mode").GetString());
        Assert.Equal(new[] { "ready", "notFound", "notFound", "same", "cannot", "issued", "same" }, Statuses(reply));
        // Nothing is written in preview, even for the row that was ready.
        Assert.Empty(sheet.GetAllViewports());

        // Apply with no rows at all fails the whole run with a reason instead of returning an
        // empty row list.
        var none = Reply(SheetPlace.Run(ui, "M\tapply"));
        Assert.Equal("failed", none.GetProperty("reason").GetString());
    }

    [Fact]
    public void SheetDuplicateCopiesSheetWithItsViewsUnderNewNumbers()
    {
        var (doc, ui, sheet, plan) = Sheeted();
        // Places the plan on the source sheet so that the views option has something to copy.
        Model.Change(doc, () => Viewport.Create(doc, sheet.Id, plan.Id, new XYZ(1, 1, 0)));

        // S names the source, O views copies the placed views as well, and each N row makes one
        // copy with a number and an optional name. a-101 is taken because the number check ignores
        // case. A-103 has no name, so it keeps the source's name Ground.
        var reply = Reply(SheetDuplicate.Run(ui, $"M\tapply\nS\t{sheet.UniqueId}\nO\tviews\nN\tA-102\tGround copy\nN\ta-101\nN\tA-103"));
        Assert.Equal(new[] { "done", "taken", "done" }, Statuses(reply));
        Assert.Equal(2, reply.GetProperty("done").GetInt32());
        var copy = (ViewSheet)doc.GetElement(reply.GetProperty("rows")[0].GetProperty("uniqueId").GetString()!)!;
        Assert.Equal(("A-102", "Ground copy"), (copy.SheetNumber, copy.Name));
        var vp = (Viewport)doc.GetElement(copy.GetAllViewports().Single())!;
        var view = (ViewPlan)doc.GetElement(vp.ViewId)!;
        // The copy gets a new plan on the same level rather than a second viewport of the original
        // plan.
        Assert.NotEqual(plan.Id, view.Id);
        Assert.Equal("L1", view.GenLevel!.Name);
        Assert.Equal("Ground", ((ViewSheet)doc.GetElement(reply.GetProperty("rows")[2].GetProperty("uniqueId").GetString()!)!).Name);
        // The title block instance is carried onto the copy.
        Assert.Equal(1, new FilteredElementCollector(doc, copy.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).GetElementCount());
    }

    [Fact]
    public void SheetDuplicateRefusesWhatCannotBeCopied()
    {
        var (doc, ui, sheet, _) = Sheeted();
        var drafting = new ViewDrafting(doc, "Detail");
        // A drafting view on the sheet gives the dependent option a view it cannot handle.
        Model.Change(doc, () => Viewport.Create(doc, sheet.Id, drafting.Id, XYZ.Zero));
        var placeholder = new ViewSheet(doc, "P-1", "Later") { IsPlaceholder = true };

        // A placeholder cannot be a source; this is a run-level reason, not a row status.
        Assert.Equal("noSource", Reply(SheetDuplicate.Run(ui, $"M\tapply\nS\t{placeholder.UniqueId}\nN\tA-9")).GetProperty("reason").GetString());
        var reply = Reply(SheetDuplicate.Run(ui, $"M\tapply\nS\t{sheet.UniqueId}\nO\tdependent\nN\tA-9"));
        Assert.Equal(new[] { "cannot" }, Statuses(reply));
        // No M row, so this previews. The blank number fails, the first A-9 is ready, and the
        // second A-9 is taken because numbers are also checked against earlier rows of the same
        // payload.
        reply = Reply(SheetDuplicate.Run(ui, $"S\t{sheet.UniqueId}\nN\t \nN\tA-9\nN\tA-9"));
        Assert.Equal(new[] { "failed", "ready", "taken" }, Statuses(reply));
        // Only A-101 and the placeholder exist, so none of these runs created a sheet.
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount());
    }

    [Fact]
    public void ViewportScanAndAlignMoveViewportsByMillimetres()
    {
        var (doc, ui, sheet, plan) = Sheeted();
        // The viewport is pinned so that the align runs must deal with a pinned viewport.
        var vp = Model.Change(doc, () =>
        {
            var v = Viewport.Create(doc, sheet.Id, plan.Id, new XYZ(1, 0.5, 0));
            v.Pinned = true;
            return v;
        });

        var scan = Reply(ViewportAlign.Scan(ui));
        var row = scan.GetProperty("sheets")[0].GetProperty("viewports")[0];
        // Scan reports centres in millimetres: (1, 0.5) ft × 304.8 = (304.80, 152.40).
        Assert.Equal("[304.80,152.40]", row.GetProperty("center").GetRawText().Replace(" ", ""));
        Assert.True(row.GetProperty("pinned").GetBoolean());

        // U 1 lets pinned viewports move. A rows give a viewport UniqueId and dx, dy in mm, and
        // 152.4 mm is 0.5 ft, so the centre goes from (1, 0.5) to (1.5, 0). An unknown id is
        // reported missing.
        var reply = Reply(ViewportAlign.Run(ui, $"M\tapply\nU\t1\nA\t{vp.UniqueId}\t152.4\t-152.4\nA\tnone\t1\t1"));
        Assert.Equal(new[] { "moved", "missing" }, Statuses(reply));
        Assert.True(vp.GetBoxCenter().IsAlmostEqualTo(new XYZ(1.5, 0, 0)));
        // Moving does not unpin the viewport.
        Assert.True(vp.Pinned);

        // Without U 1 the pinned viewport is reported pinned and keeps its centre.
        reply = Reply(ViewportAlign.Run(ui, $"M\tapply\nA\t{vp.UniqueId}\t10\t10"));
        Assert.Equal(new[] { "pinned" }, Statuses(reply));
        Assert.True(vp.GetBoxCenter().IsAlmostEqualTo(new XYZ(1.5, 0, 0)));
    }

    /// <summary>A new empty folder of the test run.</summary>
    private static string Folder()
    {
        // The GUID in N format gives each call a folder name no other test uses.
        var dir = Path.Combine(Model.Home, "out-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SheetListAndSheetExportWritePdfAndDwgFilesNamedByThePayload()
    {
        var (doc, ui, sheet, plan) = Sheeted();
        // The two revisions are numbered 1 and 2; only the later one goes on the sheet, which is
        // why the list reports revision "2".
        new Revision(doc, "İhale");
        var latest = new Revision(doc, "Uygulama");
        Model.Change(doc, () =>
        {
            Viewport.Create(doc, sheet.Id, plan.Id, XYZ.Zero);
            sheet.SetAdditionalRevisionIds(new[] { latest.Id });
        });
        // A DWG setup named AIA lets the D row select it and appears in dwgSetups.
        new ExportDWGSettings(doc, "AIA");
        var dir = Folder();

        var list = Reply(SheetExport.List(ui));
        Assert.True(list.GetProperty("sheets")[0].GetProperty("printable").GetBoolean());
        Assert.Equal("2", list.GetProperty("sheets")[0].GetProperty("revision").GetString());
        Assert.Equal("[\"AIA\"]", list.GetProperty("dwgSetups").GetRawText());

        // F rows pick formats, D the DWG setup, O the target folder, and E a sheet with a file
        // base name; each format adds its own extension.
        var payload = $"F\tpdf\nF\tdwg\nD\tAIA\nO\t{dir}\nE\t{sheet.UniqueId}\tA-101 Ground";
        var reply = Reply(SheetExport.Run(ui, payload));
        var row = reply.GetProperty("rows")[0];
        Assert.Equal("done", row.GetProperty("status").GetString());
        Assert.Equal("[\"A-101 Ground.pdf\",\"A-101 Ground.dwg\"]", row.GetProperty("files").GetRawText());
        Assert.Equal(new[] { "A-101 Ground.dwg", "A-101 Ground.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToArray());
        // The PDF text carries the sheet number and name joined by " - ".
        Assert.Contains("A-101 - Ground", File.ReadAllText(Path.Combine(dir, "A-101 Ground.pdf")));

        // Running the same payload again finds the files and reports exists; W 1 allows
        // overwriting and the row is done again.
        Assert.Equal(new[] { "exists" }, Statuses(Reply(SheetExport.Run(ui, payload))));
        Assert.Equal(new[] { "done" }, Statuses(Reply(SheetExport.Run(ui, payload + "\nW\t1"))));
    }

    [Fact]
    public void SheetExportRefusesBadFoldersAndRows()
    {
        var (doc, ui, sheet, _) = Sheeted();
        var placeholder = new ViewSheet(doc, "P-1", "Later") { IsPlaceholder = true };
        var dir = Folder();

        // Without any F format row the run fails; a folder that does not exist gives badFolder and
        // is not created.
        Assert.Equal("failed", Reply(SheetExport.Run(ui, $"O\t{dir}\nE\t{sheet.UniqueId}\tA")).GetProperty("reason").GetString());
        Assert.Equal("badFolder", Reply(SheetExport.Run(ui, $"F\tpdf\nO\t{Path.Combine(dir, "none")}\nE\t{sheet.UniqueId}\tA")).GetProperty("reason").GetString());
        // Trace: an unknown id is notFound and the placeholder is notPrintable. A name ending in a
        // dot is invalidName. D is done, and d is a duplicate of D ignoring case, so only one file
        // is written.
        var reply = Reply(SheetExport.Run(ui, string.Join("\n", "F\tpdf", $"O\t{dir}", "E\tgone\tA", $"E\t{placeholder.UniqueId}\tB",
            $"E\t{sheet.UniqueId}\tC.", $"E\t{sheet.UniqueId}\tD", $"E\t{sheet.UniqueId}\td")));
        Assert.Equal(new[] { "notFound", "notPrintable", "invalidName", "done", "duplicate" }, Statuses(reply));
        Assert.Single(Directory.GetFiles(dir));

        // Bridge: "sheet-folder\n<path>". A folder outside the export root is refused; the last
        // export folder reaches the open call, which has no explorer.exe here.
        Assert.Equal("Klasör bulunamadı. / The folder was not found.", Reply(SheetExport.OpenFolder(Path.GetTempPath())).GetProperty("message").GetString());
        Assert.Contains("explorer.exe", Reply(SheetExport.OpenFolder(dir)).GetProperty("message").GetString());
    }

    [Fact]
    public void NwcInfoAndNwcExportWriteTheModelAndA3DView()
    {
        var (doc, ui) = Model.Project("Proje");
        var wall = Model.Box(doc, BuiltInCategory.OST_Walls, 0, 0, 0, name: "Duvar");
        Model.Box(doc, BuiltInCategory.OST_Rooms, 0, 0, 0, name: "Oda");
        new Revision(doc, "Görüş için");
        // This 3D view is the one Info lists.
        var coord = new View3D(doc, "Coord");
        var dir = Folder();

        var info = Reply(NwcExport.Info(ui));
        Assert.True(info.GetProperty("available").GetBoolean());
        Assert.Equal(coord.UniqueId, info.GetProperty("views")[0].GetProperty("uniqueId").GetString());

        // C, W and P set export options that the file header echoes; D is the folder. Each E row
        // exports either the whole model or one 3D view by UniqueId, under the given base name.
        var reply = Reply(NwcExport.Run(ui, $"C\tinternal\nW\t1\nP\tnone\nD\t{dir}\nE\tmodel\tWhole model\nE\t{coord.UniqueId}\tCoord"));
        Assert.Equal(new[] { "done", "done" }, Statuses(reply));
        Assert.Equal("Coord.nwc", reply.GetProperty("rows")[1].GetProperty("file").GetString());
        var nwc = File.ReadAllText(Path.Combine(dir, "Whole model.nwc"));
        // Model items are written as element id, category and name separated by tabs.
        Assert.Contains(wall.Id + "\tWalls\tDuvar", nwc);
        // Rooms only with R 1; revisions are annotation, not model items.
        Assert.StartsWith("NWC Internal links=False levels=True parameters=None\n", nwc);
        Assert.DoesNotContain("Oda", nwc);
        Assert.DoesNotContain("Revisions", nwc);
        Assert.True(File.Exists(Path.Combine(dir, "Coord.nwc")));
    }

    [Fact]
    public void NwcBatchOpensExportsAndClosesWorksharedModelFiles()
    {
        var (_, ui) = Model.Project();
        var dir = Folder();
        // The model is saved as a workshared file and closed, so the batch must open it from disk
        // itself.
        var arch = new Document(ui.Application, "Arch");
        Model.Box(arch, BuiltInCategory.OST_Walls, 0, 0, 0, name: "Duvar");
        arch.EnableWorksharing("Shared Levels and Grids", "Mimari");
        var path = Path.Combine(dir, "Arch.rvt");
        arch.SaveAs(path);
        arch.Close(false);

        // F rows give a model path and an output base name; a path with no file is notFound.
        var reply = Reply(NwcExport.Batch(ui, $"D\t{dir}\nF\t{path}\tArch\nF\t{Path.Combine(dir, "none.rvt")}\tNone"));
        Assert.Equal(new[] { "done", "notFound" }, Statuses(reply));
        Assert.Equal(path, reply.GetProperty("rows")[0].GetProperty("path").GetString());
        Assert.Contains("Duvar", File.ReadAllText(Path.Combine(dir, "Arch.nwc")));
        // The batch closes each document it opened, so none stays open under the saved path.
        Assert.DoesNotContain(ui.Application.Documents, d => d.PathName == path);
    }

    [Fact]
    public void NwcExportAnswersEachStatusAndKeepsAChosenFolderBesideItsRoot()
    {
        var (doc, ui) = Model.Project("Proje");
        var dir = Folder();
        // A pre-existing Old.nwc makes an Old row hit exists when no W row is sent.
        File.WriteAllText(Path.Combine(dir, "Old.nwc"), "");
        // Trace: "A:\0" is invalidName, Old is exists, and gone is notFound. x is a duplicate of
        // the gone row's X, because names are compared ignoring case even against rows that
        // failed. The second Old is also a duplicate.
        var reply = Reply(NwcExport.Run(ui, $"D\t{dir}\nE\tmodel\tA:\0\nE\tmodel\tOld\nE\tgone\tX\nE\tmodel\tx\nE\tmodel\tOld"));
        Assert.Equal(new[] { "invalidName", "exists", "notFound", "duplicate", "duplicate" }, Statuses(reply));
        Assert.Equal("badFolder", Reply(NwcExport.Run(ui, $"D\t{Path.Combine(dir, "none")}\nE\tmodel\tA")).GetProperty("reason").GetString());

        // A folder whose name only starts like the exporters' root is the user's own and stays.
        // (On Linux the Documents folder is HOME/Documents once it exists.)
        var beside = Directory.CreateDirectory(Path.Combine(Model.Home, "Documents", "LanmeTo Backup")).FullName;
        // The run goes on to its rows here, so the only status comes from the unknown element.
        Assert.Equal(new[] { "notFound" }, Statuses(Reply(NwcExport.Run(ui, $"D\t{beside}\nE\tgone\tA"))));
        Assert.True(Directory.Exists(beside));

        // This is a static flag, and the finally restores it so that other tests still see an
        // installed exporter.
        OptionalFunctionalityUtils.NavisworksExporterInstalled = false;
        try { Assert.Equal("noExporter", Reply(NwcExport.Batch(ui, $"D\t{dir}\nF\t{dir}\tA")).GetProperty("reason").GetString()); }
        finally { OptionalFunctionalityUtils.NavisworksExporterInstalled = true; }
    }
}
