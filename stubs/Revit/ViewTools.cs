// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: other open documents
// and copying elements between them (with duplicate type names), view templates and the default
// template of a view type.
namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>True for a model that is open only as a link of another one.</summary>
    public bool IsLinked { get; set; }
}

public partial class ViewFamilyType
{
    private ElementId defaultTemplate = ElementId.InvalidElementId;

    /// <summary>The template new views of this type get; it must be a template of the type's kind.</summary>
    public ElementId DefaultTemplateId
    {
        get => defaultTemplate;
        set
        {
            Document.Changing();
            if (value != ElementId.InvalidElementId
                && (Document.GetElement(value) is not View { IsTemplate: true } t || t.ViewType != View.TypeOf(ViewFamily)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view template does not fit this view type.");
            defaultTemplate = value;
        }
    }
}

public partial class View
{
    /// <summary>The kind of view a view family makes.</summary>
    internal static ViewType TypeOf(ViewFamily family) => family switch
    {
        ViewFamily.ThreeDimensional or ViewFamily.Walkthrough => ViewType.ThreeD,
        ViewFamily.FloorPlan => ViewType.FloorPlan,
        ViewFamily.CeilingPlan => ViewType.CeilingPlan,
        ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
        ViewFamily.AreaPlan => ViewType.AreaPlan,
        ViewFamily.Section => ViewType.Section,
        ViewFamily.Elevation => ViewType.Elevation,
        ViewFamily.Detail => ViewType.Detail,
        ViewFamily.Drafting => ViewType.DraftingView,
        ViewFamily.Legend => ViewType.Legend,
        ViewFamily.Schedule => ViewType.Schedule,
        ViewFamily.Sheet => ViewType.DrawingSheet,
        _ => ViewType.Undefined,
    };

    // Parameters a template leaves to its views; a new template controls them all.
    internal HashSet<ElementId> NonControlled = new();

    public ICollection<ElementId> GetNonControlledTemplateParameterIds() =>
        IsTemplate ? NonControlled.ToList() : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is not a template.");

    public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids)
    {
        Document.Changing();
        if (!IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is not a template.");
        NonControlled = ids.ToHashSet();
    }

    /// <summary>A template of this view's own kind fits it.</summary>
    public bool IsValidViewTemplate(ElementId templateId) =>
        Document.GetElement(templateId) is View { IsTemplate: true } t && t.ViewType == ViewType;

    /// <summary>The same kind of view in another document, with its own settings.</summary>
    internal virtual View CopyTo(Document target, string name) => new View(target, ViewType, name, IsTemplate);
}

public partial class View3D
{
    internal override View CopyTo(Document target, string name) => new View3D(target, name, IsPerspective, IsTemplate);
}

public partial class ViewPlan
{
    // The level is matched by name; a template has none.
    internal override View CopyTo(Document target, string name) =>
        new ViewPlan(target, ViewType, name, target.Elements.OfType<Level>().FirstOrDefault(l => l.Name == GenLevel?.Name), IsTemplate);
}

public enum DuplicateTypeAction { Abort, UseDestinationTypes }

public partial class DuplicateTypeNamesHandlerArgs
{
    internal DuplicateTypeNamesHandlerArgs(Document document, IList<ElementId> typeIds) { Document = document; this.typeIds = typeIds; }
    private readonly IList<ElementId> typeIds;
    public Document Document { get; }
    public ICollection<ElementId> GetTypeIds() => typeIds.ToList();
}

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public partial class CopyPasteOptions
{
    internal IDuplicateTypeNamesHandler? Handler { get; private set; }
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
}

public static partial class ElementTransformUtils
{
    /// <summary>
    /// Copies views (and dimension types) of another document into this one. A copy whose name is taken among views of
    /// its kind gets a number after its name. The type a copied view uses comes along unless the
    /// destination has a type of that name: then the handler decides, and without one the copy stops.
    /// </summary>
    public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document target, Transform? transform, CopyPasteOptions? options)
    {
        target.Changing();
        if (source == target)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The documents must differ.");
        var picked = ids.Select(id => source.GetElement(id) is { } e and (View or DimensionType) ? e
            : throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " cannot be copied.")).ToList();
        var views = picked.OfType<View>().ToList();

        var types = views.Select(v => source.GetElement(v.GetTypeId())).OfType<ElementType>().Concat(picked.OfType<DimensionType>()).Distinct().ToList();
        var clash = types.Where(t => target.Elements.OfType<ElementType>().Any(d => d.GetType() == t.GetType() && d.Name == t.Name)).ToList();
        if (clash.Count > 0 && (options?.Handler is null
            || options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(target, clash.Select(t => t.Id).ToList())) != DuplicateTypeAction.UseDestinationTypes))
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The copy was cancelled over duplicate type names.");

        var typeMap = new Dictionary<ElementId, ElementId>();
        var created = new List<ElementId>();
        foreach (var t in types)
        {
            var own = target.Elements.OfType<ElementType>().FirstOrDefault(d => d.GetType() == t.GetType() && d.Name == t.Name);
            if (own is null && t is ViewFamilyType vft)
            {
                own = new ViewFamilyType(target, vft.ViewFamily, vft.Name);
                created.Add(own.Id);
            }
            else if (own is null && t is DimensionType dim)
            {
                own = dim.CopyTo(target);
                created.Add(own.Id);
            }
            if (own is not null) typeMap[t.Id] = own.Id;
        }

        foreach (var v in views)
        {
            var name = v.Name;
            for (int n = 1; target.Elements.OfType<View>().Any(o => o.ViewType == v.ViewType && o.Name == name); n++)
                name = v.Name + " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var copy = v.CopyTo(target, name);
            copy.Scale = v.Scale;
            copy.HiddenCategories.UnionWith(v.HiddenCategories);
            copy.NonControlled = v.NonControlled.ToHashSet();
            if (typeMap.TryGetValue(v.GetTypeId(), out var typeId)) copy.SetTypeIdOnCreate(typeId);
            foreach (var p in v.Params)
                new Parameter(copy, p.Definition.Name, p.StorageType, p.StorageType == StorageType.ElementId ? null : p.Value,
                    p.Definition.BuiltInParameter, p.Definition.GetDataType(), p.GUID, p.IsReadOnly);
            created.Add(copy.Id);
        }
        return created;
    }
}

public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

/// <summary>
/// A plan's view range: each plane a level (one of the named ones or a real level) and an offset in
/// feet. What a plan hands out is a copy; it changes the plan only when set back.
/// </summary>
public partial class PlanViewRange
{
    public static ElementId Current { get; } = new(-9001L);
    public static ElementId LevelAbove { get; } = new(-9002L);
    public static ElementId LevelBelow { get; } = new(-9003L);
    public static ElementId Unlimited { get; } = new(-9004L);

    private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> planes;

    internal PlanViewRange(Dictionary<PlanViewPlane, (ElementId, double)> planes) { this.planes = new(planes); }

    /// <summary>The range a new plan has: top 2300 mm, cut 1200 mm, bottom and depth at its level.</summary>
    internal static PlanViewRange Default() => new(new()
    {
        [PlanViewPlane.TopClipPlane] = (Current, 2300 / 304.8),
        [PlanViewPlane.CutPlane] = (Current, 1200 / 304.8),
        [PlanViewPlane.BottomClipPlane] = (Current, 0),
        [PlanViewPlane.ViewDepthPlane] = (Current, 0),
    });

    internal PlanViewRange Copy() => new(planes);

    public ElementId GetLevelId(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.Level : ElementId.InvalidElementId;
    public double GetOffset(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.Offset : 0;
    public void SetLevelId(PlanViewPlane plane, ElementId levelId) => planes[plane] = (levelId, GetOffset(plane));
    public void SetOffset(PlanViewPlane plane, double offset) => planes[plane] = (GetLevelId(plane), offset);

    /// <summary>The plane's height for the plan's level; an unlimited plane, or no level above or below, is endless.</summary>
    internal double Elevation(ViewPlan view, PlanViewPlane plane)
    {
        var (id, offset) = planes.TryGetValue(plane, out var p) ? p : (Unlimited, 0);
        var levels = view.Document.Elements.OfType<Level>().OrderBy(l => l.Elevation).ToList();
        double own = view.GenLevel?.Elevation ?? 0;
        if (id == Unlimited) return plane == PlanViewPlane.TopClipPlane ? double.PositiveInfinity : double.NegativeInfinity;
        if (id == Current) return own + offset;
        if (id == LevelAbove) return (levels.FirstOrDefault(l => l.Elevation > own)?.Elevation ?? double.PositiveInfinity) + offset;
        if (id == LevelBelow) return (levels.LastOrDefault(l => l.Elevation < own)?.Elevation ?? double.NegativeInfinity) + offset;
        return view.Document.GetElement(id) is Level level ? level.Elevation + offset
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The view range names no level.");
    }
}

public partial class ViewPlan
{
    private PlanViewRange viewRange = PlanViewRange.Default();

    public PlanViewRange GetViewRange() => viewRange.Copy();

    /// <summary>Takes the range when top, cut, bottom and depth stand in that order from the top down.</summary>
    public void SetViewRange(PlanViewRange range)
    {
        Document.Changing();
        if (range.GetLevelId(PlanViewPlane.CutPlane) == PlanViewRange.Unlimited || range.GetLevelId(PlanViewPlane.BottomClipPlane) == PlanViewRange.Unlimited)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only the top and the view depth can be unlimited.");
        double top = range.Elevation(this, PlanViewPlane.TopClipPlane), cut = range.Elevation(this, PlanViewPlane.CutPlane),
            bottom = range.Elevation(this, PlanViewPlane.BottomClipPlane), depth = range.Elevation(this, PlanViewPlane.ViewDepthPlane);
        if (!(top >= cut && cut >= bottom && bottom >= depth))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view range is not valid: top, cut, bottom and depth must go down in that order.");
        viewRange = range.Copy();
    }
}

public partial class View
{
    /// <summary>A category of the model's own that is drawn (not an internal one) can be hidden in a view.</summary>
    public bool CanCategoryBeHidden(ElementId categoryId) =>
        Document.Settings.Categories.ById(categoryId) is { } c && c.CategoryType != CategoryType.Internal;

    public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        Document.Changing();
        if (!CanCategoryBeHidden(categoryId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be hidden in this view.");
        if (hide) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId);
    }

    public void HideElements(ICollection<ElementId> ids)
    {
        Document.Changing();
        foreach (var id in ids)
        {
            if (Document.GetElement(id) is not { } e || !e.CanBeHidden(this))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " cannot be hidden in this view.");
            HiddenElements.Add(id);
        }
    }

    public void UnhideElements(ICollection<ElementId> ids)
    {
        Document.Changing();
        foreach (var id in ids) HiddenElements.Remove(id);
    }
}

public partial class Element
{
    /// <summary>A drawn element of the model, or one of the view's own, can be hidden there; types and views cannot.</summary>
    public bool CanBeHidden(View view) =>
        this is not ElementType && this is not View && Category is not null && (!ViewSpecific || OwnerViewId == view.Id);

    public bool IsHidden(View view) => view.HiddenElements.Contains(Id);
}

public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

public partial class View
{
    // Each workset's visibility set in this view; a workset not set here shows as its default does.
    internal Dictionary<WorksetId, WorksetVisibility> WorksetShown = new();

    public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visibility)
    {
        Document.Changing();
        if (!Document.Worksets.Any(w => w.Id == worksetId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The workset is not in the document.");
        WorksetShown[worksetId] = visibility;
    }

    /// <summary>Whether the view shows what stands on the element's workset.</summary>
    internal bool ShowsWorkset(Element e) =>
        !WorksetShown.TryGetValue(e.WorksetId, out var v) || v == WorksetVisibility.Visible
        || (v == WorksetVisibility.UseGlobalSetting && Document.Worksets.FirstOrDefault(w => w.Id == e.WorksetId) is not { IsVisibleByDefault: false });
}
