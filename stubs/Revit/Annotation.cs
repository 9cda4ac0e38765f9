// A stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll), written from the add-in's calls:
// phases and the rooms that elements and doors stand in, display units and parsing typed values,
// picking elements one at a time, drafting views with detail lines and text notes, and the cell
// table of a schedule. Every answer is worked out from the model the test built.
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>The phase the element was created in; set by the host when it places the element.</summary>
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>The project's phases in their order.</summary>
    public partial class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> items;
        internal PhaseArray(IEnumerable<Phase> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Phase get_Item(int index) => items[index];
        public IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Document
    {
        public PhaseArray Phases => new(Elements.OfType<Phase>());

        /// <summary>The room of that phase whose extent holds the point, or null.</summary>
        public Room? GetRoomAtPoint(XYZ point, Phase phase) =>
            Elements.OfType<Room>().FirstOrDefault(r => r.CreatedPhaseId == phase.Id && r.Box is { } b
                && point.X >= b.Min.X && point.X <= b.Max.X && point.Y >= b.Min.Y && point.Y <= b.Max.Y
                && point.Z >= b.Min.Z && point.Z <= b.Max.Z);

        internal Phase? LastPhase => Elements.OfType<Phase>().LastOrDefault();

        /// <summary>How the project shows numbers: metric shows lengths in millimetres, imperial in feet.</summary>
        public UnitSystem DisplayUnitSystem { get; set; } = UnitSystem.Metric;
        public Units GetUnits() => new(DisplayUnitSystem);

        public Autodesk.Revit.Creation.Document Create => new(this);
    }

    public partial class FamilyInstance
    {
        /// <summary>The way the instance faces, turned with its location's rotation.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                double a = (Location as LocationPoint)?.Rotation ?? 0;
                return new XYZ(-Math.Sin(a), Math.Cos(a), 0);
            }
        }

        private XYZ? Spot => (Location as LocationPoint)?.Point ?? (Box is { } b ? (b.Min + b.Max) / 2.0 : null);

        private Room? RoomAt(XYZ? point, Phase? phase) => point is null || phase is null ? null : Document.GetRoomAtPoint(point, phase);

        // A door's two rooms are found a foot to either side of its point: "to" on the facing side.
        public Room? get_Room(Phase phase) => RoomAt(Spot, phase);
        public Room? get_ToRoom(Phase phase) => RoomAt(Spot is { } p ? p + FacingOrientation : null, phase);
        public Room? get_FromRoom(Phase phase) => RoomAt(Spot is { } p ? p - FacingOrientation : null, phase);
        public Room? Room => RoomAt(Spot, Document.LastPhase);
        public Room? ToRoom => Spot is null || Document.LastPhase is not { } ph ? null : get_ToRoom(ph);
        public Room? FromRoom => Spot is null || Document.LastPhase is not { } ph ? null : get_FromRoom(ph);
    }

    public enum UnitSystem { Metric, Imperial }

    /// <summary>The display units of a project: how many display units make one internal unit, per spec.</summary>
    public partial class Units
    {
        public Units(UnitSystem unitSystem) { UnitSystem = unitSystem; }
        public UnitSystem UnitSystem { get; }

        internal (double PerInternal, string Symbol)? Display(ForgeTypeId spec)
        {
            bool metric = UnitSystem == UnitSystem.Metric;
            if (spec == SpecTypeId.Length) return metric ? (304.8, "mm") : (1.0, "'");
            if (spec == SpecTypeId.Area) return metric ? (0.09290304, "m²") : (1.0, "SF");
            return null;
        }
    }

    public static partial class UnitUtils
    {
        public static bool IsMeasurableSpec(ForgeTypeId spec) => new Units(UnitSystem.Metric).Display(spec) is not null;
    }

    public static partial class UnitFormatUtils
    {
        /// <summary>Reads a number given in the project's display units (its symbol may follow) into internal units.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (units.Display(specTypeId) is not { } d) return false;
            var text = (stringToParse ?? "").Trim();
            if (text.EndsWith(d.Symbol, StringComparison.Ordinal)) text = text[..^d.Symbol.Length].Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var shown)) return false;
            value = shown / d.PerInternal;
            return true;
        }
    }

    public partial class Parameter
    {
        /// <summary>Leaves the parameter with no value: only a shared one that hides when it has none.</summary>
        public bool ClearValue()
        {
            Element.Document.Changing();
            if (Element.Document.GetElement(Id) is not SharedParameterElement { } sp || !sp.ShouldHideWhenNoValue())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter cannot be cleared.");
            if (IsReadOnly) return false;
            value = null;
            return true;
        }
    }

    /// <summary>The element that stands for a shared parameter in the project.</summary>
    public partial class SharedParameterElement : Element
    {
        public SharedParameterElement(Document document, string name, Guid guid, bool hideWhenNoValue = false)
            : base(document, BuiltInCategory.INVALID, name) { GuidValue = guid; hide = hideWhenNoValue; }
        public Guid GuidValue { get; }
        private readonly bool hide;
        public bool ShouldHideWhenNoValue() => hide;
    }

    public partial class ViewDrafting
    {
        /// <summary>A new, empty drafting view of the given type under the next free default name.</summary>
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.Changing();
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting })
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view type.");
            int n = 1;
            while (document.Elements.OfType<View>().Any(v => v.ViewType == ViewType.DraftingView && v.Name == "Drafting " + n)) n++;
            var view = new ViewDrafting(document, "Drafting " + n);
            view.SetTypeIdOnCreate(viewFamilyTypeId);
            return view;
        }
    }

    public abstract partial class CurveElement : Element
    {
        protected CurveElement(Document document, BuiltInCategory category, Curve curve) : base(document, category, "") { GeometryCurve = curve; }
        public Curve GeometryCurve { get; }
    }

    /// <summary>A line drawn in one view only.</summary>
    public partial class DetailCurve : CurveElement
    {
        internal DetailCurve(Document document, View view, Curve curve) : base(document, BuiltInCategory.OST_Lines, curve) { OwnerViewId = view.Id; }
    }

    public partial class DetailLine : DetailCurve
    {
        internal DetailLine(Document document, View view, Line line) : base(document, view, line) { }
    }

    /// <summary>A text style; TEXT_SIZE holds the printed letter height in feet.</summary>
    public partial class TextNoteType : ElementType
    {
        public TextNoteType(Document document, string name, double textSize) : base(document, BuiltInCategory.OST_TextNotes, name)
        {
            new Parameter(this, "Text Size", StorageType.Double, textSize, BuiltInParameter.TEXT_SIZE);
        }
    }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public partial class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
    }

    /// <summary>A text placed in one view.</summary>
    public partial class TextNote : Element
    {
        private TextNote(Document document, View view, XYZ coord, string text, TextNoteOptions options)
            : base(document, BuiltInCategory.OST_TextNotes, "")
        {
            OwnerViewId = view.Id;
            SetTypeIdOnCreate(options.TypeId);
            Coord = coord;
            this.text = text;
            HorizontalAlignment = options.HorizontalAlignment;
            VerticalAlignment = options.VerticalAlignment;
        }

        public XYZ Coord { get; }
        private string text;
        public string Text { get => text; set { Document.Changing(); text = value; } }
        public HorizontalTextAlignment HorizontalAlignment { get; }
        public VerticalTextAlignment VerticalAlignment { get; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.Changing();
            if (document.GetElement(viewId) is not View view || view.IsTemplate || view is View3D || view is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Text cannot be placed in this view.");
            if (document.GetElement(options.TypeId) is not TextNoteType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a text note type.");
            if (string.IsNullOrEmpty(text))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
            return new TextNote(document, view, position, text, options);
        }
    }

    public enum SectionType { None = -1, Header, Body, Summary, Footer }

    /// <summary>What a schedule lists: elements of one category (or any model category) and a column per field.</summary>
    public partial class ScheduleDefinition
    {
        internal ScheduleDefinition(ElementId categoryId, IList<string> fields) { CategoryId = categoryId; Fields = fields; }
        public ElementId CategoryId { get; }
        internal IList<string> Fields { get; }
        public int GetFieldCount() => Fields.Count;
    }

    public partial class ViewSchedule
    {
        private ElementId scheduleCategory = ElementId.InvalidElementId;
        private List<string> fields = new();

        /// <summary>A schedule of a category (INVALID for a multi-category one) with a column per parameter name.</summary>
        public ViewSchedule(Document document, string name, BuiltInCategory category, params string[] fields)
            : this(document, name)
        {
            if (category != BuiltInCategory.INVALID) scheduleCategory = new ElementId(category);
            this.fields = fields.ToList();
        }

        public ScheduleDefinition Definition => new(scheduleCategory, fields.ToList());

        public TableData GetTableData() => new(Cells());

        public string GetCellText(SectionType sectionType, int row, int column) =>
            GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        // The title in the header; the field names and then a row per listed element in the body.
        private Dictionary<SectionType, List<string[]>> Cells()
        {
            var body = new List<string[]> { fields.ToArray() };
            foreach (var e in Document.Elements.Where(e => e is not ElementType && !e.ViewSpecific && e.Category is { } c
                && (scheduleCategory == ElementId.InvalidElementId ? c.CategoryType == CategoryType.Model : c.Id == scheduleCategory)))
            {
                body.Add(fields.Select(f =>
                {
                    var p = e.LookupParameter(f) ?? Document.GetElement(e.GetTypeId())?.LookupParameter(f);
                    return p is null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
                }).ToArray());
            }
            return new Dictionary<SectionType, List<string[]>>
            {
                [SectionType.Header] = new() { new[] { Name } },
                [SectionType.Body] = body,
            };
        }
    }

    public partial class TableData
    {
        private readonly Dictionary<SectionType, List<string[]>> sections;
        internal TableData(Dictionary<SectionType, List<string[]>> sections) { this.sections = sections; }
        public int NumberOfSections => sections.Count;
        public TableSectionData GetSectionData(SectionType sectionType) =>
            new(sections.TryGetValue(sectionType, out var rows) ? rows : new List<string[]>());
    }

    /// <summary>One section of a table; rows and columns are numbered from zero.</summary>
    public partial class TableSectionData
    {
        private readonly List<string[]> rows;
        internal TableSectionData(List<string[]> rows) { this.rows = rows; }
        public int NumberOfRows => rows.Count;
        public int NumberOfColumns => rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= rows.Count || column < 0 || column >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The cell is outside the section.");
            return column < rows[row].Length ? rows[row][column] : "";
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>A room placed in a phase over the rectangle from min to max (its height from min.Z to max.Z).</summary>
        public Room(Document document, Level? level, string number, string name, Phase phase, XYZ min, XYZ max)
            : this(document, level, number, name, (min + max) / 2.0, (max.X - min.X) * (max.Y - min.Y))
        {
            CreatedPhaseId = phase.Id;
            Box = new BoundingBoxXYZ { Min = min, Max = max };
            new Parameter(this, "Phase", StorageType.ElementId, phase.Id, BuiltInParameter.ROOM_PHASE, isReadOnly: true);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's factory for elements that have no create call of their own.</summary>
    public partial class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            document.Changing();
            if (view.IsTemplate || view is View3D || view is ViewSchedule || view.Document != document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Detail lines cannot be drawn in this view.");
            return geometryCurve is Line line ? new DetailLine(document, view, line) : new DetailCurve(document, view, geometryCurve);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    /// <summary>Decides which elements a pick may take.</summary>
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        /// <summary>The elements the user will click, in order; Esc comes when none is left.</summary>
        public Queue<Element> Picks { get; } = new();

        /// <summary>Waits for a click the filter allows; a click on a refused element does nothing.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                var e = Picks.Dequeue();
                if (document.GetElement(e.Id) is not null && (selectionFilter is null || selectionFilter.AllowElement(e)))
                    return new Reference(e);
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string message) : base(message) { }
    }
}
