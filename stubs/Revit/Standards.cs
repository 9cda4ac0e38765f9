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
