// A stand-in for Revit's API (RevitAPIUI.dll), written from the add-in's calls: what an external
// application gets at start-up (the ribbon tab, panels and buttons, the dockable pane), external
// events, and the UI events (view activated, theme changed). Images are plain objects here, as the
// stand-in has no WPF.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal event EventHandler<ViewActivatedEventArgs>? ViewActivated;
        internal void Raise(ViewActivatedEventArgs e) => ViewActivated?.Invoke(this, e);
    }

    public partial class ControlledApplication
    {
        internal Application Application => application;
    }
}

namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class UIControlledApplication
    {
        private readonly List<string> tabs = new();
        private readonly List<(string Tab, RibbonPanel Panel)> panels = new();

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => ControlledApplication.Application.ViewActivated += value;
            remove => ControlledApplication.Application.ViewActivated -= value;
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add => UIThemeManager.Changed += value;
            remove => UIThemeManager.Changed -= value;
        }

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already exists.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("No such tab.");
            if (panels.Any(p => p.Tab == tabName && p.Panel.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add((tabName, panel));
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.Tab == tabName).Select(p => p.Panel).ToList();

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            DockablePane.Register(id, title, data);
        }
    }

    public partial class UIApplication
    {
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Registered(id);

        /// <summary>Revit's main window; the stand-in has none.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public partial class UIDocument
    {
        // Revit tells the add-ins after the active view has changed.
        partial void OnViewActivated(View? previous, View current) =>
            Document.Application.Raise(new ViewActivatedEventArgs(Document, previous, current));
    }

    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Floating;
    }

    public partial class DockablePaneProviderData
    {
        /// <summary>A WPF FrameworkElement in Revit.</summary>
        public object? FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new();
        public bool VisibleByDefault { get; set; } = true;
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>A registered pane. Registration lasts for the session, as in Revit.</summary>
    public partial class DockablePane
    {
        private static readonly Dictionary<Guid, DockablePane> Panes = new();
        private bool shown;

        private DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
        { Id = id; Title = title; Data = data; shown = data.VisibleByDefault; }

        public DockablePaneId Id { get; }
        public string Title { get; }
        internal DockablePaneProviderData Data { get; }

        internal static void Register(DockablePaneId id, string title, DockablePaneProviderData data)
        {
            lock (Panes)
            {
                if (Panes.ContainsKey(id.Guid)) throw new Autodesk.Revit.Exceptions.ArgumentException("The pane is already registered.");
                Panes[id.Guid] = new DockablePane(id, title, data);
            }
        }

        internal static DockablePane Registered(DockablePaneId id)
        {
            lock (Panes)
                return Panes.TryGetValue(id.Guid, out var pane) ? pane : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pane is not registered.");
        }

        public static bool PaneIsRegistered(DockablePaneId id) { lock (Panes) return Panes.ContainsKey(id.Guid); }
        public bool IsShown() => shown;
        public void Show() => shown = true;
        public void Hide() => shown = false;
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; } = "";
        public string ToolTip { get; set; } = "";
        /// <summary>A WPF ImageSource in Revit.</summary>
        public object? Image { get; set; }
        /// <summary>A WPF ImageSource in Revit.</summary>
        public object? LargeImage { get; set; }
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string? className) : base(name)
        { Text = text; AssemblyName = assemblyName; ClassName = className ?? ""; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name) { Text = text; }
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { ClassName = data.ClassName; AssemblyName = data.AssemblyName; }
        public string ClassName { get; }
        public string AssemblyName { get; }
    }

    public partial class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> items = new();
        internal PulldownButton(PulldownButtonData data) : base(data) { }
        public PushButton AddPushButton(PushButtonData data) { var b = new PushButton(data); items.Add(b); return b; }
        public IList<RibbonItem> GetItems() => items.Cast<RibbonItem>().ToList();
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data switch
            {
                PushButtonData p => new PushButton(p),
                PulldownButtonData d => new PulldownButton(d),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported item."),
            };
            if (items.Any(i => i.Name == item.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is in use.");
            items.Add(item);
            return item;
        }

        public void AddSeparator() { }

        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) =>
            new List<RibbonItem> { AddItem(a), AddItem(b), AddItem(c) };

        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new List<RibbonItem> { AddItem(a), AddItem(b) };

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Revit runs the handler when it is idle; here the test runs what is pending.</summary>
    public partial class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private bool pending, disposed;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (pending) return ExternalEventRequest.Pending;
            pending = true;
            return ExternalEventRequest.Accepted;
        }

        public bool IsPending => pending;

        /// <summary>Revit's idle moment: the handler runs once for everything raised.</summary>
        public void RunPending(UIApplication app)
        {
            if (!pending || disposed) return;
            pending = false;
            handler.Execute(app);
        }

        public void Dispose() => disposed = true;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document, View? previous, View current)
        { Document = document; PreviousActiveView = previous; CurrentActiveView = current; }
        public Document Document { get; }
        public View? PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public partial class ThemeChangedEventArgs : EventArgs
    {
        internal ThemeChangedEventArgs() { }
    }
}
