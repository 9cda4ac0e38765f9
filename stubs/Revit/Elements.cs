// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: the kinds of element
// that several tools share (locations and curves, walls and other host objects, families and their
// instances, rooms, plans, sheets and viewports, datums, links and imports, phases, materials).
// The host creates these with the constructors; the add-in's own create calls are on each class.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        public double Rotation { get; }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public partial class Element
    {
        private Location? location;
        /// <summary>Where the element stands; set by the host when it places the element.</summary>
        public Location? Location { get => location; set => location = value; }

        private bool pinned;
        public virtual bool Pinned { get => pinned; set { Document.Changing(); pinned = value; } }
    }

    public abstract partial class GeometryObject { }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        /// <summary>
        /// Length here is the straight distance between the two endpoints, and Evaluate below
        /// interpolates along that chord, for any curve that does not override them; Revit measures
        /// and evaluates along the curve's own shape.
        /// </summary>
        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public virtual XYZ Evaluate(double parameter, bool normalized) =>
            GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * (normalized ? parameter : parameter / Math.Max(Length, 1e-12));
        public abstract Curve CreateTransformed(Transform transform);
        /// <summary>
        /// Every curve in this stub reports itself bound, and nothing here makes an unbound curve;
        /// in Revit, unbound curves such as those from Line.CreateUnbound report false.
        /// </summary>
        public virtual bool IsBound => true;
    }

    public partial class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // This stub rejects only endpoints closer than 1e-9 feet. Revit also throws this
            // exception when the line would be shorter than the application's short-curve
            // tolerance, which is far larger, so short lines that pass here can fail in Revit.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are too close together.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public XYZ Direction => (end - start).Normalize();
        public XYZ Origin => start;
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
    }

    public partial class HostObject : Element
    {
        public HostObject(Document document, BuiltInCategory category, ElementId typeId, string name = "") : base(document, category, name)
        { SetTypeIdOnCreate(typeId); }

        /// <summary>Doors, windows and other instances hosted here go with it.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.Host?.Id == Id).Select(f => f.Id).ToList();

        /// <summary>
        /// FindInserts above ignores its four flags and returns only family instances whose Host is
        /// this element. Revit uses those flags to decide whether rectangular openings, shadows and
        /// embedded walls are included.
        /// </summary>
        public override IEnumerable<ElementId> Dependents() => base.Dependents().Concat(FindInserts(true, false, false, false));
    }

    public partial class HostObjAttributes : ElementType
    {
        public HostObjAttributes(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
    }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public partial class WallType : HostObjAttributes
    {
        public WallType(Document document, string name, WallKind kind = WallKind.Basic, double width = 0.5)
            : base(document, BuiltInCategory.OST_Walls, name) { Kind = kind; this.width = width; FamilyName = kind + " Wall"; }
        public WallKind Kind { get; }
        private double width;
        public double Width { get => width; set { Document.Changing(); width = value; } }
    }

    public partial class Wall : HostObject
    {
        /// <summary>A wall along the curve on the level, as the host has it.</summary>
        public Wall(Document document, Curve curve, WallType type, ElementId levelId, double height = 10)
            : base(document, BuiltInCategory.OST_Walls, type.Id, "")
        {
            Location = new LocationCurve(curve);
            LevelId = levelId;
            var level = document.GetElement(levelId) as Level;
            double z = level?.Elevation ?? 0;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            Box = new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), z),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), z + height),
            };
            new Parameter(this, "Base Constraint", StorageType.ElementId, levelId, BuiltInParameter.WALL_BASE_CONSTRAINT);
            new Parameter(this, "Unconnected Height", StorageType.Double, height, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        }

        public WallType WallType => (WallType)Document.GetElement(GetTypeId())!;
        public override string Name { get => WallType.Name; set => base.Name = value; }
        public double Width => WallType.Width;
        public bool Flipped { get; set; }
        public XYZ Orientation
        {
            get
            {
                var c = ((LocationCurve)Location!).Curve;
                var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var n = new XYZ(d.Y, -d.X, 0);
                return Flipped ? -n : n;
            }
        }
    }

    public partial class Family : Element
    {
        public Family(Document document, string name, BuiltInCategory category, bool isInPlace = false, bool isEditable = true)
            : base(document, BuiltInCategory.INVALID, name)
        {
            familyCategory = new ElementId(category);
            IsInPlace = isInPlace;
            IsEditable = isEditable;
        }

        private readonly ElementId familyCategory;
        public Category? FamilyCategory => Document.Settings.Categories.ById(familyCategory);
        public bool IsInPlace { get; }
        public bool IsEditable { get; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Elements.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id).ToHashSet();
        public override IEnumerable<ElementId> Dependents() => base.Dependents().Concat(GetFamilySymbolIds());
    }

    public partial class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document, Family family, string name)
            : base(document, family.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID, name)
        { FamilyId = family.Id; }

        internal ElementId FamilyId { get; }
        public Family Family => (Family)Document.GetElement(FamilyId)!;
        public override string FamilyName { get => Family.Name; set { } }
        private bool active = true;
        public bool IsActive => active;
        public void Activate() { Document.Changing(); active = true; }
        public override IEnumerable<ElementId> Dependents() =>
            base.Dependents().Concat(Document.Elements.Where(e => e.GetTypeId() == Id && e is not ElementType).Select(e => e.Id));
    }

    public partial class FamilyInstance : Element
    {
        /// <summary>An instance of the symbol, standing at the point or hosted by another element.</summary>
        public FamilyInstance(Document document, FamilySymbol symbol, XYZ? point = null, Element? host = null, ElementId? levelId = null)
            : base(document, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, "")
        {
            SetTypeIdOnCreate(symbol.Id);
            Host = host;
            if (point is not null)
            {
                Location = new LocationPoint(point);
                Box = new BoundingBoxXYZ { Min = point - new XYZ(0.5, 0.5, 0), Max = point + new XYZ(0.5, 0.5, 1) };
            }
            if (levelId is not null) LevelId = levelId;
        }

        public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(GetTypeId())!;
        public override string Name { get => Symbol.Name; set => base.Name = value; }
        public Element? Host { get; }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan(Document document, ViewType viewType, string name, Level? level, bool isTemplate = false)
            : base(document, viewType, name, isTemplate) { if (level is not null) LevelId = level.Id; }
    }

    public partial class ViewDrafting : View
    {
        public ViewDrafting(Document document, string name) : base(document, ViewType.DraftingView, name) { }
    }

    public partial class ViewSchedule : View
    {
        public ViewSchedule(Document document, string name, bool isTitleblockRevisionSchedule = false, bool isInternalKeynoteSchedule = false, bool isTemplate = false)
            : base(document, ViewType.Schedule, name, isTemplate)
        {
            IsTitleblockRevisionSchedule = isTitleblockRevisionSchedule;
            IsInternalKeynoteSchedule = isInternalKeynoteSchedule;
        }
        public bool IsTitleblockRevisionSchedule { get; }
        public bool IsInternalKeynoteSchedule { get; }
    }

    /// <summary>A sheet; its number is unique in the model.</summary>
    public partial class ViewSheet : View
    {
        public ViewSheet(Document document, string number, string name) : base(document, ViewType.DrawingSheet, name)
        {
            CategoryId = new ElementId(BuiltInCategory.OST_Sheets);
            sheetNumber = number;
            // The latest revision the sheet shows, numbered as on the sheet.
            new Parameter(this, LabelUtils.GetLabelFor(BuiltInParameter.SHEET_CURRENT_REVISION), StorageType.String,
                builtIn: BuiltInParameter.SHEET_CURRENT_REVISION, isReadOnly: true)
            { Derive = () => GetAllRevisionIds() is { Count: > 0 } ids ? GetRevisionNumberOnSheet(ids[^1]) : "" };
        }

        private string sheetNumber;
        public string SheetNumber
        {
            get => sheetNumber;
            set
            {
                Document.Changing();
                if (Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.sheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number is already in use.");
                sheetNumber = value;
            }
        }

        public bool IsPlaceholder { get; set; }

        /// <summary>A new sheet with the next free number, and an instance of the title block on it.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.Changing();
            int n = 1;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.sheetNumber == n.ToString(System.Globalization.CultureInfo.InvariantCulture))) n++;
            var sheet = new ViewSheet(document, n.ToString(System.Globalization.CultureInfo.InvariantCulture), "Unnamed");
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                if (document.GetElement(titleBlockTypeId) is not FamilySymbol tb)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
                // The title block spans the sheet size its type gives, from the sheet's origin.
                new FamilyInstance(document, tb)
                {
                    OwnerViewId = sheet.Id,
                    Box = new BoundingBoxXYZ { Max = new XYZ(tb.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0,
                        tb.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0, 0) },
                };
            }
            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
        public IList<ElementId> GetAllViewports() =>
            Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
    }

    /// <summary>A view placed on a sheet; a view (but a legend) stands on one sheet at most.</summary>
    public partial class Viewport : Element
    {
        private Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ center)
            : base(document, BuiltInCategory.OST_Viewports, "")
        {
            SheetId = sheetId;
            ViewId = viewId;
            OwnerViewId = sheetId;
            this.center = center;
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        private XYZ center;
        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ point) { Document.Changing(); center = point; }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet
            && document.GetElement(viewId) is View v && v is not ViewSheet && !v.IsTemplate && v is not ViewSchedule
            && (v.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId));

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.Changing();
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return new Viewport(document, viewSheetId, viewId, point);
        }
    }

    public partial class Grid : Element
    {
        public Grid(Document document, string name, Curve curve) : base(document, BuiltInCategory.OST_Grids, name) { Curve = curve; }
        public Curve Curve { get; }
    }

    public partial class ReferencePlane : Element
    {
        public ReferencePlane(Document document, string name, XYZ bubbleEnd, XYZ freeEnd) : base(document, BuiltInCategory.OST_CLines, name)
        { BubbleEnd = bubbleEnd; FreeEnd = freeEnd; }
        public XYZ BubbleEnd { get; }
        public XYZ FreeEnd { get; }
    }

    public partial class RevitLinkType : ElementType
    {
        public RevitLinkType(Document document, string name) : base(document, BuiltInCategory.OST_RvtLinks, name) { }
    }

    public partial class RevitLinkInstance : Element
    {
        public RevitLinkInstance(Document document, RevitLinkType type, Document? linked = null)
            : base(document, BuiltInCategory.OST_RvtLinks, type.Name) { SetTypeIdOnCreate(type.Id); linkedDocument = linked; }
        private readonly Document? linkedDocument;
        public Document? GetLinkDocument() => linkedDocument;
    }

    public partial class CADLinkType : ElementType
    {
        public CADLinkType(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    }

    /// <summary>Imported or linked CAD; an import placed in one view is owned by it.</summary>
    public partial class ImportInstance : Element
    {
        public ImportInstance(Document document, CADLinkType type, bool isLinked, ElementId? ownerViewId = null)
            : base(document, BuiltInCategory.INVALID, type.Name)
        {
            SetTypeIdOnCreate(type.Id);
            IsLinked = isLinked;
            if (ownerViewId is not null) OwnerViewId = ownerViewId;
        }
        public bool IsLinked { get; }
    }

    public partial class Phase : Element
    {
        public Phase(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    }

    public partial class Material : Element
    {
        public Material(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    }

    public partial class SpatialElement : Element
    {
        public SpatialElement(Document document, BuiltInCategory category, string name) : base(document, category, name) { }
        /// <summary>
        /// In this stub the host sets Area directly, and it stays as set. In Revit, Area is
        /// read-only and is computed from the room's boundaries.
        /// </summary>
        public double Area { get; set; }
        public Level? Level => Document.GetElement(LevelId) as Level;

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER)!.Set(value);
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room; placed when it has a location and an area.</summary>
    public partial class Room : SpatialElement
    {
        public Room(Document document, Level? level, string number, string name, XYZ? point = null, double area = 0)
            : base(document, BuiltInCategory.OST_Rooms, "")
        {
            if (level is not null) LevelId = level.Id;
            if (point is not null) Location = new LocationPoint(point);
            Area = area;
            new Parameter(this, "Number", StorageType.String, number, BuiltInParameter.ROOM_NUMBER);
            new Parameter(this, "Name", StorageType.String, name, BuiltInParameter.ROOM_NAME);
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NAME)!.Set(value);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
