// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: the things office
// standards are made of (DWG export setups and their layer tables, title blocks and sheet sizes,
// view template settings with their category and filter overrides, fill and line patterns,
// parameter filters and their rules, text note types, line styles and dimension types).
namespace Autodesk.Revit.DB;

public enum ExportColorMode { IndexColors, TrueColor, TrueColorPerView }

public enum PropOverrideMode { ByEntity, ByLayer, NewLayer }

public enum SpecialType { Default = -1, InteriorWall, ExteriorWall, FoundationWall, RetainingWall }

/// <summary>A row key of a DWG layer table: category, subcategory and wall function.</summary>
public partial class ExportLayerKey : IEquatable<ExportLayerKey>
{
    public ExportLayerKey(string categoryName, string subCategoryName, SpecialType specialType)
    {
        CategoryName = categoryName;
        SubCategoryName = subCategoryName;
        SpecialType = specialType;
    }
    public string CategoryName { get; set; }
    public string SubCategoryName { get; set; }
    public SpecialType SpecialType { get; set; }
    public bool Equals(ExportLayerKey? other) =>
        other is not null && other.CategoryName == CategoryName && (other.SubCategoryName ?? "") == (SubCategoryName ?? "") && other.SpecialType == SpecialType;
    public override bool Equals(object? obj) => Equals(obj as ExportLayerKey);
    public override int GetHashCode() => HashCode.Combine(CategoryName, SubCategoryName ?? "", SpecialType);
}

/// <summary>The layers and colours one layer table row writes.</summary>
public partial class ExportLayerInfo
{
    public string LayerName { get; set; } = "";
    public int ColorNumber { get; set; }
    public string CutLayerName { get; set; } = "";
    public int CutColorNumber { get; set; }
    internal ExportLayerInfo Copy() => (ExportLayerInfo)MemberwiseClone();
}

/// <summary>A DWG layer table; what it hands out and takes are copies.</summary>
public partial class ExportLayerTable : IEnumerable<KeyValuePair<ExportLayerKey, ExportLayerInfo>>
{
    private readonly List<KeyValuePair<ExportLayerKey, ExportLayerInfo>> rows = new();

    public IList<ExportLayerKey> GetKeys() => rows.Select(r => new ExportLayerKey(r.Key.CategoryName, r.Key.SubCategoryName, r.Key.SpecialType)).ToList();

    public ExportLayerInfo this[ExportLayerKey key]
    {
        get => rows.First(r => r.Key.Equals(key)).Value.Copy();
        set
        {
            int i = rows.FindIndex(r => r.Key.Equals(key));
            var row = new KeyValuePair<ExportLayerKey, ExportLayerInfo>(new ExportLayerKey(key.CategoryName, key.SubCategoryName, key.SpecialType), value.Copy());
            if (i < 0) rows.Add(row); else rows[i] = row;
        }
    }

    internal ExportLayerTable Copy()
    {
        var t = new ExportLayerTable();
        foreach (var r in rows) t[r.Key] = r.Value;
        return t;
    }

    public IEnumerator<KeyValuePair<ExportLayerKey, ExportLayerInfo>> GetEnumerator() =>
        rows.Select(r => new KeyValuePair<ExportLayerKey, ExportLayerInfo>(r.Key, r.Value.Copy())).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class DWGExportOptions
{
    private ExportLayerTable table = new();
    public ExportColorMode Colors { get; set; } = ExportColorMode.IndexColors;
    public PropOverrideMode PropOverrides { get; set; } = PropOverrideMode.ByEntity;
    public ExportLayerTable GetExportLayerTable() => table.Copy();
    public void SetExportLayerTable(ExportLayerTable value) => table = value.Copy();
    internal DWGExportOptions Copy() => new() { Colors = Colors, PropOverrides = PropOverrides, MergedViews = MergedViews, table = table.Copy() };
}

/// <summary>A named DWG export setup kept in the model.</summary>
public partial class ExportDWGSettings : Element
{
    private DWGExportOptions options;
    private readonly bool active;

    /// <summary>A setup as the host has it; a new one lists a layer row per category and subcategory of the model.</summary>
    public ExportDWGSettings(Document document, string name, bool active = false) : base(document, BuiltInCategory.INVALID, name)
    {
        this.active = active;
        var table = new ExportLayerTable();
        foreach (var c in document.Settings.Categories.Where(c => c.CategoryType is CategoryType.Model or CategoryType.Annotation).OrderBy(c => c.Name))
        {
            table[new ExportLayerKey(c.Name, "", SpecialType.Default)] = new ExportLayerInfo { LayerName = c.Name, CutLayerName = c.Name };
            foreach (var s in c.SubCategories)
                table[new ExportLayerKey(c.Name, s.Name, SpecialType.Default)] = new ExportLayerInfo { LayerName = c.Name, CutLayerName = c.Name };
        }
        options = new DWGExportOptions();
        options.SetExportLayerTable(table);
    }

    public DWGExportOptions GetDWGExportOptions() => options.Copy();
    public void SetDWGExportOptions(DWGExportOptions value) { Document.Changing(); options = value.Copy(); }

    public static ExportDWGSettings Create(Document document, string name)
    {
        document.Changing();
        if (document.Elements.OfType<ExportDWGSettings>().Any(s => s.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
        return new ExportDWGSettings(document, name);
    }

    public static ExportDWGSettings? GetActivePredefinedSettings(Document document) =>
        document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.active);
}

public partial class Document
{
    // Subcategories live in the document, so a rollback takes back the ones made inside it.
    internal readonly List<Category> SubCategoryList = new();
    internal ElementId NewId() { Changing(); return new ElementId(nextId++); }
}

public partial class Category
{
    internal Document? Doc;
    private readonly ElementId? parentId;

    private Category(Document document, Category parent, string name, ElementId id)
    {
        Doc = document;
        parentId = parent.Id;
        Name = name;
        Id = id;
        BuiltInCategory = BuiltInCategory.INVALID;
        CategoryType = parent.CategoryType;
    }

    public CategoryNameMap SubCategories => new(Doc?.SubCategoryList.Where(c => c.parentId == Id) ?? []);

    internal static Category NewSub(Document document, Category parent, string name) => new(document, parent, name, document.NewId());
}

/// <summary>Categories by name, as a category lists its subcategories.</summary>
public partial class CategoryNameMap : IEnumerable<Category>
{
    private readonly List<Category> items;
    internal CategoryNameMap(IEnumerable<Category> items) { this.items = items.ToList(); }
    public int Size => items.Count;
    public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Categories
{
    /// <summary>A new subcategory (a line style under Lines); names are unique under one parent.</summary>
    public Category NewSubcategory(Category parentCategory, string name)
    {
        document.Changing();
        if (string.IsNullOrWhiteSpace(name) || parentCategory.BuiltInCategory == BuiltInCategory.INVALID)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The subcategory cannot be made.");
        if (parentCategory.SubCategories.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
        var sub = Category.NewSub(document, parentCategory, name);
        document.SubCategoryList.Add(sub);
        return sub;
    }
}

/// <summary>A view filter's rules (Cleanup.cs holds its categories).</summary>
public partial class ParameterFilterElement
{
    private ElementFilter? elementFilter;

    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
    {
        document.Changing();
        Check(document, categories, elementFilter);
        var filter = Create(document, name, categories);
        filter.elementFilter = elementFilter;
        return filter;
    }

    public ElementFilter? GetElementFilter() => elementFilter;

    public void SetCategories(ICollection<ElementId> value)
    {
        Document.Changing();
        Check(Document, value, elementFilter);
        categories.Clear();
        categories.AddRange(value);
    }

    public bool SetElementFilter(ElementFilter value)
    {
        Document.Changing();
        Check(Document, categories, value);
        elementFilter = value;
        return true;
    }

    public void ClearRules() { Document.Changing(); elementFilter = null; }

    private static void Check(Document document, ICollection<ElementId> categories, ElementFilter? filter)
    {
        var filterable = ParameterFilterUtilities.GetAllFilterableCategories();
        if (categories.Any(c => !filterable.Contains(c)))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A category cannot be filtered.");
        if (filter is not null && !ElementFilterIsAcceptableForParameterFilterElement(document, categories.ToHashSet(), filter))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element filter cannot be used by a view filter.");
    }

    /// <summary>
    /// A view filter takes parameter rules joined by and/or, each on a built-in parameter or a
    /// parameter of the model.
    /// </summary>
    public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categoryIds, ElementFilter elementFilter) =>
        elementFilter switch
        {
            LogicalAndFilter a => a.GetFilters().Count > 0 && a.GetFilters().All(f => ElementFilterIsAcceptableForParameterFilterElement(document, categoryIds, f)),
            LogicalOrFilter o => o.GetFilters().Count > 0 && o.GetFilters().All(f => ElementFilterIsAcceptableForParameterFilterElement(document, categoryIds, f)),
            ElementParameterFilter p => p.GetRules().Count > 0 && p.GetRules().All(r => Known(document, r.GetRuleParameter())),
            _ => false,
        };

    /// <summary>
    /// A rule passes this check as long as its parameter is a defined built-in one or a project or
    /// shared parameter element of the model. The categoryIds handed to
    /// ElementFilterIsAcceptableForParameterFilterElement are never consulted, so any such rule is
    /// accepted for any categories. Revit also requires the rule's parameter to apply to the
    /// filter's categories.
    /// </summary>
    private static bool Known(Document document, ElementId id) =>
        id.Value < 0 ? Enum.IsDefined(typeof(BuiltInParameter), id.Value) && id.Value != (long)BuiltInParameter.INVALID
            : document.GetElement(id) is ParameterElement or SharedParameterElement;
}

public static partial class ParameterFilterUtilities
{
    /// <summary>Model categories take view filters; annotation and internal ones do not.</summary>
    public static ICollection<ElementId> GetAllFilterableCategories() =>
        Enum.GetValues<BuiltInCategory>()
            .Where(c => c != BuiltInCategory.INVALID && new Category(c).CategoryType == CategoryType.Model)
            .Select(c => new ElementId(c)).ToHashSet();
}

/// <summary>A parameter the model defines (a project parameter).</summary>
public partial class ParameterElement : Element
{
    public ParameterElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
}

public partial class SharedParameterElement
{
    public static SharedParameterElement? Lookup(Document document, Guid guid) =>
        document.Elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
}

public static partial class LabelUtils
{
    /// <summary>The parameter's name in words: FIRE_RATING reads "Fire Rating".</summary>
    public static string GetLabelFor(BuiltInParameter parameter)
    {
        if (parameter == BuiltInParameter.INVALID || !Enum.IsDefined(parameter))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter has no label.");
        // The label here is built from the enum name alone, by splitting on underscores and
        // capitalising each word, so TEXT_FONT gives "Text Font". Revit instead returns the name
        // its user interface shows for the parameter, in the language Revit runs in, and that name
        // can differ from the enum name.
        return string.Join(" ", parameter.ToString().Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
    }
}

public partial class LogicalAndFilter { public IList<ElementFilter> GetFilters() => filters.ToList(); }

public partial class LogicalOrFilter { public IList<ElementFilter> GetFilters() => filters.ToList(); }

/// <summary>A rule that passes what its inner rule does not.</summary>
public partial class FilterInverseRule : FilterRule
{
    private readonly FilterRule inner;
    public FilterInverseRule(FilterRule innerRule) : base(innerRule.GetRuleParameter()) { inner = innerRule; }
    public FilterRule GetInnerRule() => inner;
    public override bool ElementPasses(Element e) => !inner.ElementPasses(e);
}

public partial class HasNoValueFilterRule : FilterRule
{
    internal HasNoValueFilterRule(ElementId parameter) : base(parameter) { }
    public override bool ElementPasses(Element e) => new HasValueFilterRule(Parameter, false).ElementPasses(e);
}

public abstract partial class FilterStringRuleEvaluator { }
public partial class FilterStringEquals : FilterStringRuleEvaluator { }
public partial class FilterStringContains : FilterStringRuleEvaluator { }
public partial class FilterStringBeginsWith : FilterStringRuleEvaluator { }
public partial class FilterStringEndsWith : FilterStringRuleEvaluator { }
public partial class FilterStringGreater : FilterStringRuleEvaluator { }
public partial class FilterStringGreaterOrEqual : FilterStringRuleEvaluator { }
public partial class FilterStringLess : FilterStringRuleEvaluator { }
public partial class FilterStringLessOrEqual : FilterStringRuleEvaluator { }

public abstract partial class FilterNumericRuleEvaluator { }
public partial class FilterNumericEquals : FilterNumericRuleEvaluator { }
public partial class FilterNumericGreater : FilterNumericRuleEvaluator { }
public partial class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator { }
public partial class FilterNumericLess : FilterNumericRuleEvaluator { }
public partial class FilterNumericLessOrEqual : FilterNumericRuleEvaluator { }

public partial class FilterStringRule
{
    public FilterStringRuleEvaluator GetEvaluator() => Kind switch
    {
        "equals" => new FilterStringEquals(),
        "contains" => new FilterStringContains(),
        "begins" => new FilterStringBeginsWith(),
        "ends" => new FilterStringEndsWith(),
        "greater" => new FilterStringGreater(),
        "greaterEq" => new FilterStringGreaterOrEqual(),
        "less" => new FilterStringLess(),
        _ => new FilterStringLessOrEqual(),
    };
}

public partial class FilterIntegerRule
{
    public FilterNumericRuleEvaluator GetEvaluator() => ParameterFilterRuleFactory.Numeric(Kind);
}

public partial class FilterDoubleRule
{
    public FilterNumericRuleEvaluator GetEvaluator() => ParameterFilterRuleFactory.Numeric(Kind);
}

/// <summary>The "not" rules are the positive rule wrapped in an inverse rule.</summary>
public static partial class ParameterFilterRuleFactory
{
    internal static FilterNumericRuleEvaluator Numeric(string kind) => kind switch
    {
        "equals" => new FilterNumericEquals(),
        "greater" => new FilterNumericGreater(),
        "greaterEq" => new FilterNumericGreaterOrEqual(),
        "less" => new FilterNumericLess(),
        "lessEq" => new FilterNumericLessOrEqual(),
        _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The rule has no numeric evaluator."),
    };

    public static FilterRule CreateHasValueParameterRule(ElementId parameter) => new HasValueFilterRule(parameter, true);
    public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => new HasNoValueFilterRule(parameter);

    public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
    public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(parameter, "contains", value, false);
    public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => new FilterInverseRule(CreateContainsRule(parameter, value));
    public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => new FilterStringRule(parameter, "begins", value, false);
    public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value) => new FilterInverseRule(CreateBeginsWithRule(parameter, value));
    public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => new FilterStringRule(parameter, "ends", value, false);
    public static FilterRule CreateNotEndsWithRule(ElementId parameter, string value) => new FilterInverseRule(CreateEndsWithRule(parameter, value));
    public static FilterRule CreateGreaterRule(ElementId parameter, string value) => new FilterStringRule(parameter, "greater", value, false);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, string value) => new FilterStringRule(parameter, "greaterEq", value, false);
    public static FilterRule CreateLessRule(ElementId parameter, string value) => new FilterStringRule(parameter, "less", value, false);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, string value) => new FilterStringRule(parameter, "lessEq", value, false);

    public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
    public static FilterRule CreateGreaterRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, "greater", value);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, "greaterEq", value);
    public static FilterRule CreateLessRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, "less", value);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, int value) => new FilterIntegerRule(parameter, "lessEq", value);

    public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => new FilterInverseRule(CreateEqualsRule(parameter, value, epsilon));
    public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, "greater", value, epsilon);
    public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, "greaterEq", value, epsilon);
    public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, "less", value, epsilon);
    public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, "lessEq", value, epsilon);
}

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 4096, Coordination = 4095 }

public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

public enum FillPatternTarget { Drafting, Model }

public partial class FillPattern
{
    public FillPatternTarget Target { get; init; } = FillPatternTarget.Drafting;
}

public partial class FillPatternElement
{
    /// <summary>A model or drafting fill pattern, as the host has it.</summary>
    public FillPatternElement(Document document, string name, FillPatternTarget target) : this(document, name, false)
    { pattern = new FillPattern(name, false) { Target = target }; }
}

/// <summary>A line pattern of the model. The solid pattern is not an element of its own.</summary>
public partial class LinePatternElement : Element
{
    public LinePatternElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    public static ElementId GetSolidPatternId() => new(-3010001L);
}

public partial class PhaseFilter : Element
{
    public PhaseFilter(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
}

/// <summary>The rest of what an override sets; pen weights run 1 to 16, -1 meaning not set.</summary>
public partial class OverrideGraphicSettings
{
    private int projectionLineWeight = -1;
    private int cutLineWeight = -1;
    private ElementId projectionLinePatternId = ElementId.InvalidElementId;
    private ElementId cutLinePatternId = ElementId.InvalidElementId;
    private bool surfaceForegroundVisible = true;
    private bool surfaceBackgroundVisible = true;
    private Color surfaceBackgroundPatternColor = Color.InvalidColorValue;
    private ElementId surfaceBackgroundPatternId = ElementId.InvalidElementId;
    private bool cutForegroundVisible = true;
    private bool cutBackgroundVisible = true;
    private Color cutBackgroundPatternColor = Color.InvalidColorValue;
    private ElementId cutBackgroundPatternId = ElementId.InvalidElementId;
    private bool halftone;
    private int transparency;
    private ViewDetailLevel detailLevel = ViewDetailLevel.Undefined;

    public int ProjectionLineWeight => projectionLineWeight;
    public int CutLineWeight => cutLineWeight;
    public ElementId ProjectionLinePatternId => projectionLinePatternId;
    public ElementId CutLinePatternId => cutLinePatternId;
    public bool IsSurfaceForegroundPatternVisible => surfaceForegroundVisible;
    public bool IsSurfaceBackgroundPatternVisible => surfaceBackgroundVisible;
    public Color SurfaceBackgroundPatternColor => surfaceBackgroundPatternColor;
    public ElementId SurfaceBackgroundPatternId => surfaceBackgroundPatternId;
    public bool IsCutForegroundPatternVisible => cutForegroundVisible;
    public bool IsCutBackgroundPatternVisible => cutBackgroundVisible;
    public Color CutBackgroundPatternColor => cutBackgroundPatternColor;
    public ElementId CutBackgroundPatternId => cutBackgroundPatternId;
    public bool Halftone => halftone;
    public int Transparency => transparency;
    public ViewDetailLevel DetailLevel => detailLevel;

    private static int Pen(int weight) => weight is -1 or (>= 1 and <= 16) ? weight
        : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The line weight must be between 1 and 16.");

    public OverrideGraphicSettings SetProjectionLineWeight(int weight) { projectionLineWeight = Pen(weight); return this; }
    public OverrideGraphicSettings SetCutLineWeight(int weight) { cutLineWeight = Pen(weight); return this; }
    public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { projectionLinePatternId = id; return this; }
    public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { cutLinePatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { surfaceForegroundVisible = visible; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) { surfaceBackgroundVisible = visible; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { surfaceBackgroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { surfaceBackgroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { cutForegroundVisible = visible; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) { cutBackgroundVisible = visible; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { cutBackgroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { cutBackgroundPatternId = id; return this; }
    public OverrideGraphicSettings SetHalftone(bool value) { halftone = value; return this; }
    public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel value) { detailLevel = value; return this; }

    public OverrideGraphicSettings SetSurfaceTransparency(int value)
    {
        transparency = value is >= 0 and <= 100 ? value
            : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The transparency must be between 0 and 100.");
        return this;
    }
}

/// <summary>
/// What a view or template draws: its detail, discipline and style, how each category is drawn,
/// and the settings of each filter it applies. Overrides are kept as copies.
/// </summary>
public partial class View
{
    private ViewDetailLevel detailLevel = ViewDetailLevel.Medium;
    private ViewDiscipline discipline = ViewDiscipline.Architectural;
    private DisplayStyle displayStyle = DisplayStyle.HLR;
    internal readonly Dictionary<ElementId, OverrideGraphicSettings> CategoryOverrides = new();
    internal readonly Dictionary<ElementId, bool> FilterVisible = new();
    internal readonly Dictionary<ElementId, bool> FilterEnabled = new();
    internal readonly Dictionary<ElementId, OverrideGraphicSettings> FilterOverrides = new();

    public ViewDetailLevel DetailLevel { get => detailLevel; set { Document.Changing(); detailLevel = value; } }
    public DisplayStyle DisplayStyle { get => displayStyle; set { Document.Changing(); displayStyle = value; } }

    public bool HasViewDiscipline() => AreGraphicsOverridesAllowed();

    public ViewDiscipline Discipline
    {
        get => HasViewDiscipline() ? discipline : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no discipline.");
        set
        {
            Document.Changing();
            if (!HasViewDiscipline()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no discipline.");
            discipline = value;
        }
    }

    public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
        CategoryOverrides.TryGetValue(categoryId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

    public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrides)
    {
        Document.Changing();
        if (!CanCategoryBeHidden(categoryId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be overridden in this view.");
        CategoryOverrides[categoryId] = new OverrideGraphicSettings(overrides);
    }

    /// <summary>The applied filters in the order they were added.</summary>
    public IList<ElementId> GetOrderedFilters() => Filters.Where(id => Document.GetElement(id) is FilterElement).ToList();

    private ElementId Applied(ElementId filterId) => Filters.Contains(filterId) && Document.GetElement(filterId) is FilterElement ? filterId
        : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to this view.");

    public void RemoveFilter(ElementId filterId)
    {
        Document.Changing();
        Filters.Remove(Applied(filterId));
        FilterVisible.Remove(filterId);
        FilterEnabled.Remove(filterId);
        FilterOverrides.Remove(filterId);
    }

    public bool GetFilterVisibility(ElementId filterId) => !FilterVisible.TryGetValue(Applied(filterId), out var v) || v;
    public void SetFilterVisibility(ElementId filterId, bool visible) { Document.Changing(); FilterVisible[Applied(filterId)] = visible; }
    public bool GetIsFilterEnabled(ElementId filterId) => !FilterEnabled.TryGetValue(Applied(filterId), out var v) || v;
    public void SetIsFilterEnabled(ElementId filterId, bool enable) { Document.Changing(); FilterEnabled[Applied(filterId)] = enable; }

    public OverrideGraphicSettings GetFilterOverrides(ElementId filterId) =>
        FilterOverrides.TryGetValue(Applied(filterId), out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

    public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings overrides)
    {
        Document.Changing();
        FilterOverrides[Applied(filterId)] = new OverrideGraphicSettings(overrides);
    }

    public bool IsViewValidForTemplateCreation() => !IsTemplate && AreGraphicsOverridesAllowed();

    /// <summary>A new template of this view's kind that takes over the view's settings.</summary>
    public View CreateViewTemplate()
    {
        Document.Changing();
        if (!IsViewValidForTemplateCreation())
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A template cannot be made from this view.");
        string name = FreeName(Document, ViewType, Name);
        View t = this switch
        {
            ViewPlan => new ViewPlan(Document, ViewType, name, null, isTemplate: true),
            View3D v3 => new View3D(Document, name, v3.IsPerspective, isTemplate: true),
            _ => new View(Document, ViewType, name, isTemplate: true),
        };
        if (this is ViewPlan source && t is ViewPlan copy) copy.TakeRange(source);
        t.Scale = Scale;
        t.detailLevel = detailLevel;
        t.discipline = discipline;
        t.displayStyle = displayStyle;
        t.HiddenCategories.UnionWith(HiddenCategories);
        foreach (var (k, v) in CategoryOverrides) t.CategoryOverrides[k] = v;
        t.Filters.AddRange(Filters);
        foreach (var (k, v) in FilterVisible) t.FilterVisible[k] = v;
        foreach (var (k, v) in FilterEnabled) t.FilterEnabled[k] = v;
        foreach (var (k, v) in FilterOverrides) t.FilterOverrides[k] = v;
        foreach (var p in Params) p.CopyTo(t);
        return t;
    }
}

public partial class ViewPlan
{
    // A template has no level to check the range against, so it takes the source's range as it is.
    internal void TakeRange(ViewPlan source) => viewRange = source.GetViewRange();
}

public partial class TextNoteType
{
    /// <summary>A text style with its font and look, as the host has it: LINE_COLOR holds red + green·256 + blue·65536,
    /// TEXT_BACKGROUND 0 for opaque and 1 for transparent.</summary>
    public TextNoteType(Document document, string name, double textSize, string font, double widthScale = 1,
        bool bold = false, bool italic = false, bool underline = false, bool transparent = true, int color = 0)
        : this(document, name, textSize)
    {
        new Parameter(this, "Text Font", StorageType.String, font, BuiltInParameter.TEXT_FONT);
        new Parameter(this, "Width Factor", StorageType.Double, widthScale, BuiltInParameter.TEXT_WIDTH_SCALE, SpecTypeId.Number);
        new Parameter(this, "Bold", StorageType.Integer, bold, BuiltInParameter.TEXT_STYLE_BOLD, SpecTypeId.Boolean.YesNo);
        new Parameter(this, "Italic", StorageType.Integer, italic, BuiltInParameter.TEXT_STYLE_ITALIC, SpecTypeId.Boolean.YesNo);
        new Parameter(this, "Underline", StorageType.Integer, underline, BuiltInParameter.TEXT_STYLE_UNDERLINE, SpecTypeId.Boolean.YesNo);
        new Parameter(this, "Background", StorageType.Integer, transparent ? 1 : 0, BuiltInParameter.TEXT_BACKGROUND);
        new Parameter(this, "Color", StorageType.Integer, color, BuiltInParameter.LINE_COLOR);
    }

    protected override ElementType Copy(string name) => new TextNoteType(Document, name, get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0);
}

/// <summary>A dimension style of the model.</summary>
public partial class DimensionType : ElementType
{
    public DimensionType(Document document, string name) : base(document, BuiltInCategory.OST_Dimensions, name) { }
    internal DimensionType CopyTo(Document target)
    {
        var copy = new DimensionType(target, Name);
        foreach (var p in Params) p.CopyTo(copy);
        return copy;
    }
}

public enum GraphicsStyleType { Projection, Cut }

public partial class Document
{
    // How each category draws its lines, kept whole per category so a rollback puts it back.
    internal readonly Dictionary<long, (int? Projection, int? Cut, Color Color, ElementId Pattern)> LineStyles = new();
}

/// <summary>How a category (a line style, under Lines) draws its lines; new ones are thin, black and solid.</summary>
public partial class Category
{
    private (int? Projection, int? Cut, Color Color, ElementId Pattern) Style =>
        Doc!.LineStyles.TryGetValue(Id.Value, out var s) ? s
        : (1, CategoryType == CategoryType.Model ? 1 : null, new Color(0, 0, 0), LinePatternElement.GetSolidPatternId());

    private void Restyle(Func<(int? Projection, int? Cut, Color Color, ElementId Pattern), (int?, int?, Color, ElementId)> change)
    {
        Doc!.Changing();
        Doc.LineStyles[Id.Value] = change(Style);
    }

    public Color LineColor
    {
        get => Style.Color;
        set => Restyle(s => s with { Color = value.IsValid ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The colour is not valid.") });
    }

    public int? GetLineWeight(GraphicsStyleType type) => type == GraphicsStyleType.Projection ? Style.Projection : Style.Cut;

    public void SetLineWeight(int weight, GraphicsStyleType type)
    {
        if (weight is < 1 or > 16) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The line weight must be between 1 and 16.");
        Restyle(s => type == GraphicsStyleType.Projection ? s with { Projection = weight } : s with { Cut = weight });
    }

    public ElementId GetLinePatternId(GraphicsStyleType type) => Style.Pattern;

    public void SetLinePatternId(ElementId id, GraphicsStyleType type)
    {
        if (id != LinePatternElement.GetSolidPatternId() && Doc!.GetElement(id) is not LinePatternElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a line pattern.");
        Restyle(s => s with { Pattern = id });
    }
}
