// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: parameters with
// typed values, their definitions and data types, and parameter filter rules.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>
/// Parameters hold one typed value on an element: the value is normalised to the storage type when
/// the parameter is made, can be replaced by a Derive function, and is read back through the As
/// methods. Filter rules made by the factory look a parameter up by id on the element, then on the
/// element's type. Each rule then tests the value according to its kind string, and an element with
/// no such parameter fails.
/// </summary>
public enum StorageType { None, Integer, Double, String, ElementId }

/// <summary>Built-in parameters used by the add-in and its tests; ids are these negative values.</summary>
public enum BuiltInParameter : long
{
    INVALID = -1,
    ALL_MODEL_INSTANCE_COMMENTS = -1000001,
    ALL_MODEL_TYPE_COMMENTS = -1000002,
    ALL_MODEL_MARK = -1000003,
    ALL_MODEL_TYPE_MARK = -1000004,
    ROOM_NAME = -1000005,
    ROOM_NUMBER = -1000006,
    ROOM_DEPARTMENT = -1000007,
    ROOM_PHASE = -1000008,
    ROOM_COORDINATION_VIEW = -1000009,
    IFC_GUID = -1000010,
    FIRE_RATING = -1000011,
    ELEM_PARTITION_PARAM = -1000012,
    WALL_BASE_CONSTRAINT = -1000013,
    WALL_ATTR_ROOM_BOUNDING = -1000014,
    WALL_USER_HEIGHT_PARAM = -1000015,
    WALL_TOP_OFFSET = -1000016,
    WALL_HEIGHT_TYPE = -1000017,
    WALL_BASE_OFFSET = -1000018,
    VIEW_PHASE_FILTER = -1000019,
    CEILING_HEIGHTABOVELEVEL_PARAM = -1000020,
    FLOOR_HEIGHTABOVELEVEL_PARAM = -1000021,
    FLOOR_PARAM_IS_STRUCTURAL = -1000022,
    TEXT_SIZE = -1000023,
    SHEET_WIDTH = -1000024,
    SHEET_HEIGHT = -1000025,
    SHEET_CURRENT_REVISION = -1000026,
    EDITED_BY = -1000027,
    TEXT_FONT = -1010001,
    TEXT_WIDTH_SCALE = -1010002,
    TEXT_STYLE_BOLD = -1010003,
    TEXT_STYLE_ITALIC = -1010004,
    TEXT_STYLE_UNDERLINE = -1010005,
    TEXT_BACKGROUND = -1010006,
    LINE_COLOR = -1010007,
}

/// <summary>A data type, such as a length or a Yes/No.</summary>
public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this("") { }
    public ForgeTypeId(string typeId) { TypeId = typeId; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("spec:length");
    public static ForgeTypeId Area { get; } = new("spec:area");
    public static ForgeTypeId Number { get; } = new("spec:number");
    public static partial class Boolean { public static ForgeTypeId YesNo { get; } = new("spec:bool"); }
    public static partial class String { public static ForgeTypeId Text { get; } = new("spec:string"); }
    public static partial class Int { public static ForgeTypeId Integer { get; } = new("spec:int"); }
    public static partial class Reference { public static ForgeTypeId Material { get; } = new("spec:material"); }
}

public partial class Definition
{
    public Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        DataType = dataType;
    }
    public string Name { get; }
    internal ForgeTypeId DataType { get; }
    public BuiltInParameter BuiltInParameter { get; init; } = BuiltInParameter.INVALID;
    public ForgeTypeId GetDataType() => DataType;
}

public partial class InternalDefinition : Definition
{
    public InternalDefinition(string name, ForgeTypeId dataType) : base(name, dataType) { }
}

/// <summary>A typed value on an element. Set answers false where the value cannot be taken.</summary>
public partial class Parameter
{
    private object? value;

    /// <summary>Works a read-only value out from the model each time it is read.</summary>
    internal Func<object?>? Derive;
    internal object? Value => Derive is null ? value : Derive();

    /// <summary>Puts a parameter on an element, as the host does for its built-in and bound parameters.</summary>
    public Parameter(Element element, string name, StorageType storageType, object? value = null,
        BuiltInParameter builtIn = BuiltInParameter.INVALID, ForgeTypeId? dataType = null, Guid? guid = null, bool isReadOnly = false)
    {
        // Revit's Parameter has no public constructor, because the host supplies parameters. Here
        // the constructor builds one and appends it to the element's Params itself.
        Element = element;
        StorageType = storageType;
        Definition = new InternalDefinition(name, dataType ?? DefaultType(storageType)) { BuiltInParameter = builtIn };
        // A built-in parameter takes its enum value as its id, and a shared one takes the id of
        // the SharedParameterElement with the same GUID. Any other parameter gets a negative id
        // from its name's hash, unlike Revit, where a project parameter has its ParameterElement's
        // id. For example, a hash of -71234 gives a remainder of -71234, an absolute value of
        // 71234, and an id of -971234.
        Id = builtIn != BuiltInParameter.INVALID ? new ElementId(builtIn)
            : element.Document.Elements.OfType<SharedParameterElement>().FirstOrDefault(s => guid is { } g && s.GuidValue == g) is { } sp ? sp.Id
            : new ElementId(-900000L - Math.Abs(name.GetHashCode() % 100000));
        GUID = guid ?? Guid.Empty;
        IsReadOnly = isReadOnly;
        this.value = Normal(value);
        element.Params.Add(this);
    }

    private static ForgeTypeId DefaultType(StorageType t) => t switch
    {
        StorageType.Double => SpecTypeId.Length,
        StorageType.Integer => SpecTypeId.Int.Integer,
        StorageType.String => SpecTypeId.String.Text,
        _ => new ForgeTypeId(),
    };

    private object? Normal(object? v) => StorageType switch
    {
        StorageType.Integer when v is bool b => b ? 1 : 0,
        StorageType.Integer when v is not null => Convert.ToInt32(v, CultureInfo.InvariantCulture),
        StorageType.Double when v is not null => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        _ => v,
    };

    public Element Element { get; }
    public Definition Definition { get; }
    public ElementId Id { get; }
    public Guid GUID { get; }
    public bool IsShared => GUID != Guid.Empty;
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; set; }
    public bool UserModifiable => !IsReadOnly;
    public bool HasValue => Value is not null;

    public string? AsString() => StorageType == StorageType.String ? (string?)Value : null;
    public int AsInteger() => Value is int i ? i : 0;
    public double AsDouble() => Value is double d ? d : 0;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

    /// <summary>The value as Revit shows it: lengths in millimetres, Yes/No as words, ids by name.</summary>
    public string? AsValueString()
    {
        if (Value is null) return StorageType == StorageType.String ? null : "";
        return StorageType switch
        {
            StorageType.String => (string)Value,
            StorageType.Integer when Definition.GetDataType() == SpecTypeId.Boolean.YesNo => AsInteger() != 0 ? "Yes" : "No",
            StorageType.Integer => AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.Double when Definition.GetDataType() == SpecTypeId.Length => (AsDouble() * 304.8).ToString("0.##", CultureInfo.InvariantCulture),
            StorageType.Double => AsDouble().ToString("0.##", CultureInfo.InvariantCulture),
            StorageType.ElementId => Element.Document.GetElement(AsElementId())?.Name ?? "",
            _ => "",
        };
    }

    public bool Set(string value) => Take(StorageType.String, value);
    public bool Set(int value) => Take(StorageType.Integer, value);
    public bool Set(double value) => Take(StorageType.Double, value);
    public bool Set(ElementId value) => Take(StorageType.ElementId, value);

    private bool Take(StorageType type, object v)
    {
        Element.Document.Changing();
        if (IsReadOnly || type != StorageType) return false;
        value = v;
        return true;
    }

    public bool SetValueString(string text)
    {
        Element.Document.Changing();
        if (IsReadOnly) return false;
        switch (StorageType)
        {
            case StorageType.String: value = text; return true;
            case StorageType.Integer when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i): value = i; return true;
            case StorageType.Double when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d):
                // Revit reads the text by the document's unit settings. Here the text must be a
                // bare invariant number, taken as millimetres for a length, so "304.8" stores 1.0.
                // An ElementId parameter answers false.
                value = Definition.GetDataType() == SpecTypeId.Length ? d / 304.8 : d; return true;
            default: return false;
        }
    }
}

public partial class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> items;
    internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A test on one parameter's value.</summary>
public abstract partial class FilterRule
{
    internal FilterRule(ElementId parameter) { Parameter = parameter; }
    internal ElementId Parameter { get; }
    public ElementId GetRuleParameter() => Parameter;

    internal Parameter? Find(Element e) =>
        e.Params.FirstOrDefault(p => p.Id == Parameter)
        ?? (e.Document.GetElement(e.GetTypeId()) is { } type ? type.Params.FirstOrDefault(p => p.Id == Parameter) : null);

    public abstract bool ElementPasses(Element e);
}

public partial class FilterStringRule : FilterRule
{
    internal FilterStringRule(ElementId parameter, string kind, string value, bool not) : base(parameter)
    { Kind = kind; RuleString = value; Not = not; }
    internal string Kind { get; }
    internal bool Not { get; }
    public string RuleString { get; }

    public override bool ElementPasses(Element e)
    {
        var p = Find(e);
        if (p is null) return false;
        var s = p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        bool hit = Kind switch
        {
            "equals" => string.Equals(s, RuleString, StringComparison.Ordinal),
            "contains" => s.Contains(RuleString, StringComparison.OrdinalIgnoreCase),
            "begins" => s.StartsWith(RuleString, StringComparison.OrdinalIgnoreCase),
            "ends" => s.EndsWith(RuleString, StringComparison.OrdinalIgnoreCase),
            "less" => string.Compare(s, RuleString, StringComparison.Ordinal) < 0,
            "lessEq" => string.Compare(s, RuleString, StringComparison.Ordinal) <= 0,
            "greater" => string.Compare(s, RuleString, StringComparison.Ordinal) > 0,
            "greaterEq" => string.Compare(s, RuleString, StringComparison.Ordinal) >= 0,
            _ => false,
        };
        return hit != Not;
    }
}

public partial class FilterDoubleRule : FilterRule
{
    internal FilterDoubleRule(ElementId parameter, string kind, double value, double epsilon) : base(parameter)
    { Kind = kind; RuleValue = value; Epsilon = epsilon; }
    internal string Kind { get; }
    public double RuleValue { get; }
    public double Epsilon { get; }

    public override bool ElementPasses(Element e)
    {
        var p = Find(e);
        if (p is null || !p.HasValue) return false;
        double v = p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsDouble();
        return Kind switch
        {
            "equals" => Math.Abs(v - RuleValue) <= Epsilon,
            "notEquals" => Math.Abs(v - RuleValue) > Epsilon,
            "less" => v < RuleValue - Epsilon,
            "lessEq" => v <= RuleValue + Epsilon,
            "greater" => v > RuleValue + Epsilon,
            "greaterEq" => v >= RuleValue - Epsilon,
            _ => false,
        };
    }
}

public partial class FilterIntegerRule : FilterRule
{
    internal FilterIntegerRule(ElementId parameter, string kind, int value) : base(parameter) { Kind = kind; RuleValue = value; }
    internal string Kind { get; }
    public int RuleValue { get; }

    public override bool ElementPasses(Element e)
    {
        var p = Find(e);
        if (p is null || !p.HasValue) return false;
        int v = p.AsInteger();
        return Kind switch
        {
            "equals" => v == RuleValue,
            "notEquals" => v != RuleValue,
            "less" => v < RuleValue,
            "lessEq" => v <= RuleValue,
            "greater" => v > RuleValue,
            "greaterEq" => v >= RuleValue,
            _ => false,
        };
    }
}

public partial class FilterElementIdRule : FilterRule
{
    internal FilterElementIdRule(ElementId parameter, string kind, ElementId value) : base(parameter) { Kind = kind; RuleValue = value; }
    internal string Kind { get; }
    public ElementId RuleValue { get; }

    public override bool ElementPasses(Element e)
    {
        var p = Find(e);
        if (p is null) return false;
        return (p.AsElementId() == RuleValue) == (Kind == "equals");
    }
}

public partial class HasValueFilterRule : FilterRule
{
    internal HasValueFilterRule(ElementId parameter, bool want) : base(parameter) { Want = want; }
    internal bool Want { get; }
    public override bool ElementPasses(Element e)
    {
        var p = Find(e);
        bool has = p is not null && p.HasValue && !(p.StorageType == StorageType.String && string.IsNullOrEmpty(p.AsString()));
        return p is not null && has == Want;
    }
}

public static partial class ParameterFilterRuleFactory
{
    public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(parameter, "equals", value, false);
    public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => CreateEqualsRule(parameter, value);
    public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, "equals", value, epsilon);
    public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, "equals", value);
    public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterElementIdRule(parameter, "equals", value);
}
