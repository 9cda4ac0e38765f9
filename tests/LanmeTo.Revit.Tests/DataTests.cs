/*
 * Tests the renumbering, mark scan, pick order, parameter write, table view and schedule commands
 * on models built by the test helpers. Each test builds its data and hands the command a
 * tab-separated text payload. It then parses the JSON string that comes back. Plan builds the two
 * rooms and two doors that most tests share, and Valued adds door parameters of each storage kind
 * for the parameter-write tests. Apply runs are expected to change the model and close their
 * transaction, preview runs to change nothing. Row statuses are checked in payload order.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

/// <summary>Numbering, marks, click order, bulk parameter values, table to drafting view and schedules.</summary>
public class DataTests
{
    /// <summary>
    /// Millimetres per foot: the replies give millimetres while the model keeps feet, so 5 ft *
    /// 304.8 = 1524 mm.
    /// </summary>
    private const double Ft = 304.8;

    /// <summary>
    /// Two rooms of one phase, side by side along Y (A below y=10, B above), a door on the line
    /// between them facing B, and a second door in room A.
    /// </summary>
    private sealed class Plan
    {
        public readonly Document Doc;
        public readonly UIApplication Ui;
        public readonly Phase Phase;
        public readonly Level Level;
        public readonly Room A, B;
        public readonly FamilySymbol DoorType;
        public readonly FamilyInstance Door, Door2;

        /// <summary>
        /// The unused first phase "Mevcut" makes the scan list two phases, with the rooms in the
        /// second. Door at (5,10) lies on the y=10 line shared by A and B, while Door2 at (2,2) is
        /// inside A.
        /// </summary>
        public Plan()
        {
            (Doc, Ui) = Model.Project("Proje");
            new Phase(Doc, "Mevcut");
            Phase = new Phase(Doc, "Yeni");
            Level = new Level(Doc, "KAT 01", 0);
            A = new Room(Doc, Level, "101", "Ofis", Phase, new XYZ(0, 0, 0), new XYZ(10, 10, 10));
            B = new Room(Doc, Level, "102", "Hol", Phase, new XYZ(0, 10, 0), new XYZ(10, 20, 10));
            DoorType = new FamilySymbol(Doc, new Family(Doc, "Kapı", BuiltInCategory.OST_Doors), "90x210");
            // Width sits on the type, not the instances, so both doors read one shared value and
            // the parameter-write tests see it at type level.
            new Parameter(DoorType, "Width", StorageType.Double, 0.0);
            Door = NewDoor(new XYZ(5, 10, 0), "D01");
            Door2 = NewDoor(new XYZ(2, 2, 0), "D02");
        }

        public FamilyInstance NewDoor(XYZ at, string mark)
        {
            // Puts the door in the same phase as the rooms.
            var d = new FamilyInstance(Doc, DoorType, at, levelId: Level.Id) { CreatedPhaseId = Phase.Id };
            new Parameter(d, "Mark", StorageType.String, mark, BuiltInParameter.ALL_MODEL_MARK);
            return d;
        }
    }

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Keeps row order, so the assertions check both each status and its position.
    /// </summary>
    private static string[] Statuses(JsonElement reply) =>
        reply.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("status").GetString()!).ToArray();

    [Fact]
    public void NumberScanListsPlacedRoomsAndDoorsWithTheirRooms()
    {
        var m = new Plan();
        // A room given no points; the scan is expected to leave it out, so only two rooms come
        // back.
        new Room(m.Doc, m.Level, "103", "Yerleşmemiş");
        var reply = Parse(Renumber.Scan(m.Ui));

        Assert.Equal(new[] { "Mevcut", "Yeni" }, reply.GetProperty("phases").EnumerateArray().Select(p => p.GetString()));
        var rooms = reply.GetProperty("rooms").EnumerateArray().ToList();
        Assert.Equal(2, rooms.Count);
        Assert.Equal("101", rooms[0].GetProperty("number").GetString());
        Assert.Equal("Ofis", rooms[0].GetProperty("name").GetString());
        Assert.Equal("KAT 01", rooms[0].GetProperty("level").GetString());
        Assert.Equal("Yeni", rooms[0].GetProperty("phase").GetString());
        // Room A spans 0 to 10 ft in X, so its middle is 5 ft * 304.8 = 1524 mm.
        Assert.Equal(1524, rooms[0].GetProperty("x").GetDouble());
        var door = reply.GetProperty("doors")[0];
        Assert.Equal("D01", door.GetProperty("mark").GetString());
        // The door sits at y = 10 ft = 3048 mm. It faces B, so B is its to-room and A its
        // from-room.
        Assert.Equal(3048, door.GetProperty("y").GetDouble());
        Assert.Equal(m.B.UniqueId, door.GetProperty("toRoom").GetString());
        Assert.Equal(m.A.UniqueId, door.GetProperty("fromRoom").GetString());
    }

    [Fact]
    public void NumberWritesRoomNumbersAndDoorMarks()
    {
        var m = new Plan();
        // A's " 201 " is trimmed to "201". B's 102 is its current number and "nope" matches
        // nothing. The X line is not an N row and yields no row, so five lines give four statuses.
        var reply = Parse(Renumber.Run(m.Ui,
            $"N\t{m.A.UniqueId}\t 201 \nN\t{m.Door.UniqueId}\tK-01\nN\t{m.B.UniqueId}\t102\nN\tnope\t1\nX\t{m.Door2.UniqueId}\tK-02"));

        // Only done rows count: A and the door.
        Assert.Equal(2, reply.GetProperty("written").GetInt32());
        Assert.Equal(new[] { "done", "done", "same", "notFound" }, Statuses(reply));
        Assert.Equal("201", m.A.Number);
        Assert.Equal("K-01", m.Door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());
        // Door2 was only named in the X line, so its mark stays D02.
        Assert.Equal("D02", m.Door2.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());
        // The run has closed its transaction, so the document is no longer open for changes.
        Assert.False(m.Doc.IsModifiable);
    }

    [Fact]
    public void NumberRefusesReadOnlyAndEmptyWork()
    {
        var m = new Plan();
        // A read-only mark makes the row fail, written stays 0 and the old mark is kept.
        m.Door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.IsReadOnly = true;
        var reply = Parse(Renumber.Run(m.Ui, $"N\t{m.Door.UniqueId}\tK-01"));
        Assert.Equal(0, reply.GetProperty("written").GetInt32());
        Assert.Equal(new[] { "failed" }, Statuses(reply));
        Assert.Equal("D01", m.Door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());

        var bare = Parse(Renumber.Run(m.Ui, ""));
        Assert.Equal("failed", bare.GetProperty("reason").GetString());
        // A fresh application has no active document, which gives noDocument before any row is
        // read.
        var none = Parse(Renumber.Run(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()), "N\tx\t1"));
        Assert.Equal("noDocument", none.GetProperty("reason").GetString());
    }

    [Fact]
    public void MarkScanGivesPointsAndRoomsOfTheNamedCategories()
    {
        var m = new Plan();
        // A generic model along a line in room B, one with a Mark and no point, one without a Mark.
        var beam = new Element(m.Doc, BuiltInCategory.OST_GenericModel, "Kiriş")
        {
            Location = new LocationCurve(Line.CreateBound(new XYZ(2, 12, 1), new XYZ(8, 12, 1))), CreatedPhaseId = m.Phase.Id,
        };
        new Parameter(beam, "Mark", StorageType.String, "G1", BuiltInParameter.ALL_MODEL_MARK);
        new Parameter(new Element(m.Doc, BuiltInCategory.OST_GenericModel), "Mark", StorageType.String, "G2", BuiltInParameter.ALL_MODEL_MARK);
        Model.Box(m.Doc, BuiltInCategory.OST_GenericModel, 1, 1, 0);

        // OST_Doors is listed twice and OST_Nothing is no category. The items hold each door once,
        // plus G1. G2 has no location and the box has no mark, so neither appears.
        var reply = Parse(Renumber.MarkScan(m.Ui, "C\tOST_Doors\nC\tOST_GenericModel\nC\tOST_Doors\nC\tOST_Nothing"));
        var items = reply.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(new[] { "D01", "D02", "G1" }, items.Select(i => i.GetProperty("mark").GetString()));
        // items[1] is D02, whose point (2,2) lies in room A.
        Assert.Equal(m.A.UniqueId, items[1].GetProperty("room").GetString());
        Assert.Equal("102", items[2].GetProperty("roomNumber").GetString());
        Assert.Equal("OST_GenericModel", items[2].GetProperty("bic").GetString());
        // The beam's midpoint is ((2+8)/2, 12) = (5, 12) ft. So x is 1524 mm, and y = 12 lies in
        // B's 10 to 20 band, giving room 102.
        Assert.Equal(1524, items[2].GetProperty("x").GetDouble());
        Assert.False(reply.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public void PickOrderKeepsClickOrderOnceAndRefusesOtherCategories()
    {
        var m = new Plan();
        var wall = Model.Box(m.Doc, BuiltInCategory.OST_Walls, 0, 0, 0);
        var picks = m.Ui.ActiveUIDocument!.Selection.Picks;
        // Picks in click order: the wall is the wrong category and the second Door2 is a repeat.
        // Both are dropped, leaving Door2 then Door.
        foreach (var e in new Element[] { m.Door2, wall, m.Door, m.Door2 }) picks.Enqueue(e);

        var reply = Parse(Renumber.PickOrder(m.Ui, "C\tOST_Doors"));
        Assert.Equal(new[] { m.Door2.UniqueId, m.Door.UniqueId }, reply.GetProperty("uids").EnumerateArray().Select(u => u.GetString()));

        // No category allows every element that has one.
        picks.Enqueue(wall);
        Assert.Equal(wall.UniqueId, Parse(Renumber.PickOrder(m.Ui, ""))
            .GetProperty("uids")[0].GetString());
    }

    /// <summary>Doors with instance values of each storage and a type Width.</summary>
    private static Plan Valued()
    {
        // Both doors get the same parameter names, so a row can name either door.
        var m = new Plan();
        foreach (var d in new[] { m.Door, m.Door2 })
        {
            new Parameter(d, "Fire Rating", StorageType.String, "EI60");
            new Parameter(d, "Count", StorageType.Integer, 1);
            new Parameter(d, "Openable", StorageType.Integer, 0, dataType: SpecTypeId.Boolean.YesNo);
            new Parameter(d, "Sill", StorageType.Double, 0.0);
            new Parameter(d, "Area", StorageType.Double, 1.0, dataType: SpecTypeId.Area, isReadOnly: true);
        }
        return m;
    }

    [Fact]
    public void ParamWritePreviewMarksEveryRowAndWritesNothing()
    {
        var m = Valued();
        string d1 = m.Door.UniqueId, d2 = m.Door2.UniqueId;
        // Ready, then same (d2 already EI60). Integer, yes/no and number rows with unparsable text
        // are bad values. Area is read-only and Yok does not exist. Width 900 and 1000 hit the one
        // shared type, so both conflict. An empty Count is a bad value and nope is not found. X
        // asks to clear Count, which cannot be cleared. M apply is followed by M preview, and
        // preview wins.
        var reply = Parse(ParamWrite.Run(m.Ui, string.Join("\n",
            $"V\t{d1}\tFire Rating\tEI90", $"V\t{d2}\tFire Rating\tEI60", $"V\t{d1}\tCount\tçok", $"V\t{d1}\tOpenable\tbelki",
            $"V\t{d1}\tSill\tabc", $"V\t{d1}\tArea\t5", $"V\t{d1}\tYok\t1", $"V\t{d1}\tWidth\t900", $"V\t{d2}\tWidth\t1000",
            $"V\t{d1}\tCount\t", "V\tnope\tCount\t1", $"X\t{d1}\tCount", "M\tapply", "M\tpreview")));

        Assert.Equal("preview", reply.GetProperty("mode").GetString());
        Assert.Equal(new[] { "ready", "same", "badValue", "badValue", "badValue", "readOnly", "noParameter", "conflict", "conflict", "badValue", "notFound", "cannotClear" },
            Statuses(reply));
        var rows = reply.GetProperty("rows");
        // The Width row resolves to the type, while the Yok row found no parameter and so has an
        // empty level.
        Assert.Equal("type", rows[7].GetProperty("level").GetString());
        Assert.Equal("", rows[6].GetProperty("level").GetString());
        // Preview left the instance and the type unchanged.
        Assert.Equal("EI60", m.Door.LookupParameter("Fire Rating")!.AsString());
        Assert.Equal(0.0, m.DoorType.LookupParameter("Width")!.AsDouble());
    }

    [Fact]
    public void ParamWriteApplyWritesEachStorageOnInstanceOrType()
    {
        var m = Valued();
        // A shared number that hides when empty can be cleared.
        var guid = Guid.NewGuid();
        new SharedParameterElement(m.Doc, "Sınıf", guid, hideWhenNoValue: true);
        new Parameter(m.Door, "Sınıf", StorageType.Integer, 2, guid: guid);
        string d1 = m.Door.UniqueId, d2 = m.Door2.UniqueId;
        // The X line clears Sınıf, and the last X line clears d2's Fire Rating.
        var reply = Parse(ParamWrite.Run(m.Ui, string.Join("\n", "M\tapply", $"X\t{d1}\tSınıf",
            $"V\t{d1}\tFire Rating\tEI90", $"V\t{d1}\tCount\t3", $"V\t{d1}\tOpenable\tEvet", $"V\t{d1}\tSill\t3000",
            $"V\t{d1}\tWidth\t900", $"V\t{d2}\tWidth\t900", $"X\t{d2}\tFire Rating")));

        // Eight rows from eight V/X lines. Both Width rows ask 900 of the shared type, so unlike
        // the preview they agree and both are written.
        Assert.Equal(Enumerable.Repeat("written", 8), Statuses(reply));
        Assert.Equal("instance", reply.GetProperty("rows")[0].GetProperty("level").GetString());
        Assert.False(m.Door.LookupParameter("Sınıf")!.HasValue);
        Assert.Equal("EI90", m.Door.LookupParameter("Fire Rating")!.AsString());
        Assert.Equal(3, m.Door.LookupParameter("Count")!.AsInteger());
        // "Evet" is read as yes and stored as 1.
        Assert.Equal(1, m.Door.LookupParameter("Openable")!.AsInteger());
        // 3000 mm / 304.8 is about 9.8425 ft, compared to nine decimals.
        Assert.Equal(3000 / Ft, m.Door.LookupParameter("Sill")!.AsDouble(), 9);
        Assert.Equal(900 / Ft, m.DoorType.LookupParameter("Width")!.AsDouble(), 9);
        // Clearing a text parameter leaves an empty string.
        Assert.Equal("", m.Door2.LookupParameter("Fire Rating")!.AsString());
        Assert.False(m.Doc.IsModifiable);

        // Revit's failure handling rolls the commit back: no row was written.
        UpdaterRegistry.RegisterUpdater(new PostsError(), m.Doc);
        reply = Parse(ParamWrite.Run(m.Ui, $"M\tapply\nV\t{d1}\tFire Rating\tEI30"));
        Assert.Equal(new[] { "failed" }, Statuses(reply));
        Assert.Equal("EI90", m.Door.LookupParameter("Fire Rating")!.AsString());
    }

    /// <summary>Another add-in's updater that leaves an error on every commit.</summary>
    private sealed class PostsError : IUpdater
    {
        public void Execute(UpdaterData data) => data.GetDocument().PostFailure(
            new FailureMessage(new FailureDefinitionId(Guid.NewGuid())) { Severity = FailureSeverity.Error, Description = "Cannot keep the change." });
    }

    /// <summary>A project with a drafting type and two text types, 2.5 and 3.5 mm.</summary>
    private static (Document Doc, UIApplication Ui) Drafting()
    {
        // Two text sizes exist, so the 2.5 in the S line has to pick the matching type, which the
        // reply names as textType.
        var (doc, ui) = Model.Project();
        new ViewFamilyType(doc, ViewFamily.Drafting, "Drafting View");
        new TextNoteType(doc, "3.5 mm", 3.5 / Ft);
        new TextNoteType(doc, "2.5 mm", 2.5 / Ft);
        return (doc, ui);
    }

    /// <summary>
    /// N is the view name, S holds scale 50 and text size 2.5 mm, W holds column widths in mm, and
    /// each R line is a row. The last row has only one cell.
    /// </summary>
    private const string Table = "N\tKapı Listesi\nS\t50\t2.5\nW\t20|60|30\nR\tNo\tAd\tAdet\nR\tD01\tKapı\t12\nR\tD02";

    [Fact]
    public void TableViewDrawsLinesAndOneTextPerCell()
    {
        var (doc, ui) = Drafting();
        var reply = Parse(TableView.Run(ui, "M\tapply\n" + Table));

        Assert.Equal("done", reply.GetProperty("status").GetString());
        Assert.Equal("2.5 mm", reply.GetProperty("textType").GetString());
        var view = (ViewDrafting)doc.GetElement(reply.GetProperty("view").GetString()!)!;
        Assert.Equal("Kapı Listesi", view.Name);
        Assert.Equal(50, view.Scale);
        var owned = new FilteredElementCollector(doc, view.Id).ToList();
        // Three columns need 4 vertical lines and three rows need 4 horizontal lines: 8 in all.
        Assert.Equal(8, owned.OfType<DetailCurve>().Count());
        var texts = owned.OfType<TextNote>().ToList();
        // One text per given cell: three header cells, three for D01 and one for D02, so 7.
        Assert.Equal(new[] { "No", "Ad", "Adet", "D01", "Kapı", "12", "D02" }, texts.Select(t => t.Text));
        // "Ad" sits 1.5 mm into the 60 mm column after 20 mm, half a 6 mm row down, at 1:50.
        Assert.Equal(21.5 * 50 / Ft, texts[1].Coord.X, 9);
        Assert.Equal(-3 * 50 / Ft, texts[1].Coord.Y, 9);
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void TableViewPreviewWritesNothingAndATakenNameIsRefused()
    {
        var (doc, ui) = Drafting();
        // The element count taken before the preview proves the preview added nothing.
        int count = new FilteredElementCollector(doc).GetElementCount();
        Assert.Equal("ready", Parse(TableView.Run(ui, "M\tpreview\n" + Table)).GetProperty("status").GetString());
        Assert.Equal(count, new FilteredElementCollector(doc).GetElementCount());

        // A floor plan whose name differs only in case is expected to block the table's name.
        new ViewPlan(doc, ViewType.FloorPlan, "kapı listesi", null);
        var taken = Parse(TableView.Run(ui, "M\tapply\n" + Table));
        Assert.Equal("taken", taken.GetProperty("status").GetString());
        Assert.Equal("", taken.GetProperty("view").GetString());
        // The refused run left no drafting view behind.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)));

        // A name with no rows is refused as failed.
        Assert.Equal("failed", Parse(TableView.Run(ui, "M\tapply\nN\tBoş")).GetProperty("reason").GetString());
    }

    [Fact]
    public void ScheduleListShowsReadableSchedulesAndReadGivesTheCells()
    {
        var m = Valued();
        // A door schedule with three fields, plus a schedule of no category and revision, keynote
        // and template schedules, which the list must skip.
        var doors = new ViewSchedule(m.Doc, "Kapı Çizelgesi", BuiltInCategory.OST_Doors, "Mark", "Fire Rating", "Width");
        new ViewSchedule(m.Doc, "all", BuiltInCategory.INVALID, "Mark");
        new ViewSchedule(m.Doc, "Revizyonlar", isTitleblockRevisionSchedule: true);
        new ViewSchedule(m.Doc, "Anahtar notlar", isInternalKeynoteSchedule: true);
        var template = new ViewSchedule(m.Doc, "Şablon", isTemplate: true);

        var list = Parse(ScheduleExport.List(m.Ui)).GetProperty("schedules").EnumerateArray().ToList();
        Assert.Equal(new[] { "all", "Kapı Çizelgesi" }, list.Select(s => s.GetProperty("name").GetString()));
        // The INVALID category is reported as an empty name.
        Assert.Equal("", list[0].GetProperty("category").GetString());
        Assert.Equal("Doors", list[1].GetProperty("category").GetString());

        // Surrounding spaces and a carriage return around the id are trimmed.
        var read = Parse(ScheduleExport.Read(m.Ui, " " + doors.UniqueId + "\r"));
        Assert.Equal(3, read.GetProperty("columns").GetInt32());
        var rows = read.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.GetString()).ToArray()).ToList();
        Assert.Equal(new[] { "Mark", "Fire Rating", "Width" }, rows[0]);
        // Width is stored as 0.0 and read as "0". The rows are the header plus one per door.
        Assert.Equal(new[] { "D01", "EI60", "0" }, rows[1]);
        Assert.Equal(3, rows.Count);

        // A template is not offered for reading, even by its own id.
        Assert.Equal("notFound", Parse(ScheduleExport.Read(m.Ui, template.UniqueId)).GetProperty("reason").GetString());
        Assert.Equal("failed", Parse(ScheduleExport.Read(m.Ui, "")).GetProperty("reason").GetString());
        var none = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Assert.Equal("noDocument", Parse(ScheduleExport.List(none)).GetProperty("reason").GetString());
    }
}
