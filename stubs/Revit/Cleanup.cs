// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: what the model clean-up,
// model health, warning, duplicate wall and datum pin tools read and change (purgeable elements,
// templates and filters in use, warnings, worksets deletion, groups...). Plain in-memory model state.
namespace Autodesk.Revit.DB;

public partial class FailureMessage
{
    private readonly List<ElementId> additional = new();

    /// <summary>Elements the warning names beside the failing ones.</summary>
    public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { additional.Clear(); additional.AddRange(ids); return this; }
    public ICollection<ElementId> GetAdditionalElements() => additional.ToList();
}

/// <summary>Revit's own failure definitions, grouped by what fails; the ids are the stand-in's own.</summary>
public static partial class BuiltInFailures
{
    public static partial class OverlapFailures
    {
        public static FailureDefinitionId WallsOverlap { get; } = new(new Guid("db3d86a8-f1f1-4b51-9304-fff209cdc520"));
        public static FailureDefinitionId DuplicateInstances { get; } = new(new Guid("173bc724-9890-4423-ae74-64f0f6fa90c1"));
    }

    public static partial class RoomFailures
    {
        public static FailureDefinitionId RoomNotEnclosed { get; } = new(new Guid("89729b2e-6a1a-4fce-b911-b5cfbfde9865"));
    }
}

public partial class Document
{
    internal ElementId StartingViewId = ElementId.InvalidElementId;

    /// <summary>
    /// What Purge Unused would remove: types nothing is made of or points at, families none of whose
    /// types are used, and materials nothing points at. The categories limit the answer; an empty set
    /// means all of them.
    /// </summary>
    public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
    {
        var used = new HashSet<ElementId>();
        foreach (var e in Elements)
        {
            if (e.GetTypeId() != ElementId.InvalidElementId) used.Add(e.GetTypeId());
            foreach (var p in e.Params)
                if (p.StorageType == StorageType.ElementId && p.AsElementId() is { } id) used.Add(id);
        }
        bool Unused(Element e) => e switch
        {
            Family f => f.GetFamilySymbolIds().All(s => !used.Contains(s)),
            ElementType or Material => !used.Contains(e.Id),
            _ => false,
        };
        return Elements.Where(e => (categories.Count == 0 || categories.Contains(e.CategoryId)) && Unused(e))
            .Select(e => e.Id).ToHashSet();
    }
}

/// <summary>The view the model opens in.</summary>
public partial class StartingViewSettings
{
    private readonly Document document;
    private StartingViewSettings(Document document) { this.document = document; }
    public static StartingViewSettings GetStartingViewSettings(Document document) => new(document);

    public ElementId ViewId
    {
        get => document.StartingViewId;
        set { document.Changing(); document.StartingViewId = value; }
    }
}

public abstract partial class FilterElement : Element
{
    protected FilterElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
}

/// <summary>A view filter over some categories.</summary>
public partial class ParameterFilterElement : FilterElement
{
    private readonly List<ElementId> categories;
    private ParameterFilterElement(Document document, string name, ICollection<ElementId> categories) : base(document, name)
    { this.categories = categories.ToList(); }

    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
    {
        document.Changing();
        if (document.Elements.OfType<FilterElement>().Any(f => f.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The filter name is in use.");
        return new ParameterFilterElement(document, name, categories);
    }

    public ICollection<ElementId> GetCategories() => categories.ToList();
}

public partial class View
{
    internal readonly List<ElementId> Filters = new();

    /// <summary>The filters applied to the view; a deleted filter leaves every view.</summary>
    public ICollection<ElementId> GetFilters() => Filters.Where(id => Document.GetElement(id) is FilterElement).ToList();

    public void AddFilter(ElementId filterElementId)
    {
        Document.Changing();
        if (!AreGraphicsOverridesAllowed() || Document.GetElement(filterElementId) is not FilterElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The filter cannot be added to this view.");
        if (!Filters.Contains(filterElementId)) Filters.Add(filterElementId);
    }

    /// <summary>Dependent views of this one.</summary>
    public ICollection<ElementId> GetDependentViewIds() =>
        Document.Elements.OfType<View>().Where(v => v.GetPrimaryViewId() == Id).Select(v => v.Id).ToList();
}

public partial class ElementWorksetFilter : ElementFilter
{
    private readonly WorksetId worksetId;
    private readonly bool inverted;
    public ElementWorksetFilter(WorksetId worksetId) : this(worksetId, false) { }
    public ElementWorksetFilter(WorksetId worksetId, bool inverted) { this.worksetId = worksetId; this.inverted = inverted; }
    public override bool PassesFilter(Element element) => (element.WorksetId == worksetId) != inverted;
}

/// <summary>How a workset is deleted; by default its elements go with it.</summary>
public partial class DeleteWorksetSettings
{
    public DeleteWorksetSettings() { }
}

public partial class WorksetTable
{
    /// <summary>A user workset can go unless another user owns it, it is the active one or it is the last user workset.</summary>
    public static bool CanDeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings settings) =>
        document.IsWorkshared
        && document.Worksets.Any(w => w.Id == worksetId && w.Kind == WorksetKind.UserWorkset
            && (w.Owner.Length == 0 || w.Owner == document.Application.Username))
        && worksetId != document.ActiveWorksetId
        && document.Worksets.Count(w => w.Kind == WorksetKind.UserWorkset) > 1;

    /// <summary>Like every other change, this needs an open transaction.</summary>
    public static void DeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings settings)
    {
        document.Changing();
        if (!CanDeleteWorkset(document, worksetId, settings))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The workset cannot be deleted.");
        document.Remove(document.Elements.Where(e => e.WorksetId == worksetId).ToList());
        document.Worksets.RemoveAll(w => w.Id == worksetId);
    }
}

/// <summary>A schedule placed on a sheet; it belongs to the sheet.</summary>
public partial class ScheduleSheetInstance : Element
{
    public ScheduleSheetInstance(Document document, ViewSheet sheet, ViewSchedule schedule) : base(document, BuiltInCategory.INVALID, schedule.Name)
    {
        OwnerViewId = sheet.Id;
        ScheduleId = schedule.Id;
    }
    public ElementId ScheduleId { get; }
}

/// <summary>A raster image loaded into the model.</summary>
public partial class ImageType : ElementType
{
    public ImageType(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
}

public partial class DesignOption : Element
{
    public DesignOption(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
}

public partial class RevitLinkType
{
    /// <summary>A link is loaded when one of its instances has the linked model open.</summary>
    public static bool IsLoaded(Document document, ElementId typeId) =>
        document.Elements.OfType<RevitLinkInstance>().Any(i => i.GetTypeId() == typeId && i.GetLinkDocument() is not null);
}
