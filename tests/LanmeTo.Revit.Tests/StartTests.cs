using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class StartTests
{
    private sealed class Provider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data) => data.VisibleByDefault = false;
    }

    private static Result Run(IExternalCommand command, UIApplication ui)
    {
        string message = "";
        return command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
    }

    // Panes are registered once per session, so the commands that use the pane are followed in one
    // test: first before, then after registration.
    [Fact]
    public void PanelToggleAndCheckFollowThePaneRegistration()
    {
        var (doc, ui) = Model.Project();
        var app = new UIControlledApplication(doc.Application);
        TaskDialog.Shown.Clear();
        Assert.Equal(Result.Cancelled, Run(new TogglePanelCommand(), ui));
        Assert.Contains(TaskDialog.Shown, d => d.Text.Contains("Close Revit and open it again."));

        app.RegisterDockablePane(App.PaneId, "LanmeTo", new Provider());
        var pane = ui.GetDockablePane(App.PaneId);
        Assert.Equal(Result.Succeeded, Run(new TogglePanelCommand(), ui));
        Assert.True(pane.IsShown());
        Assert.Equal(Result.Succeeded, Run(new TogglePanelCommand(), ui));
        Assert.False(pane.IsShown());

        var posted = new List<string>();
        App.Bridge = new Bridge(app);
        try
        {
            App.Bridge.Attach(Bridge.PanelSink, posted.Add);
            Assert.Equal(Result.Succeeded, Run(new CheckRibbonCommand(), ui));
            Assert.True(pane.IsShown());
            Assert.Equal(new[] { "{\"type\":\"runCheck\"}" }, posted);
        }
        finally { App.Bridge.Dispose(); App.Bridge = null; }
    }

    [Fact]
    public void SyncButtonShowsWhyItCouldNotSyncAndPassesASync()
    {
        var (plain, plainUi) = Model.Project();
        TaskDialog.Shown.Clear();
        Assert.Equal(Result.Cancelled, Run(new SyncRibbonCommand(), plainUi));
        var shown = Assert.Single(TaskDialog.Shown).Text;
        Assert.DoesNotContain(" / ", shown);
        Assert.Contains("workshared", shown);

        var (doc, ui) = Model.Project("Proje_user");
        doc.PathName = Path.Combine(Model.Home, "central", "Proje_user.rvt");
        doc.EnableWorksharing("Shared Levels and Grids", "Mimari");
        doc.CentralPathName = Path.Combine(Model.Home, "central", "Proje.rvt");
        var wall = Model.Change(doc, () => new Element(doc, BuiltInCategory.OST_Walls));
        new Parameter(wall, "Edited by", StorageType.String, doc.Application.Username, BuiltInParameter.EDITED_BY);
        Assert.True(doc.IsModified);
        Assert.Equal(Result.Succeeded, Run(new SyncRibbonCommand(), ui));
        Assert.False(doc.IsModified);
        Assert.Equal(CheckoutStatus.NotOwned, WorksharingUtils.GetCheckoutStatus(doc, wall.Id));
    }

    [Fact]
    public void ManifestNamesTheApplicationRevitStarts()
    {
        var manifest = System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory, "LanmeTo.addin"));
        var addin = manifest.Root!.Element("AddIn")!;
        Assert.Equal("Application", addin.Attribute("Type")!.Value);
        Assert.Equal(typeof(App).Assembly.GetName().Name + ".dll", addin.Element("Assembly")!.Value);
        var type = typeof(App).Assembly.GetType(addin.Element("FullClassName")!.Value);
        Assert.True(typeof(IExternalApplication).IsAssignableFrom(type));
    }

    [Fact]
    public void LogWritesOnlyAPlainToken()
    {
        var (doc, _) = Model.Project();
        using var bridge = new Bridge(new UIControlledApplication(doc.Application));
        var log = Path.Combine(Settings.DataFolder, "revit.log");
        bridge.Handle("log page-ready.1");
        bridge.Handle("log Not A Token");
        var text = File.ReadAllText(log);
        Assert.Contains("Page page-ready.1", text);
        Assert.DoesNotContain("Not A Token", text);
    }

    [Fact]
    public void ViewActivationReachesEverySurface()
    {
        var (doc, ui) = Model.Project("Tower");
        using var bridge = new Bridge(new UIControlledApplication(doc.Application));
        var panel = new List<string>();
        var window = new List<string>();
        bridge.Attach(Bridge.PanelSink, panel.Add);
        bridge.Attach("tool:renumber", window.Add);

        ui.ActiveUIDocument!.ActiveView = new ViewPlan(doc, ViewType.FloorPlan, "Level 1", null);

        var want = "{\"type\":\"document\",\"document\":\"Tower\",\"family\":false}";
        Assert.Equal(new[] { want }, panel);
        Assert.Equal(new[] { want }, window);
    }
}
