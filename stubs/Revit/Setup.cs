// A stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll), written from the add-in's calls:
// project parameter bindings (their definitions come from the shared parameter file in
// Families.cs), browser organizations, postable commands, and the camera of a 3D view. Bindings
// and organizations live in the document.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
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
            // A definition from a shared parameter file makes a shared parameter in the project.
            if (key is ExternalDefinition external) new SharedParameterElement(document, key.Name, external.GUID);
            else new ParameterElement(document, key.Name);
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
