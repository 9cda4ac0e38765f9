// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: worksharing, worksets
// and checkout status.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class Document
{
    internal readonly List<Workset> Worksets = new();
    internal WorksetId ActiveWorksetId = WorksetId.InvalidWorksetId;

    public bool IsWorkshared { get; private set; }
    public bool IsDetached { get; set; }
    public bool IsModelInCloud { get; set; }

    /// <summary>Makes the model workshared with its two first user worksets; levels and grids go on the
    /// first, the rest on the second, which is active.</summary>
    public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
    {
        if (IsWorkshared || Open.Count > 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document cannot be made workshared now.");
        IsWorkshared = true;
        var grids = AddWorkset(worksetNameGridLevel);
        var main = AddWorkset(worksetName);
        ActiveWorksetId = main.Id;
        foreach (var e in Elements.Where(e => e.OnUserWorkset).ToList())
            PutOnWorkset(e, e is Level or Grid ? grids.Id : main.Id);
    }

    internal Workset AddWorkset(string name)
    {
        var w = new Workset(new WorksetId(Worksets.Count + 1), name, WorksetKind.UserWorkset);
        Worksets.Add(w);
        return w;
    }

    internal void PutOnWorkset(Element e, WorksetId id)
    {
        if (e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) is { } p) p.Set(id.IntegerValue);
        else new Parameter(e, "Workset", StorageType.Integer, id.IntegerValue, BuiltInParameter.ELEM_PARTITION_PARAM);
    }

    public WorksetTable GetWorksetTable() =>
        IsWorkshared ? new WorksetTable(this) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
}

public partial class Element
{
    /// <summary>Types and views are not on user worksets.</summary>
    internal bool OnUserWorkset => this is not ElementType and not View;

    /// <summary>The workset, read from the element's Workset parameter.</summary>
    public WorksetId WorksetId =>
        get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) is { } p ? new WorksetId(p.AsInteger()) : WorksetId.InvalidWorksetId;
}

public partial class WorksetId : IEquatable<WorksetId>
{
    public static readonly WorksetId InvalidWorksetId = new(-1);
    public WorksetId(int value) { IntegerValue = value; }
    public int IntegerValue { get; }
    public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as WorksetId);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static bool operator ==(WorksetId? a, WorksetId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(WorksetId? a, WorksetId? b) => !(a == b);
}

public enum WorksetKind { OtherWorkset, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }

/// <summary>A workset. Its name changes by replacing it in the document's table.</summary>
public partial class Workset
{
    internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
    public WorksetId Id { get; }
    public string Name { get; }
    public WorksetKind Kind { get; }
    /// <summary>
    /// These three are fixed to true in this stub, while Revit reports each workset's actual open,
    /// editable and default-visibility state.
    /// </summary>
    public bool IsOpen => true;
    public bool IsEditable => true;
    public bool IsVisibleByDefault => true;
    /// <summary>The user who holds the workset; "" when no one does.</summary>
    public string Owner { get; set; } = "";
    public Guid UniqueId { get; } = Guid.NewGuid();

    public static Workset Create(Document document, string name)
    {
        document.Changing();
        if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
        if (document.Worksets.Any(w => w.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is in use.");
        return document.AddWorkset(name);
    }
}

public partial class WorksetTable
{
    private readonly Document document;
    internal WorksetTable(Document document) { this.document = document; }
    public WorksetId GetActiveWorksetId() => document.ActiveWorksetId;
    /// <summary>
    /// This stub takes any id, even one with no workset behind it, while Revit rejects an id that
    /// is not a user workset of the document.
    /// </summary>
    public void SetActiveWorksetId(WorksetId id) => document.ActiveWorksetId = id;
    public Workset? GetWorkset(WorksetId id) => document.Worksets.FirstOrDefault(w => w.Id == id);
    public static bool IsWorksetNameUnique(Document document, string name) => document.Worksets.All(w => w.Name != name);
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>
{
    private readonly Document document;
    private WorksetKind? kind;
    public FilteredWorksetCollector(Document document) { this.document = document; }
    public FilteredWorksetCollector OfKind(WorksetKind kind) { this.kind = kind; return this; }
    public IList<Workset> ToWorksets() => this.ToList();
    public ICollection<WorksetId> ToWorksetIds() => this.Select(w => w.Id).ToList();
    public IEnumerator<Workset> GetEnumerator() =>
        document.Worksets.Where(w => kind is null || w.Kind == kind).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

public static partial class WorksharingUtils
{
    /// <summary>Who holds an element, read from its Edited by parameter.</summary>
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id)
    {
        if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
        var e = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
        var owner = e.get_Parameter(BuiltInParameter.EDITED_BY)?.AsString();
        if (string.IsNullOrEmpty(owner)) return CheckoutStatus.NotOwned;
        return owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
    }
}
