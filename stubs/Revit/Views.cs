// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: views, view types and
// 3D views with their section boxes.
namespace Autodesk.Revit.DB;

public enum ViewType
{
    Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD,
    Schedule, DrawingSheet, DraftingView, Legend, Report, ProjectBrowser, SystemBrowser, CostReport,
    LoadsReport, PresureLossReport, PanelSchedule, ColumnSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal,
}

public enum ViewFamily
{
    Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport,
    Legend, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, Elevation, Section, Detail, FloorPlan,
    CeilingPlan, AreaPlan, Drafting, Sheet,
}

/// <summary>A view. Hidden elements and categories decide what it shows.</summary>
public partial class View : Element
{
    internal readonly HashSet<ElementId> HiddenElements = new();
    internal readonly HashSet<ElementId> HiddenCategories = new();

    public View(Document document, ViewType viewType, string name, bool isTemplate = false)
        : base(document, BuiltInCategory.OST_Views, name)
    {
        ViewType = viewType;
        IsTemplate = isTemplate;
    }

    /// <summary>Views of one type (sheets aside) take unique names.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (ViewType != ViewType.DrawingSheet && Document.Elements.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            base.Name = value;
        }
    }

    public ViewType ViewType { get; }
    public bool IsTemplate { get; }
    public Level? GenLevel => Document.GetElement(LevelId) as Level;
    public virtual bool CanBePrinted => !IsTemplate && ViewType is not (ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined);

    private ElementId template = ElementId.InvalidElementId;
    /// <summary>
    /// This stub takes any id, while Revit rejects an id that is not a valid template for this
    /// view.
    /// </summary>
    public ElementId ViewTemplateId { get => template; set { Document.Changing(); template = value; } }

    private int scale = 100;
    /// <summary>
    /// This stub takes any integer, while Revit rejects scales outside its allowed range.
    /// </summary>
    public int Scale { get => scale; set { Document.Changing(); scale = value; } }

    internal virtual bool Shows(Element e) => !HiddenElements.Contains(e.Id) && !HiddenCategories.Contains(e.CategoryId) && ShowsWorkset(e);
}

public partial class ViewFamilyType : ElementType
{
    public ViewFamilyType(Document document, ViewFamily viewFamily, string name) : base(document, BuiltInCategory.INVALID, name)
    { ViewFamily = viewFamily; }
    public ViewFamily ViewFamily { get; }
}

public partial class View3D : View
{
    public View3D(Document document, string name, bool isPerspective = false, bool isTemplate = false)
        : base(document, ViewType.ThreeD, name, isTemplate) { IsPerspective = isPerspective; }

    public bool IsPerspective { get; }

    private bool sectionBoxActive;
    public bool IsSectionBoxActive { get => sectionBoxActive; set { Document.Changing(); sectionBoxActive = value; } }

    private BoundingBoxXYZ sectionBox = new();
    public void SetSectionBox(BoundingBoxXYZ box)
    {
        Document.Changing();
        sectionBox = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = box.Transform };
    }
    public BoundingBoxXYZ GetSectionBox() => new() { Min = sectionBox.Min, Max = sectionBox.Max, Transform = sectionBox.Transform };

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        document.Changing();
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view type.");
        var view = new View3D(document, "{3D}");
        view.SetTypeIdOnCreate(viewFamilyTypeId);
        return view;
    }
}
