// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: the document and its
// elements, ids, categories, transactions, geometry basics and element collectors. It holds a plain
// in-memory model that tests build; nothing here answers from a script.
using System.Collections;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);
    public ElementId(long value) { Value = value; }
    public ElementId(int value) { Value = value; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
    public long Value { get; }
    public int IntegerValue => (int)Value;
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => Value.CompareTo(other?.Value ?? long.MinValue);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

/// <summary>Any element of a document. Subclasses add what their kind holds.</summary>
public partial class Element
{
    internal readonly List<Parameter> Params = new();

    /// <summary>Adds the element to the document, as the host does when it creates one.</summary>
    public Element(Document document, BuiltInCategory category = BuiltInCategory.INVALID, string name = "")
    {
        Document = document;
        name_ = name;
        if (category != BuiltInCategory.INVALID) CategoryId = new ElementId(category);
        // Revit gives no public Element constructor and makes elements through Create methods or
        // the host, while this stub registers any constructed element, together with its id and
        // workset, straight into the document.
        Id = document.Register(this);
        UniqueId = Guid.NewGuid().ToString() + "-" + Id.Value.ToString("x8");
        // In a workshared model a new element goes on the active workset.
        if (document.IsWorkshared && OnUserWorkset) document.PutOnWorkset(this, document.ActiveWorksetId);
    }

    public Document Document { get; }
    public ElementId Id { get; }
    public string UniqueId { get; }
    public bool IsValidObject => Document.Contains(this);

    private string name_;
    public virtual string Name
    {
        get => name_;
        set { Document.Changing(); name_ = value; }
    }

    internal ElementId CategoryId = ElementId.InvalidElementId;
    public Category? Category => Document.Settings.Categories.ById(CategoryId);

    private ElementId typeId_ = ElementId.InvalidElementId;
    public ElementId GetTypeId() => typeId_;
    /// <summary>Set by the host when it places the element; ChangeTypeId inside a transaction.</summary>
    public void SetTypeIdOnCreate(ElementId typeId) => typeId_ = typeId;
    public ElementId ChangeTypeId(ElementId typeId) { Document.Changing(); typeId_ = typeId; return Id; }

    /// <summary>
    /// In Revit OwnerViewId and LevelId are read-only; this stub lets them be set directly, outside
    /// any transaction.
    /// </summary>
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Elements that go when this one is deleted (hosted inserts, a view's viewports...).</summary>
    public virtual IEnumerable<ElementId> Dependents() =>
        Document.Elements.Where(e => e.OwnerViewId == Id).Select(e => e.Id);

    public virtual IList<ElementId> GetDependentElements(ElementFilter? filter) =>
        Dependents().Select(Document.GetElement).Where(e => e is not null && (filter is null || filter.PassesFilter(e)))
            .Select(e => e!.Id).ToList();

    /// <summary>Extent in model coordinates; null for elements without one.</summary>
    public BoundingBoxXYZ? Box { get; set; }
    /// <summary>
    /// The view argument is ignored and the model extent is always returned, whereas Revit can give
    /// a box computed for the view passed in.
    /// </summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view) => Box is null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max, Transform = Box.Transform };

    public Parameter? get_Parameter(BuiltInParameter parameter) =>
        Params.FirstOrDefault(p => p.Definition.BuiltInParameter == parameter && parameter != BuiltInParameter.INVALID);
    public Parameter? get_Parameter(Guid guid) => Params.FirstOrDefault(p => p.GUID == guid);
    public Parameter? LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
    public IList<Parameter> GetParameters(string name) => Params.Where(p => p.Definition.Name == name).ToList();
    public ParameterSet Parameters => new(Params);
    public IList<Parameter> GetOrderedParameters() => Params.ToList();
}

public partial class ElementType : Element
{
    public ElementType(Document document, BuiltInCategory category = BuiltInCategory.INVALID, string name = "")
        : base(document, category, name) { }
    /// <summary>
    /// Revit's ElementType.FamilyName has only a getter; this stub adds a setter that does not need
    /// a transaction.
    /// </summary>
    public virtual string FamilyName { get; set; } = "";
}

public partial class Level : Element
{
    public Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels, name)
    { elevation_ = elevation; }
    private double elevation_;
    public double Elevation { get => elevation_; set { Document.Changing(); elevation_ = value; } }
    /// <summary>
    /// Always equals Elevation here, whereas Revit measures ProjectElevation from the project
    /// origin and Elevation from the level's elevation base, so the two can differ there.
    /// </summary>
    public double ProjectElevation => elevation_;
}

/// <summary>
/// A project or family document: its elements, and the undo record of the open transaction.
/// </summary>
public partial class Document
{
    internal readonly List<Element> Elements = new();
    private long nextId = 1000;
    internal readonly Stack<Snapshot> Open = new();

    /// <summary>
    /// Revit documents come from the Application through opening or creating a file, with no public
    /// constructor; this stub builds an empty in-memory document and adds it to the application's
    /// list.
    /// </summary>
    public Document(Application application, string title = "Model", bool isFamilyDocument = false)
    {
        Application = application;
        Title = title;
        IsFamilyDocument = isFamilyDocument;
        Settings = new Settings(this);
        application.Documents.Insert(this);
    }

    public Document() : this(new Application()) { }

    public Application Application { get; }
    /// <summary>
    /// Title, PathName and IsReadOnly are settable here but read-only in Revit.
    /// </summary>
    public string Title { get; set; }
    public string PathName { get; set; } = "";
    public bool IsFamilyDocument { get; }
    public bool IsReadOnly { get; set; }
    public bool IsModified { get; internal set; }
    public Settings Settings { get; }
    public View? ActiveView { get; internal set; }

    internal ElementId Register(Element element)
    {
        if (Open.Count > 0) IsModified = true;
        Elements.Add(element);
        return new ElementId(nextId++);
    }

    internal bool Contains(Element element) => Elements.Contains(element);

    public bool IsModifiable => Open.Count > 0;

    /// <summary>Every change to the model goes through here: Revit refuses one outside a transaction.</summary>
    internal void Changing()
    {
        if (Open.Count == 0)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                "Attempt to modify the model outside of transaction.");
        IsModified = true;
    }

    public Element? GetElement(ElementId? id) => id is null ? null : Elements.FirstOrDefault(e => e.Id == id);
    public Element? GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
    public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

    public ICollection<ElementId> Delete(ElementId id)
    {
        Changing();
        var element = GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
        var gone = new List<ElementId>();
        Remove(element, gone);
        return gone;
    }

    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        var gone = new List<ElementId>();
        foreach (var id in ids.ToList())
            if (GetElement(id) is { } e && !gone.Contains(id)) { Changing(); Remove(e, gone); }
        return gone;
    }

    internal ICollection<ElementId> Remove(IEnumerable<Element> elements)
    {
        var gone = new List<ElementId>();
        foreach (var e in elements) Remove(e, gone);
        IsModified = true;
        return gone;
    }

    private void Remove(Element element, List<ElementId> gone)
    {
        if (gone.Contains(element.Id)) return;
        gone.Add(element.Id);
        foreach (var d in element.Dependents().ToList())
            if (GetElement(d) is { } e) Remove(e, gone);
        Elements.Remove(element);
    }

    /// <summary>
    /// The body is empty, so nothing is recomputed, unlike Revit, where Regenerate updates the
    /// model's geometry and derived values.
    /// </summary>
    public void Regenerate() { }

    /// <summary>The state of every element when a transaction or sub-transaction started.</summary>
    internal sealed class Snapshot
    {
        private readonly List<Element> elements;
        private readonly Dictionary<object, object?[]> fields = new(ReferenceEqualityComparer.Instance);
        private readonly long nextId;
        private readonly bool modified;

        public Snapshot(Document doc)
        {
            elements = doc.Elements.ToList();
            nextId = doc.nextId;
            modified = doc.IsModified;
            Capture(doc);
            foreach (var e in elements)
            {
                Capture(e);
                foreach (var p in e.Params) Capture(p);
            }
        }

        private void Capture(object o) =>
            fields[o] = Fields(o.GetType()).Select(f => Copy(f.GetValue(o))).ToArray();

        public void Restore(Document doc)
        {
            foreach (var (o, values) in fields)
            {
                var fs = Fields(o.GetType());
                for (int i = 0; i < fs.Count; i++) fs[i].SetValue(o, Copy(values[i]));
            }
            doc.Elements.Clear();
            doc.Elements.AddRange(elements);
            doc.nextId = nextId;
            doc.IsModified = modified;
        }

        // Lists, sets and maps are copied so that what changes inside the transaction can be put
        // back; other values are taken as they are (the stand-in replaces them rather than editing
        // them in place).
        private static object? Copy(object? value)
        {
            if (value is null || value is string || value.GetType().IsValueType) return value;
            var t = value.GetType();
            if (t.IsGenericType)
            {
                var g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>) || g == typeof(HashSet<>) || g == typeof(Dictionary<,>))
                {
                    var copy = Activator.CreateInstance(t, value)!;
                    if (value is IDictionary d && d.GetType().GetProperty("Comparer")?.GetValue(d) is { } cmp)
                        copy = Activator.CreateInstance(t, value, cmp)!;
                    else if (g == typeof(HashSet<>) && t.GetProperty("Comparer")?.GetValue(value) is { } hc)
                        copy = Activator.CreateInstance(t, value, hc)!;
                    return copy;
                }
            }
            return value;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> Cache = new();

        private static List<FieldInfo> Fields(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var list)) return list;
                list = new List<FieldInfo>();
                for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => f.FieldType != typeof(Stack<Snapshot>) && f.Name != nameof(Elements)));
                return Cache[type] = list;
            }
        }
    }
}

/// <summary>The document's settings: its categories.</summary>
public partial class Settings
{
    internal Settings(Document document) { Categories = new Categories(document); }
    public Categories Categories { get; }
}

public partial class Categories : IEnumerable<Category>
{
    private readonly Dictionary<long, Category> byId = new();
    private readonly Document document;

    internal Categories(Document document)
    {
        this.document = document;
        foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            if (bic != BuiltInCategory.INVALID && !byId.ContainsKey((long)bic)) byId[(long)bic] = new Category(bic) { Doc = document };
    }

    internal Category? ById(ElementId? id) => id is not null && byId.TryGetValue(id.Value, out var c) ? c : document.SubCategoryList.FirstOrDefault(s => s.Id == id);
    public Category? get_Item(BuiltInCategory category) => ById(new ElementId(category));
    public Category? get_Item(string name) => byId.Values.FirstOrDefault(c => c.Name == name);
    public int Size => byId.Count;
    public IEnumerator<Category> GetEnumerator() => byId.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Category
{
    internal Category(BuiltInCategory bic)
    {
        BuiltInCategory = bic;
        Id = new ElementId(bic);
        // Group categories are named without their "IOS" prefix, as Revit shows them.
        Name = Words(bic.ToString().Replace("OST_", "").Replace("IOS", ""));
        CategoryType = Annotation.Contains(bic) ? CategoryType.Annotation
            : Internal.Contains(bic) ? CategoryType.Internal : CategoryType.Model;
    }

    // "DetailComponents" reads "Detail Components".
    private static string Words(string s) =>
        string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) ? " " + c : c.ToString()));

    private static readonly BuiltInCategory[] Annotation =
    {
        BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_RoomSeparationLines, BuiltInCategory.OST_Grids,
        BuiltInCategory.OST_Levels, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_Lines,
        BuiltInCategory.OST_Viewports, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_VolumeOfInterest,
        BuiltInCategory.OST_IOSDetailGroups, BuiltInCategory.OST_CLines, BuiltInCategory.OST_Dimensions,
        BuiltInCategory.OST_Revisions, BuiltInCategory.OST_RevisionClouds,
    };

    private static readonly BuiltInCategory[] Internal = { BuiltInCategory.OST_Views, BuiltInCategory.OST_Schedules };

    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public bool AllowsBoundParameters => CategoryType == CategoryType.Model || BuiltInCategory is BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Views;
    /// <summary>
    /// Fixed at false, whereas Revit gives true for tag categories.
    /// </summary>
    public bool IsTagCategory => false;
    /// <summary>
    /// Always null in this stub, whereas Revit gives a subcategory's parent category.
    /// </summary>
    public Category? Parent => null;

    public static Category? GetCategory(Document document, BuiltInCategory category) =>
        document.Settings.Categories.get_Item(category);
    public static Category? GetCategory(Document document, ElementId id) => document.Settings.Categories.ById(id);
}

public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

/// <summary>Built-in categories used by the add-in and its tests; ids are these negative values.</summary>
public enum BuiltInCategory : long
{
    INVALID = -1,
    /// <summary>
    /// These numbers are the stub's own and differ from Revit's built-in category ids, so a value
    /// like this one matches no real category in Revit.
    /// </summary>
    OST_Walls = -2000001,
    OST_Doors = -2000002,
    OST_Windows = -2000003,
    OST_Floors = -2000004,
    OST_Ceilings = -2000005,
    OST_Roofs = -2000006,
    OST_Rooms = -2000007,
    OST_Areas = -2000008,
    OST_Furniture = -2000009,
    OST_GenericModel = -2000010,
    OST_Columns = -2000011,
    OST_StructuralColumns = -2000012,
    OST_StructuralFraming = -2000013,
    OST_Stairs = -2000014,
    OST_Levels = -2000015,
    OST_Grids = -2000016,
    OST_Views = -2000017,
    OST_Sheets = -2000018,
    OST_Schedules = -2000019,
    OST_TitleBlocks = -2000020,
    OST_Viewports = -2000021,
    OST_TextNotes = -2000022,
    OST_Lines = -2000023,
    OST_Dimensions = -2000024,
    OST_RoomSeparationLines = -2000025,
    OST_VolumeOfInterest = -2000026,
    OST_IOSModelGroups = -2000027,
    OST_IOSDetailGroups = -2000028,
    OST_CLines = -2000029,
    OST_RvtLinks = -2000030,
    OST_ImportObjectStyles = -2000031,
    OST_GenericAnnotation = -2000032,
    OST_Revisions = -2008001,
    OST_RevisionClouds = -2008002,
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

/// <summary>Opens a change to the model; RollBack puts back what changed since Start.</summary>
public partial class Transaction : IDisposable
{
    private readonly Document document;
    private TransactionStatus status = TransactionStatus.Uninitialized;
    private FailureHandlingOptions options = new();

    public Transaction(Document document, string name = "") { this.document = document; Name = name; }
    public Transaction(Document document) : this(document, "") { }

    public string Name { get; set; }

    public TransactionStatus Start()
    {
        if (document.Open.Count > 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open.");
        if (document.IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
        document.Open.Push(new Document.Snapshot(document));
        return status = TransactionStatus.Started;
    }

    public TransactionStatus Start(string name) { Name = name; return Start(); }

    public TransactionStatus Commit()
    {
        if (status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        foreach (var updater in document.Updaters.ToList()) updater.Execute(new UpdaterData(document));
        var preprocessor = options.GetFailuresPreprocessor();
        if (preprocessor is not null && document.PendingFailures.Count > 0)
        {
            var accessor = new FailuresAccessor(document);
            if (preprocessor.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
        }
        // An error that nothing resolved makes Revit's failure handling roll the transaction back.
        if (document.PendingFailures.Any(m => m.Severity >= FailureSeverity.Error)) return RollBack();
        document.Warnings.AddRange(document.PendingFailures.Where(m => m.Severity == FailureSeverity.Warning));
        document.PendingFailures.Clear();
        document.Open.Pop();
        return status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        if (status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        document.Open.Pop().Restore(document);
        document.PendingFailures.Clear();
        return status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => status;
    public bool HasStarted() => status == TransactionStatus.Started;
    public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions value) => options = value;

    public void Dispose()
    {
        if (status == TransactionStatus.Started) RollBack();
    }
}

/// <summary>A part of an open transaction that can be rolled back alone.</summary>
public partial class SubTransaction : IDisposable
{
    private readonly Document document;
    private TransactionStatus status = TransactionStatus.Uninitialized;
    private int depth;

    public SubTransaction(Document document) { this.document = document; }

    public TransactionStatus Start()
    {
        if (document.Open.Count == 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        document.Open.Push(new Document.Snapshot(document));
        depth = document.Open.Count;
        return status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (status != TransactionStatus.Started || document.Open.Count != depth)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not open.");
        document.Open.Pop();
        return status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        if (status != TransactionStatus.Started || document.Open.Count != depth)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not open.");
        document.Open.Pop().Restore(document);
        return status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => status;
    public bool HasStarted() => status == TransactionStatus.Started;

    public void Dispose()
    {
        if (status == TransactionStatus.Started && document.Open.Count == depth) RollBack();
    }
}

public partial class XYZ
{
    public static readonly XYZ Zero = new(0, 0, 0);
    public static readonly XYZ BasisX = new(1, 0, 0);
    public static readonly XYZ BasisY = new(0, 1, 0);
    public static readonly XYZ BasisZ = new(0, 0, 1);
    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static XYZ operator *(double k, XYZ a) => a * k;
    public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public XYZ Add(XYZ o) => this + o;
    public XYZ Subtract(XYZ o) => this - o;
    public XYZ Multiply(double k) => this * k;
    public XYZ Divide(double k) => this / k;
    public XYZ Negate() => -this;
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
    public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) < tolerance;
    public bool IsZeroLength() => GetLength() < 1e-9;
    public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>A rigid transform: origin plus three basis vectors.</summary>
public partial class Transform
{
    public static Transform Identity => new();
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public static Transform CreateTranslation(XYZ v) => new() { Origin = v };
    public static Transform CreateRotation(XYZ axis, double angle)
    {
        // Rotation about Z, the only axis plans and elevations turn around.
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // The axis argument is ignored and every rotation turns about Z through the origin, unlike
        // Revit, which rotates about the given axis.
        return new Transform { BasisX = new XYZ(c, s, 0), BasisY = new XYZ(-s, c, 0) };
    }
    public Transform Inverse
    {
        get
        {
            // Orthonormal basis: the inverse is the transpose.
            var t = new Transform
            {
                BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
            };
            t.Origin = -t.OfVector(Origin);
            return t;
        }
    }
    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ),
    };
}

public partial class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;
}

public partial class BoundingBoxUV
{
    public BoundingBoxUV() { }
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    public UV Min { get; set; } = new(0, 0);
    public UV Max { get; set; } = new(0, 0);
}

public partial class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

/// <summary>Export ids: the GUID an element exports under, taken from its UniqueId.</summary>
public static partial class ExportUtils
{
    public static Guid GetExportId(Document document, ElementId id)
    {
        var e = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
        // The GUID part of the UniqueId with the element's number XOR-ed into its last eight hex digits.
        var last = uint.Parse(e.UniqueId.Substring(28, 8), System.Globalization.NumberStyles.HexNumber) ^ (uint)id.Value;
        var text = e.UniqueId.Substring(0, 28) + last.ToString("x8");
        return Guid.Parse(text);
    }
}

public partial class Reference
{
    public Reference(Element element) { ElementId = element.Id; }
    public ElementId ElementId { get; }
    /// <summary>
    /// Fixed to the invalid id here, whereas Revit gives the element inside a linked model for a
    /// reference into a link.
    /// </summary>
    public ElementId LinkedElementId => ElementId.InvalidElementId;
}

/// <summary>A test an element passes or not.</summary>
public abstract partial class ElementFilter
{
    public abstract bool PassesFilter(Element element);
    public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is { } e && PassesFilter(e);
}

public partial class ElementParameterFilter : ElementFilter
{
    private readonly IList<FilterRule> rules;
    private readonly bool inverted;
    public ElementParameterFilter(FilterRule rule) : this(new[] { rule }, false) { }
    public ElementParameterFilter(FilterRule rule, bool inverted) : this(new[] { rule }, inverted) { }
    public ElementParameterFilter(IList<FilterRule> rules) : this(rules, false) { }
    public ElementParameterFilter(IList<FilterRule> rules, bool inverted) { this.rules = rules.ToList(); this.inverted = inverted; }
    public IList<FilterRule> GetRules() => rules.ToList();
    public override bool PassesFilter(Element element) => rules.All(r => r.ElementPasses(element)) != inverted;
}

public partial class LogicalOrFilter : ElementFilter
{
    private readonly List<ElementFilter> filters;
    public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
    public LogicalOrFilter(ElementFilter a, ElementFilter b) { filters = new() { a, b }; }
    public override bool PassesFilter(Element element) => filters.Any(f => f.PassesFilter(element));
}

public partial class LogicalAndFilter : ElementFilter
{
    private readonly List<ElementFilter> filters;
    public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
    public LogicalAndFilter(ElementFilter a, ElementFilter b) { filters = new() { a, b }; }
    public override bool PassesFilter(Element element) => filters.All(f => f.PassesFilter(element));
}

public partial class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId category;
    private readonly bool inverted;
    public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
    public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
    public ElementCategoryFilter(ElementId category) : this(category, false) { }
    public ElementCategoryFilter(ElementId category, bool inverted) { this.category = category; this.inverted = inverted; }
    public override bool PassesFilter(Element element) => (element.CategoryId == category) != inverted;
}

public partial class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<ElementId> categories;
    private readonly bool inverted;
    public ElementMulticategoryFilter(ICollection<ElementId> categories) : this(categories, false) { }
    public ElementMulticategoryFilter(ICollection<ElementId> categories, bool inverted) { this.categories = categories.ToHashSet(); this.inverted = inverted; }
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories.Select(c => new ElementId(c)).ToList(), false) { }
    public override bool PassesFilter(Element element) => categories.Contains(element.CategoryId) != inverted;
}

public partial class ElementClassFilter : ElementFilter
{
    private readonly Type type;
    private readonly bool inverted;
    public ElementClassFilter(Type type) : this(type, false) { }
    public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
    public override bool PassesFilter(Element element) => type.IsInstanceOfType(element) != inverted;
}

public partial class ElementIsElementTypeFilter : ElementFilter
{
    private readonly bool inverted;
    public ElementIsElementTypeFilter() : this(false) { }
    public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
    public override bool PassesFilter(Element element) => (element is ElementType) != inverted;
}

/// <summary>Filters the document's elements; each call narrows the same collector.</summary>
public partial class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document document;
    private readonly List<Func<Element, bool>> tests = new();

    public FilteredElementCollector(Document document) { this.document = document; }

    public FilteredElementCollector(Document document, ICollection<ElementId> ids) : this(document)
    {
        var set = ids.ToHashSet();
        tests.Add(e => set.Contains(e.Id));
    }

    /// <summary>Elements a view shows: its own annotation and the model elements it does not hide.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        var view = document.GetElement(viewId) as View
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        tests.Add(e => e.OwnerViewId == viewId || (!e.ViewSpecific && e is not ElementType && e is not View && e.Category is not null && view.Shows(e)));
    }

    private FilteredElementCollector Where(Func<Element, bool> test) { tests.Add(test); return this; }

    /// <summary>
    /// Any type is accepted and matched by IsInstanceOfType, while Revit's class filter throws for
    /// API-only types such as Room, which must be found by a base class or a category.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
    public FilteredElementCollector OfCategoryId(ElementId category) => Where(e => e.CategoryId == category);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = ids.ToHashSet(); return Where(e => !set.Contains(e.Id)); }

    public IList<Element> ToElements() => this.ToList();
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    public Element? FirstElement() => this.FirstOrDefault();
    public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
    public int GetElementCount() => this.Count();

    /// <summary>
    /// A collector with no filter applied yields every element here, whereas Revit throws when such
    /// a collector is iterated.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() =>
        document.Elements.ToList().Where(e => tests.All(t => t(e))).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
