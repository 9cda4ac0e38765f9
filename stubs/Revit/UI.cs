// A stand-in for Revit's API (RevitAPIUI.dll and the application services), written from the
// add-in's calls: the application and its documents, the UI document with its selection and open
// views, external commands, task dialogs, and Revit's exceptions. What a person does in Revit's own
// UI (picks, dialog answers) comes from the test.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>
        /// These values are fixed defaults that a test can overwrite; in Revit they are read from
        /// the running session.
        /// </summary>
        public string Username { get; set; } = "user";
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public string VersionBuild { get; set; } = "25.0.0.0";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public DocumentSet Documents { get; } = new();
    }

    public enum LanguageType { Unknown, English_USA, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }
}

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> items = new();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public void Insert(Document document) { if (!items.Contains(document)) items.Add(document); }
        public bool Erase(Document document) => items.Remove(document);
        public bool Contains(Document document) => items.Contains(document);
        public IEnumerator<Document> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }

    public enum RegenerationOption { Manual }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>The running Revit session as the add-in sees it, with the document in front.</summary>
    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        /// <summary>A session with this document open and active.</summary>
        public UIApplication(Document active) : this(active.Application) { ActiveUIDocument = new UIDocument(active); }

        public Application Application { get; }
        public UIDocument? ActiveUIDocument { get; private set; }

        /// <summary>Brings an open document to the front, as the user does by switching windows.</summary>
        public UIDocument Activate(Document document)
        {
            Application.Documents.Insert(document);
            return ActiveUIDocument = new UIDocument(document);
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View? ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value is null || value.Document != Document || value.IsTemplate)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be made active.");
                if (Document.Open.Count > 0)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot change inside a transaction.");
                var previous = Document.ActiveView;
                Document.ActiveView = value;
                if (!views.Any(v => v.ViewId == value.Id)) views.Add(new UIView(value.Id));
                if (previous != value) OnViewActivated(previous, value);
            }
        }

        partial void OnViewActivated(View? previous, View current);

        private readonly List<UIView> views = new();
        public IList<UIView> GetOpenUIViews() => views.Where(v => Document.GetElement(v.ViewId) is not null).ToList();

        public ICollection<ElementId> ShownElements { get; private set; } = new List<ElementId>();
        /// <summary>
        /// The ShowElements overloads in this stub only record the ids in ShownElements, while
        /// Revit zooms and scrolls a view to show the elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) => ShownElements = ids.ToList();
        public void ShowElements(ElementId id) => ShownElements = new List<ElementId> { id };
        public void ShowElements(Element element) => ShowElements(element.Id);
    }

    /// <summary>An open view window; it keeps the rectangle it was last zoomed to.</summary>
    public partial class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public XYZ? ZoomMin { get; private set; }
        public XYZ? ZoomMax { get; private set; }
        public void ZoomAndCenterRectangle(XYZ min, XYZ max) { ZoomMin = min; ZoomMax = max; }
        public void ZoomToFit() { ZoomMin = ZoomMax = null; }
        /// <summary>
        /// After ZoomToFit, or before any zoom, this stub returns an empty list, while Revit
        /// returns the two corners of the view's rectangle.
        /// </summary>
        public IList<XYZ> GetZoomCorners() => ZoomMin is null || ZoomMax is null ? new List<XYZ>() : new List<XYZ> { ZoomMin, ZoomMax };
    }

    /// <summary>Revit's message box; the stand-in keeps what it showed.</summary>
    public partial class TaskDialog
    {
        public static List<(string Title, string Text)> Shown { get; } = new();

        /// <summary>
        /// This stub shows no dialog: it records the title and text in Shown and always returns
        /// Close, while Revit shows a modal dialog and returns the button the user picked.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown) Shown.Add((title, mainInstruction));
            return TaskDialogResult.Close;
        }
    }

    public enum UITheme { Light, Dark }

    /// <summary>Revit's UI theme, as the user set it in Options.</summary>
    public static partial class UIThemeManager
    {
        private static UITheme current = UITheme.Light;

        /// <summary>Set as the user sets it in Options; a change raises ThemeChanged.</summary>
        public static UITheme CurrentTheme
        {
            get => current;
            set { if (current == value) return; current = value; Changed?.Invoke(null, new Events.ThemeChangedEventArgs()); }
        }

        internal static event EventHandler<Events.ThemeChangedEventArgs>? Changed;
        public static bool FollowSystemColorTheme { get; set; }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document document;
        private List<ElementId> ids = new();
        internal Selection(Document document) { this.document = document; }

        public ICollection<ElementId> GetElementIds() => ids.Where(id => document.GetElement(id) is not null).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
