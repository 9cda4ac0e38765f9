// A stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll), written from the add-in's calls:
// project parameter bindings and the shared parameter file they are defined in, browser
// organizations, parameter labels, postable commands, and the camera of a 3D view. The shared
// parameter file is a real text file; bindings and organizations live in the document.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The file named by SharedParametersFilename; null when there is none.</summary>
        public DefinitionFile? OpenSharedParameterFile() =>
            SharedParametersFilename.Length > 0 && File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A shared parameter file: tab-separated GROUP and PARAM lines.</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length > 2) Groups.Add(f[2], f[1]);
                else if (f[0] == "PARAM" && f.Length > 5 && Groups.FirstOrDefault(g => g.Key == f[5]) is { } g)
                    g.Definitions.Add(new ExternalDefinition(f[2], new ForgeTypeId(f[3]), Guid.Parse(f[1])));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
        internal void Append(string line) => File.AppendAllText(Filename, line + "\n");
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile file;
        private readonly List<DefinitionGroup> groups = new();
        internal DefinitionGroups(DefinitionFile file) { this.file = file; }

        internal DefinitionGroup Add(string name, string key)
        {
            var g = new DefinitionGroup(file, name, key);
            groups.Add(g);
            return g;
        }

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) is not null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group already exists.");
            var key = (groups.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            file.Append("GROUP\t" + key + "\t" + name);
            return Add(name, key);
        }

        public DefinitionGroup? get_Item(string name) => groups.FirstOrDefault(g => g.Name == name);
        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name, string key)
        { Name = name; Key = key; Definitions = new Definitions(file, this); }
        public string Name { get; }
        internal string Key { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile file;
        private readonly DefinitionGroup group;
        private readonly List<Definition> items = new();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { this.file = file; this.group = group; }
        internal void Add(Definition d) => items.Add(d);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (items.Any(d => d.Name == options.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            file.Append("PARAM\t" + guid.ToString("D") + "\t" + options.Name + "\t" + options.Type.TypeId + "\t\t" + group.Key + "\t1\t\t1");
            var d = new ExternalDefinition(options.Name, options.Type, guid);
            items.Add(d);
            return d;
        }

        public Definition? get_Item(string name) => items.FirstOrDefault(d => d.Name == name);
        public IEnumerator<Definition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) { GUID = guid; }
        public Guid GUID { get; }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
    }

    /// <summary>The element that stands for a project parameter once it is bound.</summary>
    public partial class ParameterElement : Element
    {
        internal ParameterElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name) { }
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new();
        public bool Insert(Category category)
        {
            if (Contains(category)) return false;
            items.Add(category);
            return true;
        }
        public bool Contains(Category category) => items.Any(c => c.Id == category.Id);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public partial class Document
    {
        // The bound project parameters, kept here so that a rollback takes them back.
        internal readonly List<KeyValuePair<Definition, ElementBinding>> Bindings = new();
        internal ElementId CurrentSheetOrganizationId = ElementId.InvalidElementId;

        public BindingMap ParameterBindings => new(this);
    }

    /// <summary>The document's project parameters and the categories each is bound to.</summary>
    public partial class BindingMap
    {
        private readonly Document document;
        internal BindingMap(Document document) { this.document = document; }

        public int Size => document.Bindings.Count;

        /// <summary>Binds a parameter that is not bound yet; false when its name already is.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            document.Changing();
            if (item is not ElementBinding binding || binding.Categories.IsEmpty) return false;
            if (document.Bindings.Any(b => b.Key.Name == key.Name)) return false;
            // The binding's categories are copied: the caller may go on editing its set.
            var categories = new CategorySet();
            foreach (var c in binding.Categories) categories.Insert(c);
            ElementBinding copy = binding is TypeBinding ? new TypeBinding(categories) : new InstanceBinding(categories);
            new ParameterElement(document, key.Name);
            document.Bindings.Add(new(new InternalDefinition(key.Name, key.GetDataType()), copy));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new(document.Bindings.ToList());
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> items;
        private int at = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, ElementBinding>> items) { this.items = items; }
        public void Reset() => at = -1;
        public bool MoveNext() => ++at < items.Count;
        public Definition Key => items[at].Key;
        public object Current => items[at].Value;
    }

    public enum SortingOrder { Ascending, Descending }

    public partial class FolderItemInfo
    {
        internal FolderItemInfo(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }

    /// <summary>A project browser organization: the parameters it groups by, and its sort.</summary>
    public partial class BrowserOrganization : Element
    {
        private readonly bool forSheets;
        private readonly List<ElementId> folders;

        /// <summary>An organization as the user made it in Revit's Browser Organization dialog.</summary>
        public BrowserOrganization(Document document, string name, bool forSheets, IList<ElementId> folders,
            ElementId sortingParameterId, SortingOrder sortingOrder, bool current = false)
            : base(document, BuiltInCategory.INVALID, name)
        {
            this.forSheets = forSheets;
            this.folders = folders.ToList();
            SortingParameterId = sortingParameterId;
            SortingOrder = sortingOrder;
            if (current && forSheets) document.CurrentSheetOrganizationId = Id;
        }

        public ElementId SortingParameterId { get; }
        public SortingOrder SortingOrder { get; }

        public static BrowserOrganization? GetCurrentBrowserOrganizationForSheets(Document document) =>
            document.GetElement(document.CurrentSheetOrganizationId) as BrowserOrganization;

        /// <summary>Whether the organization lists this element: sheets for a sheet organization, other views else.</summary>
        public bool AreFiltersSatisfied(ElementId elementId) =>
            Document.GetElement(elementId) is View { IsTemplate: false } v && (v is ViewSheet) == forSheets;

        public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
        {
            if (!AreFiltersSatisfied(elementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not organized by this browser organization.");
            return folders.Select(f => new FolderItemInfo(f)).ToList();
        }
    }

    public static partial class LabelUtils
    {
        /// <summary>The parameter's name in words: SHEET_CURRENT_REVISION reads "Sheet Current Revision".</summary>
        public static string GetLabelFor(BuiltInParameter parameter)
        {
            if (parameter == BuiltInParameter.INVALID || !Enum.IsDefined(parameter))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Not a built-in parameter.");
            return string.Join(" ", parameter.ToString().Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w[..1] + w[1..].ToLowerInvariant()));
        }
    }

    /// <summary>Where a 3D view's camera stands and looks.</summary>
    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        // Revit's default 3D view looks down from the south-east.
        private ViewOrientation3D orientation = new(new XYZ(100, -100, 100),
            new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D value) { Document.Changing(); orientation = value; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { BrowserOrganization = -12001 }

    public partial class RevitCommandId
    {
        private RevitCommandId(PostableCommand command) { Command = command; }
        internal PostableCommand Command { get; }
        public static RevitCommandId? LookupPostableCommandId(PostableCommand command) =>
            Enum.IsDefined(command) ? new RevitCommandId(command) : null;
    }

    public partial class UIApplication
    {
        /// <summary>Commands posted and not yet run: Revit runs them once control returns to it.</summary>
        internal List<RevitCommandId> Posted { get; } = new();

        // The document commands need a project in front.
        public bool CanPostCommand(RevitCommandId commandId) => ActiveUIDocument is { Document.IsFamilyDocument: false };

        public void PostCommand(RevitCommandId commandId)
        {
            if (!CanPostCommand(commandId))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The command cannot be posted.");
            Posted.Add(commandId);
        }
    }
}
