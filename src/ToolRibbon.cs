/*
 * Builds a Revit ribbon from a fixed table of chapters and tools, then shows or hides its buttons
 * according to saved preferences. Build puts one pulldown per chapter, with one entry per tool, on
 * a "Tools" panel, and a second button for every tool on a favourites panel. Load reads favourites
 * and hidden tools from the user's file, or from the firm's file if the user has none. Apply then
 * sets what is visible. Set, SetFirm and Reset rewrite or remove those files, reapply the result
 * and return a JSON report. Each button names an OpenToolCommand subclass, whose Execute opens the
 * tool's window for the tool id that subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;

namespace LanmeTo.Revit;

/// <summary>
///     The LanmeTo ribbon tab: one pulldown per chapter, a button per tool, and a
///     panel of favourites. A button opens its tool's own window.
/// </summary>
internal static class ToolRibbon
{
    /// <summary>
    /// One tool row. Tr and En are the ribbon labels, and TipTr and TipEn are the tooltips. Icon is
    /// a path string handed to RibbonIcons.Tinted. The FullName of Command is the class Revit runs
    /// when either of the tool's buttons is pressed.
    /// </summary>
    private sealed class Tool
    {
        public string En = "";
        public string Icon = "";
        public string Id = "";
        public string Tr = "";
        public string TipTr = "";
        public string TipEn = "";
        public Type Command = typeof(object);
    }

    /// <summary>
    /// One chapter. Id names its pulldown and keys GroupButtons, Color tints the pulldown and every
    /// tool icon inside it, and Tools gives both the entry order in the pulldown and the button
    /// order in the favourites panel.
    /// </summary>
    private sealed class Group
    {
        public Color Color;
        public string En = "";
        public string Icon = "";
        public string Id = "";
        public string Tr = "";
        public Tool[] Tools = Array.Empty<Tool>();
    }

    // Every button in a group shares the group's colour.
    private static Tool T(string id, string tr, string en, string tipTr, string tipEn, string icon, Type cmd)
    {
        // The arguments follow the order written in Groups: id, Turkish label, English label,
        // Turkish tip, English tip, icon path, command type.
        return new Tool { Id = id, Tr = tr, En = en, TipTr = tipTr, TipEn = tipEn, Icon = icon, Command = cmd };
    }

    // Icons, names and tooltips are fixed at build time. What is favourite and what
    // is hidden is plain data, read from a file and changed by the user or by
    // whoever administers the installation.
    private const string Rename = "M2.5 12.5L5 4.5L7.5 12.5M3.4 9.8H6.6M9 13.5L13 9.5L14 10.5L10 14.5H9Z";
    private const string Number = "M6 2.5L4.5 13.5M11 2.5L9.5 13.5M2.5 6H13.5M2 10H13";
    private const string Fill = "M2.5 3H13.5V8M2.5 3V13H8M2.5 6.5H13.5M6.5 3V13M10 13.5L13.5 10L14.5 11L11 14.5H10Z";
    private const string Clean = "M13 2.5L8.5 7M6 7.5L9 10.5M6 7.5L3.5 10L3 13.5L6.5 13L9 10.5M4.5 12L6 10.5";
    private const string Sheet = "M2.5 3H13.5V13H2.5ZM2.5 10.5H13.5M9.5 10.5V13M4.5 5H8.5V8.5H4.5Z";
    private const string SheetOut = "M3 2.5H9L12 5.5V8.5M3 2.5V13.5H8M9 2.5V5.5H12M10 11.5H14.5M12.5 9.5L14.5 11.5L12.5 13.5";
    private const string Table = "M2.5 3H13.5V13H2.5ZM2.5 6.5H13.5M2.5 10H13.5M6.5 3V13M10 3V13";
    private const string Ceiling = "M2.5 3.5H13.5V12.5H2.5ZM2.5 6H13.5M4.5 3.5L3 5M7.5 3.5L6 5M10.5 3.5L9 5M13.5 3.5L12 5";
    private const string Elevations = "M5.5 5.5H10.5V10.5H5.5ZM8 5.5V2M8 10.5V14M5.5 8H2M10.5 8H14M6.8 3.2L8 2L9.2 3.2M6.8 12.8L8 14L9.2 12.8M3.2 6.8L2 8L3.2 9.2M12.8 6.8L14 8L12.8 9.2";
    private const string Cube = "M8 2.5L13.5 5.5V10.5L8 13.5L2.5 10.5V5.5ZM8 8.5L13.5 5.5M8 8.5L2.5 5.5M8 8.5V13.5";
    private const string Layers = "M8 2.5L13.5 5.5L8 8.5L2.5 5.5ZM2.5 8.5L8 11.5L13.5 8.5M2.5 11L8 14L13.5 11";
    private const string Shield = "M8 2L13 4V8.5C13 11.5 10.8 13.5 8 14C5.2 13.5 3 11.5 3 8.5V4Z";
    private const string Alert = "M8 3L13.5 13H2.5ZM8 7V10M8 11.5V12";
    private const string Eye = "M1.5 8C1.5 8 4 4 8 4C12 4 14.5 8 14.5 8C14.5 8 12 12 8 12C4 12 1.5 8 1.5 8ZM8 6.5C7.2 6.5 6.5 7.2 6.5 8C6.5 8.8 7.2 9.5 8 9.5C8.8 9.5 9.5 8.8 9.5 8C9.5 7.2 8.8 6.5 8 6.5Z";
    private const string Copy = "M5.5 5.5H13.5V13.5H5.5ZM5.5 10.5H2.5V2.5H10.5V5.5";
    private const string Filter = "M2.5 4H13.5M4.5 8H11.5M6.5 12H9.5";
    private const string Search = "M5 2.5H9L11.5 5V9L9 11.5H5L2.5 9V5Z M10.5 10.5L14 14";
    private const string Palette = "M8 2 A6 6 0 1 0 8 14 C9 14 9.5 13.4 9.5 12.7 C9.5 11.7 8.6 11.5 8.6 10.7 C8.6 10 9.3 9.5 10.2 9.5 H11.5 C12.9 9.5 14 8.5 14 7.1 A6 6 0 0 0 8 2 Z M5 6 H5.01 M8 4.5 H8.01 M11 6 H11.01 M4.5 9 H4.51";

    // One colour per chapter.
    private static readonly Group[] Groups =
    [
        new()
        {
            // The same path constant can serve several tools, as Fill does for three Data tools.
            // Only the group's Color tells their buttons apart from other chapters.
            Id = "model", Tr = "Model", En = "Model", Icon = Cube, Color = Color.FromRgb(10, 120, 173),
            Tools =
            [
                T("aile", "Family sağlık özeti", "Family health",
                    "Modeldeki family'lerin örnek, tip, ad kuralı ve kütüphane özeti.",
                    "A summary of the model's families: instances, types, naming rule and library.",
                    Cube, typeof(ToolAileCommand)),
                T("temizlik", "Model temizliği", "Model clean-up",
                    "Kullanılmayan öğe, şablon, filtre, oda, CAD ve görünüşleri önizleyip siler.",
                    "Previews and deletes unused items, templates, filters, rooms, CAD and views.",
                    Clean, typeof(ToolTemizlikCommand)),
                T("koruma", "Koruyucu kurallar", "Guard rules",
                    "Onaysız family uyarısı; kot, aks ve linkleri sabitler.",
                    "Warns about unapproved families; pins levels, grids and links.",
                    Shield, typeof(ToolKorumaCommand)),
                T("workset", "Doğru worksete taşı", "Move to the right workset",
                    "Kural dışı worksetteki elemanları taşır.",
                    "Moves elements out of the wrong workset.",
                    Layers, typeof(ToolWorksetCommand)),
                T("renk", "BEP'e göre renklendir", "Colour by the BEP",
                    "Açık görünüşü bir parametreye göre boyar.",
                    "Paints the open view by a parameter.",
                    Palette, typeof(ToolRenkCommand)),
                T("sorgu", "Sorgu ve seçim", "Query and select",
                    "Kategori ve parametre koşuluna uyan elemanları bulur ve seçer.",
                    "Finds and selects elements that match category and parameter conditions.",
                    Filter, typeof(ToolSorguCommand)),
                T("ara", "Hızlı arama", "Quick search",
                    "Görünüş, pafta, çizelge, oda, kot, aks ve link adlarında arar; açar ya da seçer.",
                    "Searches view, sheet, schedule, room, level, grid and link names; opens or selects.",
                    Search, typeof(ToolAraCommand)),
                T("uyari", "Uyarılar nedenine göre", "Warnings by cause",
                    "Uyarıları nedenine ve katına göre gruplar; çift duvarları temizler.",
                    "Groups warnings by cause and level; cleans duplicate walls.",
                    Alert, typeof(ToolUyariCommand)),
            ]
        },
        new()
        {
            Id = "naming", Tr = "Adlandırma", En = "Naming", Icon = Rename, Color = Color.FromRgb(107, 75, 214),
            Tools =
            [
                T("ad", "Kurala göre yeniden adlandır", "Rename to the rule",
                    "BEP kuralına uymayan adları düzeltir.",
                    "Fixes names that break the BEP rule.",
                    Rename, typeof(ToolAdCommand)),
                T("numara", "Kurala göre numaralama", "Number to the rule",
                    "Oda ve kapı numaralarını BEP kuralıyla verir.",
                    "Numbers rooms and doors by the BEP rule.",
                    Number, typeof(ToolNumaraCommand))
            ]
        },
        new()
        {
            Id = "data", Tr = "Veri", En = "Data", Icon = Table, Color = Color.FromRgb(94, 138, 18),
            Tools =
            [
                T("tablo", "Excel köprüsü", "Excel bridge",
                    "Seçilen parametreler Excel'e, düzenlenen dosya geri.",
                    "Chosen parameters to Excel, the edited file back.",
                    Table, typeof(ToolTabloCommand)),
                T("fparam", "Family parametreleri", "Family parameters",
                    "BEP'in paylaşılan parametresini family'lere ekler ya da siler.",
                    "Adds or deletes the BEP's shared parameter in families.",
                    Fill, typeof(ToolFparamCommand)),
                T("toplu", "Toplu parametre", "Bulk parameter",
                    "Seçimin bir parametresine değer yazar, bul-değiştir yapar.",
                    "Writes a value to, or finds and replaces in, a parameter of the selection.",
                    Fill, typeof(ToolTopluCommand)),
                T("excel", "Excel ile doldur", "Fill with Excel",
                    "BEP'in eksik parametrelerini Excel ile doldurur.",
                    "Fills the BEP's missing parameters with Excel.",
                    Fill, typeof(ToolExcelCommand))
            ]
        },
        new()
        {
            Id = "sheets", Tr = "Pafta", En = "Sheets", Icon = Sheet, Color = Color.FromRgb(198, 90, 23),
            Tools =
            [
                T("pafta", "Pafta üretimi", "Sheet production",
                    "Paftalara görünüm ve revizyon yerleştirir.",
                    "Places views and revisions on sheets.",
                    Sheet, typeof(ToolPaftaCommand)),
                T("cogalt", "Pafta çoğaltma", "Duplicate sheets",
                    "Bir paftayı yeni numara ve adlarla çoğaltır.",
                    "Duplicates a sheet with new numbers and names.",
                    Sheet, typeof(ToolCogaltCommand)),
                T("hiza", "Görünüm hizalama", "Align views",
                    "Paftalardaki görünümleri bir referansa göre aynı yere koyar.",
                    "Puts the views on sheets in the same place as a reference.",
                    Sheet, typeof(ToolHizaCommand)),
                T("tablogor", "Tabloyu görünüşe bas", "Table to drafting view",
                    "BEP'in ya da Excel'in bir tablosunu çizim görünüşüne çizer.",
                    "Draws a BEP or Excel table in a drafting view.",
                    Table, typeof(ToolTabloGorCommand)),
                T("revrapor", "Revizyon raporu", "Revision report",
                    "Hangi paftada hangi revizyon; Excel'e indirir.",
                    "Which revision is on which sheet; downloads to Excel.",
                    Table, typeof(ToolRevRaporCommand)),
                T("cikti", "Pafta çıktısı", "Sheet output",
                    "Paftaları BEP adıyla PDF ve DWG verir.",
                    "Exports sheets as PDF and DWG named by the BEP.",
                    SheetOut, typeof(ToolCiktiCommand)),
                T("sablon", "Şablon aktarma", "Template transfer",
                    "Açık başka bir belgeden görünüm şablonlarını kopyalar.",
                    "Copies view templates from another open document.",
                    Copy, typeof(ToolSablonCommand)),
                T("aralik", "Görünüm aralığı", "View range",
                    "Kat planlarının görünüm aralığını toplu ayarlar.",
                    "Sets the view range of many floor plans.",
                    Eye, typeof(ToolAralikCommand)),
                T("atama", "Şablon atama", "Assign templates",
                    "Seçilen görünümlere görünüm şablonu atar ya da kaldırır.",
                    "Assigns or removes a view template on the chosen views.",
                    Copy, typeof(ToolAtamaCommand)),
                T("gizle", "Görünümlerde gizle", "Hide in views",
                    "Seçimi ya da kategorisini birçok görünümde gizler veya gösterir.",
                    "Hides or shows the selection or its categories in many views.",
                    Eye, typeof(ToolGizleCommand)),
                T("koord", "Koordinasyon görünümleri", "Coordination views",
                    "Workset ve link başına 3B görünüm, Navisworks görünümü.",
                    "A 3D view per workset and link, and a Navisworks view.",
                    Eye, typeof(ToolKoordCommand)),
                T("nwc", "Navisworks çıktısı", "Navisworks output",
                    "Modeli BEP adıyla NWC verir.",
                    "Exports the model as NWC named by the BEP.",
                    Cube, typeof(ToolNwcCommand)),
                T("antet", "Antet standardı", "Title block standard",
                    "Pafta boyutuna göre firmanın antetini denetler.",
                    "Checks the firm title block for each sheet size.",
                    Sheet, typeof(ToolAntetCommand)),
                T("sablonstd", "Şablon standardı", "View template standard",
                    "Görünüm şablonlarını ayarlarıyla standarttan kurar.",
                    "Sets up view templates with their settings from the standard.",
                    Copy, typeof(ToolSablonStdCommand)),
                T("filtre", "Filtre standardı", "View filter standard",
                    "Görünüm filtrelerini standarttan kurar.",
                    "Sets up view filters from the standard.",
                    Filter, typeof(ToolFiltreCommand)),
                T("stil", "Stil standardı", "Style standard",
                    "Yazı tipleri ve çizgi stillerini standarttan kurar.",
                    "Sets up text types and line styles from the standard.",
                    Copy, typeof(ToolStilCommand)),
                T("dwg", "DWG çıktı standardı", "DWG export standard",
                    "DWG katman ve renk ayarını standarttan kurar.",
                    "Sets up the DWG layers and colours from the standard.",
                    SheetOut, typeof(ToolDwgCommand))
            ]
        },
        new()
        {
            Id = "rooms", Tr = "Mahal", En = "Rooms", Icon = Ceiling, Color = Color.FromRgb(0, 138, 122),
            Tools =
            [
                T("tavan", "Mahal kaplamaları", "Room finishes",
                    "Mahal tablosu ve kurallarla tavan, döşeme ve duvar kaplaması yapar.",
                    "Makes ceilings, floors and wall finishes from a room table and rules.",
                    Ceiling, typeof(ToolTavanCommand)),
                T("foy", "Oda föyü", "Room data sheets",
                    "Oda başına pafta: plan büyütmesi ve iç görünüşler.",
                    "A sheet per room: an enlarged plan and the interior elevations.",
                    Sheet, typeof(ToolFoyCommand)),
                T("gorunus", "Oda iç görünüşleri", "Room elevations",
                    "Oda başına dört iç görünüş açar.",
                    "Makes four elevations per room.",
                    Elevations, typeof(ToolGorunusCommand))
            ]
        }
    ];

    /// <summary>
    /// Maps a tool id to its entry inside a chapter pulldown. Only these entries, and the pulldowns
    /// through GroupButtons, respond to Hidden.
    /// </summary>
    private static readonly Dictionary<string, PushButton> MenuItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a tool id to its button on the favourites panel. A button exists for every tool and is
    /// only made visible when its id is in Fav.
    /// </summary>
    private static readonly Dictionary<string, PushButton> Favorites = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a group id to its pulldown, so that Apply can hide a whole chapter once all of its
    /// tools are hidden.
    /// </summary>
    private static readonly Dictionary<string, PulldownButton> GroupButtons = new(StringComparer.Ordinal);
    private static RibbonPanel? _favoritePanel;
    /// <summary>
    /// Favourites in the order they were read or set. That order shows up in Report, but the panel
    /// keeps the Groups order because its buttons were added in that order.
    /// </summary>
    private static readonly List<string> Fav = [];
    /// <summary>
    /// Ids of hidden tools. The set uses the same ordinal comparison as Known's ==, so matching is
    /// case-sensitive: "Aile" does not hide "aile".
    /// </summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal);
    /// <summary>
    /// True when the per-user file existed at the last Load or was written by Set. While it is
    /// true, the firm file is not read.
    /// </summary>
    private static bool _custom;

    /// <summary>
    /// Both paths are recomputed from Settings.DataFolder on every access, so a change to that
    /// folder is picked up without rebuilding.
    /// </summary>
    private static string PrefsFile => Path.Combine(Settings.DataFolder, "ribbon.txt");
    private static string FirmFile => Path.Combine(Settings.DataFolder, "ribbon-firm.txt");

    /// <summary>
    /// A linear scan over every group. Load and Set use it to drop lines whose id is not in the
    /// table, including blank or mistyped ids.
    /// </summary>
    private static bool Known(string id)
    {
        return Groups.Any(g => g.Tools.Any(t => t.Id == id));
    }

    /// <summary>
    /// Creates every ribbon control once, then loads the preferences and applies them. The tr flag
    /// chooses the Turkish or English text for every label and tooltip, and is not stored anywhere.
    /// </summary>
    public static void Build(UIControlledApplication app, string tab, string assembly, bool tr)
    {
        string L(string turkish, string english)
        {
            return tr ? turkish : english;
        }

        // Chapter pulldowns go on this panel first, in Groups order, so the favourites panel
        // created below sits after it on the tab.
        var panel = app.CreateRibbonPanel(tab, L("Araçlar", "Tools"));
        foreach (var group in Groups)
        {
            // The tooltip lists the chapter's tools. In English, the Naming group gives "LanmeTo
            // tools: Rename to the rule, Number to the rule".
            var button = new PulldownButtonData("LanmeToGroup_" + group.Id, L(group.Tr, group.En))
            {
                ToolTip = L("LanmeTo araçları: ", "LanmeTo tools: ")
                          + string.Join(", ", Array.ConvertAll(group.Tools, t => L(t.Tr, t.En))),
                LargeImage = RibbonIcons.Tinted(group.Icon, 32, group.Color),
                Image = RibbonIcons.Tinted(group.Icon, 16, group.Color)
            };
            // The cast holds because a PulldownButtonData passed to AddItem produces a
            // PulldownButton. Keeping the pulldown lets Apply hide the chapter later.
            var pulldown = (PulldownButton)panel.AddItem(button);
            GroupButtons[group.Id] = pulldown;
            foreach (var tool in group.Tools)
            {
                // Tool ids must be unique across all groups. A repeat would overwrite its
                // MenuItems entry and give two buttons the same "LanmeToTool_" name. The
                // "LanmeToTool_" and "LanmeToFav_" prefixes keep a tool's two buttons apart.
                MenuItems[tool.Id] = pulldown.AddPushButton(new PushButtonData(
                    "LanmeToTool_" + tool.Id, L(tool.Tr, tool.En), assembly, tool.Command.FullName)
                {
                    ToolTip = L(tool.TipTr, tool.TipEn) + L(" Geniş pencerede açılır.", " Opens in a wide window."),
                    LargeImage = RibbonIcons.Tinted(tool.Icon, 32, group.Color),
                    Image = RibbonIcons.Tinted(tool.Icon, 16, group.Color)
                });
            }
        }

        // Every tool gets a button here whether or not it is a favourite. Apply only toggles
        // visibility, so a later Set takes effect without any controls being added.
        _favoritePanel = app.CreateRibbonPanel(tab, L("Sık kullanılanlar", "Favourites"));
        foreach (var group in Groups)
        {
            foreach (var tool in group.Tools)
            {
                // Favourite labels are split over two lines by TwoLines, while the pulldown
                // entries keep one line and carry the extra "opens in a wide window" note in their
                // tooltip.
                Favorites[tool.Id] = (PushButton)_favoritePanel.AddItem(new PushButtonData(
                    "LanmeToFav_" + tool.Id, TwoLines(L(tool.Tr, tool.En)), assembly, tool.Command.FullName)
                {
                    ToolTip = L(tool.TipTr, tool.TipEn),
                    LargeImage = RibbonIcons.Tinted(tool.Icon, 32, group.Color),
                    Image = RibbonIcons.Tinted(tool.Icon, 16, group.Color)
                });
            }
        }

        // Load must come before Apply: Apply only reads Fav and Hidden, and both stay empty until
        // Load fills them.
        Load();
        Apply();
    }

    /// <summary>Breaks a name in two at the space nearest its middle.</summary>
    private static string TwoLines(string text)
    {
        // The tie rule is that the strict < below keeps the earlier space when two spaces are
        // equally close to mid.
        var mid = text.Length / 2;
        var best = -1;
        for (var i = 0; i < text.Length; i++)
        {
            // Only a space qualifies: a word is never split.
            if (text[i] != ' ') continue;
            // Worked example: "Move to the right workset" has length 25, so mid is 12. Its spaces
            // are at 4, 7, 11 and 17, and 11 is nearest, giving "Move to the" above "right
            // workset".
            if (best < 0 || Math.Abs(i - mid) < Math.Abs(best - mid)) best = i;
        }

        // With no space, the name comes back unchanged on one line. Otherwise the chosen space is
        // dropped and replaced by the line break.
        return best < 0 ? text : text[..best] + "\n" + text[(best + 1)..];
    }

    /// <summary>The user's own preferences if there are any, otherwise the firm's.</summary>
    private static void Load()
    {
        Fav.Clear();
        Hidden.Clear();
        try
        {
            // An existing user file wins even when it is empty or all its ids are unknown. In that
            // case the firm defaults are not used until Reset deletes the file.
            _custom = File.Exists(PrefsFile);
            var path = _custom ? PrefsFile : FirmFile;
            // With neither file present, Fav and Hidden stay empty after the Clear calls above:
            // every pulldown entry shows and the favourites panel is hidden.
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var p = line.Split('\t');
                // The tag in p[0] is not trimmed, so only an exact "F" or "H" before the tab
                // counts. Any columns after the id are ignored.
                if (p.Length < 2 || !Known(p[1].Trim())) continue;
                // A repeated F line adds the id once. An id may appear on both an F line and an H
                // line, and it then counts as a favourite and as hidden.
                if (p[0] == "F" && !Fav.Contains(p[1].Trim())) Fav.Add(p[1].Trim());
                else if (p[0] == "H") Hidden.Add(p[1].Trim());
            }
        }
        catch (Exception ex)
        {
            // If reading fails, the lines read so far stay in Fav and Hidden, and Apply still runs
            // on that partial state.
            Log.Write("ToolRibbon load", ex);
        }
    }

    private static void Apply()
    {
        try
        {
            // Hiding a tool removes its pulldown entry only. If the same id is a favourite, its
            // favourites button stays visible.
            foreach (var (id, item) in MenuItems) item.Visible = !Hidden.Contains(id);
            foreach (var (id, pulldown) in GroupButtons)
            {
                // A chapter pulldown stays visible while at least one of its tools is not hidden.
                // Hiding both Naming tools hides the Naming pulldown.
                if (Groups.FirstOrDefault(g => g.Id == id) is { } group)
                    pulldown.Visible = group.Tools.Any(t => !Hidden.Contains(t.Id));
            }

            // Visibility follows membership in Fav only, so an unknown id in Fav would show
            // nothing. Load and Set filter those out beforehand.
            foreach (var (id, item) in Favorites) item.Visible = Fav.Contains(id);
            // The whole favourites panel disappears when Fav is empty, rather than showing an
            // empty panel.
            if (_favoritePanel != null) _favoritePanel.Visible = Fav.Count > 0;
        }
        catch (Exception ex)
        {
            Log.Write("ToolRibbon apply", ex);
        }
    }

    public static string Report()
    {
        // The JSON is built by hand with each id passed through Json.Str. Hidden ids are sorted
        // ordinally so the output does not depend on set order. "firm" reports whether the firm
        // file exists at the moment of the call.
        return "{\"type\":\"ribbon\",\"ok\":true,\"favorites\":["
               + string.Join(",", Fav.Select(Json.Str)) + "],\"hidden\":["
               + string.Join(",", Hidden.OrderBy(x => x, StringComparer.Ordinal).Select(Json.Str))
               + "],\"custom\":" + (_custom ? "true" : "false")
               + ",\"firm\":" + (File.Exists(FirmFile) ? "true" : "false") + "}";
    }

    /// <summary>The firm's default; takes effect while nobody has customised their own.</summary>
    public static string SetFirm(string payload)
    {
        try
        {
            Directory.CreateDirectory(Settings.DataFolder);
            // Only lines starting with "F" or "H" followed by a tab are kept, after stripping a
            // trailing carriage return. A null payload writes an empty firm file. Ids are not
            // checked here, but Load drops unknown ones when it reads the file.
            var lines = (payload ?? "").Split('\n').Select(l => l.TrimEnd('\r'))
                .Where(l => l.StartsWith("F\t", StringComparison.Ordinal)
                            || l.StartsWith("H\t", StringComparison.Ordinal));
            // The file is fully replaced, not merged with what was there before.
            File.WriteAllLines(FirmFile, lines);
        }
        catch (Exception ex)
        {
            Log.Write("ToolRibbon firm", ex);
            return "{\"type\":\"ribbon\",\"ok\":false,\"message\":" + Json.Str(ex.Message) + "}";
        }

        // After the reload, a user with a file of their own still sees their own preferences,
        // because _custom sends Load to that file. The report's "firm" flag is the only visible
        // change for them.
        Load();
        Apply();
        return Report();
    }

    public static string Reset()
    {
        try
        {
            // Deleting the user file makes the next Load fall back to the firm file, or to no
            // preferences at all if that is missing too.
            if (File.Exists(PrefsFile)) File.Delete(PrefsFile);
        }
        catch (Exception ex)
        {
            Log.Write("ToolRibbon reset", ex);
            return "{\"type\":\"ribbon\",\"ok\":false,\"message\":" + Json.Str(ex.Message) + "}";
        }

        // If the delete fails, the method has already returned an error above, and the ribbon
        // keeps its current state.
        Load();
        Apply();
        return Report();
    }

    public static string Set(string payload)
    {
        // Lines of "F<TAB>id" — favourite — and "H<TAB>id" — hidden. Unknown ids
        // are ignored: a preference saved by an older version names tools that
        // may since have gone, and one of them must not stop the rest loading.
        var fav = new List<string>();
        // The payload is parsed into locals first, so that a failed write below leaves Fav, Hidden
        // and _custom as they were.
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var parts = line.TrimEnd('\r').Split('\t');
            if (parts.Length < 2) continue;
            var id = parts[1].Trim();
            if (!Known(id)) continue;
            if (parts[0] == "F" && !fav.Contains(id)) fav.Add(id);
            else if (parts[0] == "H") hidden.Add(id);
        }

        try
        {
            Directory.CreateDirectory(Settings.DataFolder);
            // The file is rewritten in the format Load reads: favourites first in payload order,
            // then hidden ids in whatever order the set enumerates them. An empty payload still
            // writes an empty file, which from then on overrides the firm defaults.
            File.WriteAllLines(PrefsFile, fav.Select(x => "F\t" + x).Concat(hidden.Select(x => "H\t" + x)));
        }
        catch (Exception ex)
        {
            Log.Write("ToolRibbon save", ex);
            return "{\"type\":\"ribbon\",\"ok\":false,\"message\":" + Json.Str(ex.Message) + "}";
        }

        // The in-memory state is copied from the parsed lists instead of being re-read through
        // Load, because the file just written holds the same content.
        Fav.Clear();
        Fav.AddRange(fav);
        Hidden.Clear();
        Hidden.UnionWith(hidden);
        // This is set even when nothing was written but an empty file, matching what Load would
        // conclude from File.Exists.
        _custom = true;
        Apply();
        return Report();
    }
}

[Transaction(TransactionMode.ReadOnly)]
public abstract class OpenToolCommand : IExternalCommand
{
    /// <summary>
    /// The id passed to ToolWindow.Show. It has to equal the Id of the matching tool in Groups for
    /// the window to open the tool the button names.
    /// </summary>
    protected abstract string Tool { get; }

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            // Without App.Bridge there is no window to open. The command fails without setting
            // message.
            if (App.Bridge == null) return Result.Failed;
            // The window is opened with the UIApplication from the command data. The ReadOnly
            // transaction mode means Revit opens no transaction for this command itself.
            ToolWindow.Show(data.Application, App.Bridge, Tool);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Write("OpenToolCommand " + Tool, ex);
            // On failure, the exception is logged under the tool id and its text is handed back to
            // Revit through message, together with Result.Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// Each subclass only supplies a tool id. Its full class name is what the ribbon buttons register,
/// so renaming a class or moving it to another namespace disconnects its buttons.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ToolAileCommand : OpenToolCommand
{
    protected override string Tool => "aile";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolTemizlikCommand : OpenToolCommand
{
    protected override string Tool => "temizlik";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolKorumaCommand : OpenToolCommand
{
    protected override string Tool => "koruma";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolWorksetCommand : OpenToolCommand
{
    protected override string Tool => "workset";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolRenkCommand : OpenToolCommand
{
    protected override string Tool => "renk";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolUyariCommand : OpenToolCommand
{
    protected override string Tool => "uyari";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolSorguCommand : OpenToolCommand
{
    protected override string Tool => "sorgu";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolAraCommand : OpenToolCommand
{
    protected override string Tool => "ara";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolKoordCommand : OpenToolCommand
{
    protected override string Tool => "koord";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolSablonCommand : OpenToolCommand
{
    protected override string Tool => "sablon";
}

[Transaction(TransactionMode.ReadOnly)]
public class ToolAralikCommand : OpenToolCommand
{
    protected override string Tool => "aralik";
}
