// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: revisions and their
// numbering, the revisions a sheet shows, a sheet's outline, duplicating a sheet with its title
// blocks, detailing and views, a view's primary view, and a viewport's rotation and its
// projection-to-sheet transform. Title blocks are family instances owned by their sheet.
namespace Autodesk.Revit.DB;

public enum RevisionNumbering { PerProject, PerSheet }

public enum SheetDuplicateOption
{
    DuplicateEmptySheet, DuplicateSheetWithDetailing, DuplicateSheetWithViewsOnly,
    DuplicateSheetWithViewsAndDetailing, DuplicateSheetWithViewsAsDependent,
}

public enum ViewportRotation { None, Clockwise, Counterclockwise }

public partial class Document
{
    internal RevisionNumbering revisionNumbering = RevisionNumbering.PerProject;
}

/// <summary>The project's revision settings.</summary>
public partial class RevisionSettings
{
    private readonly Document document;
    private RevisionSettings(Document document) { this.document = document; }
    public static RevisionSettings GetRevisionSettings(Document document) => new(document);
    public RevisionNumbering RevisionNumbering
    {
        get => document.revisionNumbering;
        set { document.Changing(); document.revisionNumbering = value; }
    }
}

/// <summary>A revision in the project's sequence; the next one takes the next sequence number.</summary>
public partial class Revision : Element
{
    public Revision(Document document, string description, string date = "", bool issued = false)
        : base(document, BuiltInCategory.OST_Revisions, "")
    {
        SequenceNumber = document.Elements.OfType<Revision>().Count();
        this.description = description;
        revisionDate = date;
        this.issued = issued;
    }

    public int SequenceNumber { get; }
    private string description, revisionDate, issuedTo = "", issuedBy = "";
    private bool issued;
    public string Description { get => description; set { Document.Changing(); description = value; } }
    public string RevisionDate { get => revisionDate; set { Document.Changing(); revisionDate = value; } }
    public bool Issued { get => issued; set { Document.Changing(); issued = value; } }
    public string IssuedTo { get => issuedTo; set { Document.Changing(); issuedTo = value; } }
    public string IssuedBy { get => issuedBy; set { Document.Changing(); issuedBy = value; } }
}

/// <summary>A cloud that marks a change for a revision in the view that owns it.</summary>
public partial class RevisionCloud : Element
{
    public RevisionCloud(Document document, View view, Revision revision) : base(document, BuiltInCategory.OST_RevisionClouds, "")
    {
        OwnerViewId = view.Id;
        RevisionId = revision.Id;
    }
    public ElementId RevisionId { get; }
}

public partial class View
{
    private ElementId primaryViewId = ElementId.InvalidElementId;
    /// <summary>The view a dependent view belongs to; invalid for an independent view.</summary>
    public ElementId GetPrimaryViewId() => primaryViewId;

    /// <summary>A new, empty view of the same kind under the name.</summary>
    internal virtual View NewOfKind(string name) => new View(Document, ViewType, name);

    /// <summary>A copy of this view, dependent on it or independent (with its own detailing when asked).</summary>
    internal View DuplicateAs(bool dependent, bool withDetailing)
    {
        string stem = Name + (dependent ? " - Dependent " : " Copy ");
        int n = 1;
        while (Document.Elements.OfType<View>().Any(v => v.ViewType == ViewType && v.Name == stem + n)) n++;
        var copy = NewOfKind(stem + n);
        copy.LevelId = LevelId;
        copy.scale = scale;
        copy.template = template;
        copy.HiddenElements.UnionWith(HiddenElements);
        copy.HiddenCategories.UnionWith(HiddenCategories);
        if (dependent) copy.primaryViewId = Id;
        else if (withDetailing)
            foreach (var e in Document.Elements.Where(e => e.OwnerViewId == Id).ToList()) ViewSheet.CopyOwned(e, copy.Id);
        return copy;
    }
}

public partial class ViewPlan
{
    internal override View NewOfKind(string name) => new ViewPlan(Document, ViewType, name, GenLevel);
}

public partial class ViewDrafting
{
    internal override View NewOfKind(string name) => new ViewDrafting(Document, name);
}

public partial class View3D
{
    internal override View NewOfKind(string name) => new View3D(Document, name, IsPerspective);
}

public partial class ViewSheet
{
    private List<ElementId> additionalRevisions = new();

    /// <summary>Revisions added to the sheet by hand (not through clouds); a fresh collection.</summary>
    public ICollection<ElementId> GetAdditionalRevisionIds() => additionalRevisions.ToList();

    public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
    {
        Document.Changing();
        if (revisionIds.Any(id => Document.GetElement(id) is not Revision))
            throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not a revision.");
        additionalRevisions = revisionIds.Distinct().ToList();
    }

    /// <summary>The added revisions and those of clouds on the sheet or on its views, in sequence.</summary>
    public IList<ElementId> GetAllRevisionIds()
    {
        var views = GetAllPlacedViews();
        var clouds = Document.Elements.OfType<RevisionCloud>()
            .Where(c => c.OwnerViewId == Id || views.Contains(c.OwnerViewId)).Select(c => c.RevisionId);
        return additionalRevisions.Concat(clouds).Distinct()
            .Select(id => Document.GetElement(id)).OfType<Revision>()
            .OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
    }

    /// <summary>The number a revision shows on this sheet: its place in the project, or on the sheet.</summary>
    public string GetRevisionNumberOnSheet(ElementId revisionId)
    {
        var onSheet = GetAllRevisionIds();
        if (!onSheet.Contains(revisionId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The revision is not shown on the sheet.");
        var order = Document.revisionNumbering == RevisionNumbering.PerSheet
            ? onSheet
            : Document.Elements.OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
        return (order.IndexOf(revisionId) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The extent of what the sheet itself holds (its title block), in sheet feet.</summary>
    public BoundingBoxUV Outline
    {
        get
        {
            var boxes = Document.Elements.Where(e => e.OwnerViewId == Id && e.Box is not null).Select(e => e.Box!).ToList();
            if (boxes.Count == 0) return new BoundingBoxUV();
            return new BoundingBoxUV(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y));
        }
    }

    /// <summary>Placeholders cannot be duplicated; dependent copies need views that take dependents.</summary>
    public bool CanBeDuplicated(SheetDuplicateOption option)
    {
        if (IsPlaceholder) return false;
        if (option != SheetDuplicateOption.DuplicateSheetWithViewsAsDependent) return true;
        return GetAllPlacedViews().Select(Document.GetElement).OfType<View>().All(v =>
            v.ViewType is ViewType.Legend or ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan
                or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail);
    }

    /// <summary>
    /// A new sheet under the next free number with this sheet's name and title blocks; detailing and
    /// views come along as the option says. Legends are placed again rather than copied.
    /// </summary>
    public ElementId Duplicate(SheetDuplicateOption option)
    {
        Document.Changing();
        if (!CanBeDuplicated(option))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sheet cannot be duplicated with this option.");
        int n = 1;
        while (Document.Elements.OfType<ViewSheet>().Any(s => s.sheetNumber == sheetNumber + "-" + n)) n++;
        var copy = new ViewSheet(Document, sheetNumber + "-" + n, Name);
        bool detailing = option is SheetDuplicateOption.DuplicateSheetWithDetailing or SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing;
        foreach (var e in Document.Elements.Where(e => e.OwnerViewId == Id && e is not Viewport).ToList())
            if (detailing || e.CategoryId == new ElementId(BuiltInCategory.OST_TitleBlocks)) CopyOwned(e, copy.Id);
        if (option is SheetDuplicateOption.DuplicateSheetWithViewsOnly or SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing
            or SheetDuplicateOption.DuplicateSheetWithViewsAsDependent)
        {
            foreach (var vp in Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).ToList())
            {
                var view = (View)Document.GetElement(vp.ViewId)!;
                var placed = view.ViewType == ViewType.Legend ? view
                    : view.DuplicateAs(option == SheetDuplicateOption.DuplicateSheetWithViewsAsDependent,
                        option == SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing);
                Viewport.Create(Document, copy.Id, placed.Id, vp.GetBoxCenter()).rotation = vp.rotation;
            }
        }
        return copy.Id;
    }

    /// <summary>A copy of an element a view owns (a title block, a note, a line) for another view.</summary>
    internal static void CopyOwned(Element e, ElementId ownerViewId)
    {
        var copy = e is FamilyInstance fi
            ? new FamilyInstance(e.Document, fi.Symbol)
            : new Element(e.Document, e.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, e.Name);
        copy.OwnerViewId = ownerViewId;
        copy.Box = e.Box;
        copy.Location = e.Location;
    }
}

public partial class Viewport
{
    internal ViewportRotation rotation;
    public ViewportRotation Rotation { get => rotation; set { Document.Changing(); rotation = value; } }

    /// <summary>Views drawn to scale from the model map their projection onto the sheet.</summary>
    public bool HasViewportTransforms() =>
        Document.GetElement(ViewId) is View { ViewType: ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan
            or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail };

    /// <summary>The view's projection scaled by its scale, turned with the viewport, centred on the box.</summary>
    public Transform GetProjectionToSheetTransform()
    {
        if (!HasViewportTransforms())
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The viewport has no projection transform.");
        double k = 1.0 / ((View)Document.GetElement(ViewId)!).Scale;
        var bx = rotation switch
        {
            ViewportRotation.Clockwise => new XYZ(0, -k, 0),
            ViewportRotation.Counterclockwise => new XYZ(0, k, 0),
            _ => new XYZ(k, 0, 0),
        };
        return new Transform { Origin = GetBoxCenter(), BasisX = bx, BasisY = new XYZ(-bx.Y, bx.X, 0), BasisZ = new XYZ(0, 0, k) };
    }
}
