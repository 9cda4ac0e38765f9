/*
 * Sets up a Revit add-in when Revit starts and tears it down when Revit shuts down. OnStartup
 * builds one Bridge from the controlled application, gives it to a PanelPage, and registers that
 * page as a dockable pane. It keeps both in static fields so other code can reach them. It then
 * creates a ribbon tab with push buttons, and each button names a command class in this assembly
 * by its full type name. Labels and tooltips are in Turkish or English, depending on the UI
 * language. OnShutdown closes tool windows and disposes the Bridge.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace LanmeTo.Revit;

/// <summary>Adds a LanmeTo tab and a dockable panel to Revit.</summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Static so the pane can be referred to anywhere by the same id it was registered under in
    /// OnStartup.
    /// </summary>
    public static readonly DockablePaneId PaneId = new(new Guid("6b0f3c1e-8a7d-4f3b-9c2e-51b7d0e4a9f1"));

    /// <summary>
    /// Stays null until OnStartup reaches the PanelPage constructor, and stays null if startup
    /// throws before then.
    /// </summary>
    internal static PanelPage? Page;
    /// <summary>
    /// Assigned first in OnStartup and disposed in OnShutdown, but never set back to null.
    /// </summary>
    internal static Bridge? Bridge;

    public static string AddinVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            // Order matters: the page needs the Bridge, and the pane provider wraps the page.
            Bridge = new Bridge(app);
            Page = new PanelPage(Bridge);
            app.RegisterDockablePane(PaneId, "LanmeTo", new PanelProvider(Page));

            // Any exception from here on, other than from ToolRibbon, lands in the outer catch and
            // fails the whole startup.
            app.CreateRibbonTab("LanmeTo");
            // The panel goes on the tab just created, because it is addressed by the same tab
            // name.
            var panel = app.CreateRibbonPanel("LanmeTo", "LanmeTo");
            // Every button gets this path so Revit can load the command class named by its full
            // type name from this file.
            var asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The add-on ships in English and Turkish only; everything else reads English.
            bool tr = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
            // With a Turkish UI culture, T returns its first argument; with any other culture,
            // such as "de", it returns the English one.
            string T(string turkish, string english) => tr ? turkish : english;

            // Panel toggle - the brand mark.
            panel.AddItem(new PushButtonData("LanmeToPanel", "Panel", asm, typeof(TogglePanelCommand).FullName)
            {
                ToolTip = T("LanmeTo panelini açar ya da kapatır.", "Opens or closes the LanmeTo panel."),
                LargeImage = RibbonIcons.BrandMark(32),
                Image = RibbonIcons.BrandMark(16)
            });

            // The first PushButtonData argument is the button's internal name, which must be
            // unique within the panel.
            panel.AddItem(new PushButtonData("LanmeToWeb", T("Web'de aç", "Open web"), asm, typeof(OpenWebCommand).FullName)
            {
                ToolTip = T("Projenin genel bakışını tarayıcıda açar.", "Opens the project overview in the browser."),
                // A globe: this opens the project in the browser.
                LargeImage = RibbonIcons.Glyph("M8 2 a6 6 0 1 0 0 12 A6 6 0 0 0 8 2 Z " +
                    "M2.4 8 h11.2 M8 2 c1.6 1.7 2.5 3.8 2.5 6 S9.6 12.3 8 14 c-1.6 -1.7 -2.5 -3.8 -2.5 -6 S6.4 3.7 8 2 Z", 32),
                Image = RibbonIcons.Glyph("M8 2 a6 6 0 1 0 0 12 A6 6 0 0 0 8 2 Z " +
                    "M2.4 8 h11.2 M8 2 c1.6 1.7 2.5 3.8 2.5 6 S9.6 12.3 8 14 c-1.6 -1.7 -2.5 -3.8 -2.5 -6 S6.4 3.7 8 2 Z", 16)
            });
            // A plain isometric box.
            panel.AddItem(new PushButtonData("LanmeToSectionBox", T("Kesit\nkutusu", "Section\nbox"), asm, typeof(SectionBoxCommand).FullName)
            {
                ToolTip = T("Seçili elemanların çevresine 3B kesit kutusu koyar (her yönde 30 cm pay). " +
                    "Seçim yokken açık 3B görünümdeki kesit kutusunu kapatır.",
                    "Puts a 3D section box around the selected elements (30 cm margin on every side). " +
                    "With nothing selected it turns off the open 3D view's section box."),
                LargeImage = RibbonIcons.Glyph("M3 5 L8 2.5 L13 5 V11 L8 13.5 L3 11 Z M3 5 L8 7.5 L13 5 M8 7.5 V13.5", 32),
                Image = RibbonIcons.Glyph("M3 5 L8 2.5 L13 5 V11 L8 13.5 L3 11 Z M3 5 L8 7.5 L13 5 M8 7.5 V13.5", 16)
            });
            // Sync is a Revit-side command: it needs the model, which lives here.
            // "Sync now" in words, two-line wrap --- the same as Kesit kutusu above.
            panel.AddItem(new PushButtonData("LanmeToSync", T("Senkronize\nol", "Sync\nnow"), asm, typeof(SyncRibbonCommand).FullName)
            {
                ToolTip = T("Merkez dosyayla senkronize olur (Revit'in Synchronize Now varsayılanları). " +
                    "Merkez kilitliyse beklemez, söyler.",
                    "Synchronizes with central (Revit's Synchronize Now defaults). " +
                    "If the central is locked it does not wait; it says so."),
                LargeImage = RibbonIcons.Glyph("M2.5 6 H12.5 M10 3.5 L12.5 6 L10 8.5 " +
                    "M13.5 10 H3.5 M6 7.5 L3.5 10 L6 12.5", 32),
                Image = RibbonIcons.Glyph("M2.5 6 H12.5 M10 3.5 L12.5 6 L10 8.5 " +
                    "M13.5 10 H3.5 M6 7.5 L3.5 10 L6 12.5", 16)
            });
            // The Check button uses the same large and small glyph pair as the action buttons
            // above.
            panel.AddItem(new PushButtonData("LanmeToCheck", T("Denetle", "Check"), asm, typeof(CheckRibbonCommand).FullName)
            {
                ToolTip = T("Paneli açar ve modeli BEP'e göre baştan denetler.",
                    "Opens the panel and checks the model against the BEP from the start."),
                // A box with a tick: this checks the model against the BEP.
                LargeImage = RibbonIcons.Glyph("M2.5 2.5 H13.5 V13.5 H2.5 Z M5 8 L7 10.5 L11 5.5", 32),
                Image = RibbonIcons.Glyph("M2.5 2.5 H13.5 V13.5 H2.5 Z M5 8 L7 10.5 L11 5.5", 16)
            });

            // Stacked items show only the 16-pixel Image, which is why these three set no
            // LargeImage.
            panel.AddSeparator();
            // Account, Settings and Help render smaller than the actions above.
            panel.AddStackedItems(
                new PushButtonData("LanmeToAccount", T("Hesabım", "Account"), asm, typeof(AccountCommand).FullName)
                {
                    ToolTip = T("Hesap ayarlarını tarayıcıda açar.", "Opens your account in the browser."),
                    Image = RibbonIcons.Glyph("M8 8 a2.6 2.6 0 1 0 0 -5.2 A2.6 2.6 0 0 0 8 8 Z " +
                        "M3 13.5 c0 -2.4 2.2 -4 5 -4 s5 1.6 5 4", 16)
                },
                new PushButtonData("LanmeToSettings", T("Ayarlar", "Settings"), asm, typeof(SettingsCommand).FullName)
                {
                    ToolTip = T("Firma ve ekip ayarlarını tarayıcıda açar.", "Opens firm and team settings in the browser."),
                    Image = RibbonIcons.Glyph("M8 6 a2 2 0 1 0 0 4 a2 2 0 0 0 0 -4 Z M8 2 v1.5 M8 12.5 V14 " +
                        "M2 8 h1.5 M12.5 8 H14 M3.8 3.8 l1 1 M11.2 11.2 l1 1 M12.2 3.8 l-1 1 M4.8 11.2 l-1 1", 16)
                },
                new PushButtonData("LanmeToHelp", T("Yardım", "Help"), asm, typeof(HelpCommand).FullName)
                {
                    ToolTip = T("Yardım ve sözlüğü tarayıcıda açar.", "Opens help and the glossary in the browser."),
                    Image = RibbonIcons.Glyph("M2.5 3 h11 v7.5 H8 L5 13 v-2.5 H2.5 Z", 16)
                });

            // This has its own try, so a failure building the extra tool ribbon is only logged,
            // and startup still succeeds with the buttons above.
            try { ToolRibbon.Build(app, "LanmeTo", asm, tr); }
            catch (Exception ex) { Log.Write("ToolRibbon", ex); }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Logs the full exception text, stack included.
            Log.Write("OnStartup", ex);
            // The dialog shows only ex.Message, with the heading in both languages because it does
            // not depend on the culture check.
            TaskDialog.Show("LanmeTo", "Eklenti başlatılamadı / The add-in could not start:\n" + ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Bridge?. covers a startup that threw before the Bridge was assigned.
    /// </summary>
    public Result OnShutdown(UIControlledApplication app)
    {
        // Tool windows are closed before the Bridge is disposed.
        ToolWindow.CloseAll();
        Bridge?.Dispose();
        return Result.Succeeded;
    }
}
