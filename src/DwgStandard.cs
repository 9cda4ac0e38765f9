/*
 * Reads and writes Revit DWG export setups for a web page, answering every call with a JSON
 * string. Read lists the setups sorted by name, marks the active one, and for a named setup adds
 * its colour and property-override modes and every row of its export-layer table. Apply parses a
 * tab-separated payload, finds or creates the named setup inside one transaction, and copies layer
 * names and colours only onto table keys that already exist, counting updated, unchanged and
 * missing rows. Both use Settings for the case-insensitive name match, and any exception inside
 * their try blocks comes back as a Fail reply.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// The host side of "DWG standard". The muhendis edits the list in the page; Revit keeps the only authoritative
/// export-layer table, so this class reads that table and writes a list back. A missing standard layer is never
/// created: renaming a layer would write the wrong geometry onto a layer that existed for something else.
/// </summary>
internal static class DwgStandard
{
    public static string Read(UIApplication ui, string name)
    {
        var doc = ui.ActiveUIDocument?.Document;
        // Family documents are refused as well, since the caller expects a project.
        if(doc is null || doc.IsFamilyDocument) return Fail("dwgRead", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        try
        {
            name = (name ?? "").Trim();
            var setups = Settings(doc);
            var active = ElementId.InvalidElementId;
            // If the lookup throws or returns null, active stays invalid and no setup is reported
            // as active.
            try { active = ExportDWGSettings.GetActivePredefinedSettings(doc)?.Id ?? ElementId.InvalidElementId; } catch { active = ElementId.InvalidElementId; }

            var sb = new StringBuilder("{\"type\":\"dwgRead\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"language\":").Append(Json.Str(ui.Application.Language.ToString()))
                .Append(",\"setups\":[").Append(string.Join(",", setups.Select(s => "{\"name\":" + Json.Str(s.Name) + ",\"active\":" + (s.Id == active ? "true" : "false") + "}")))
                .Append("],\"name\":").Append(Json.Str(name));

            // A name with no setting yet is the common case for a new customer: report the fact rather than a
            // layer list, so the page can ask for a name instead of showing an empty table.
            var current = name.Length == 0 ? null : setups.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
            // An empty name always gives exists false without searching.
            sb.Append(",\"exists\":").Append(current is not null ? "true" : "false");

            if(current is not null)
            {
                var options = current.GetDWGExportOptions();
                sb.Append(",\"colors\":").Append(Json.Str(options.Colors.ToString()))
                  .Append(",\"propOverrides\":").Append(Json.Str(options.PropOverrides.ToString()))
                  .Append(",\"layers\":[");
                var first = true;
                // Rows keep the table's enumeration order; the first flag puts a comma before
                // every row except the first.
                foreach(var pair in options.GetExportLayerTable())
                {
                    if(!first) sb.Append(',');
                    first = false;
                    AppendRow(sb, pair.Key, pair.Value);
                }
                sb.Append(']');
            }
            return sb.Append('}').ToString();
        }
        catch(System.Exception e) { return Fail("dwgRead", "failed", e.Message); }
    }

    public static string Apply(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if(doc is null || doc.IsFamilyDocument) return Fail("dwgApply", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var name = "";
        var colors = "";
        var props = "";
        var table = new List<string[]>();
        // Each line splits on tabs: N gives the name, C the colour mode, P the override mode, and
        // L rows need 8 fields: category, subcategory, special type, layer, colour, cut layer, cut
        // colour. For example "L\tWalls\t\tNone\tA-WALL\t7\tA-WALL-CUT\t1". A later N, C or P line
        // overwrites an earlier one; shorter or unknown lines are skipped.
        foreach(var line in (payload ?? "").Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if(f.Length >= 2 && f[0] == "N") name = f[1].Trim();
            else if(f.Length >= 2 && f[0] == "C") colors = f[1].Trim();
            else if(f.Length >= 2 && f[0] == "P") props = f[1].Trim();
            else if(f.Length >= 8 && f[0] == "L") table.Add(f);
        }
        // This check comes before the transaction, so an unnamed payload changes nothing.
        if(name.Length == 0) return Fail("dwgApply", "failed", "Ayar adı yok. / No setup name.");

        try
        {
            var created = false;
            var updated = 0;
            var same = 0;
            var missing = new List<string>();

            using(var tx = new Transaction(doc, "LanmeTo: DWG çıktı ayarı"))
            {
                tx.Start();
                // The name is matched ignoring case, so "std" updates an existing "STD" instead of
                // creating a second setup.
                var setup = Settings(doc).FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if(setup is null)
                {
                    setup = ExportDWGSettings.Create(doc, name);
                    created = true;
                }

                var options = setup.GetDWGExportOptions();
                // Empty or unparseable mode text leaves the setup's current mode in place.
                if(colors.Length > 0 && System.Enum.TryParse<ExportColorMode>(colors, out var cm)) options.Colors = cm;
                if(props.Length > 0 && System.Enum.TryParse<PropOverrideMode>(props, out var pm)) options.PropOverrides = pm;

                var exportTable = options.GetExportLayerTable();
                // Each row from the page is matched against the setup's existing keys through the
                // same joined text, never by position.
                var byKey = new Dictionary<string, ExportLayerKey>(System.StringComparer.Ordinal);
                foreach(var key in exportTable.GetKeys())
                    byKey[Key(key.CategoryName, key.SubCategoryName, key.SpecialType.ToString())] = key;

                foreach(var row in table)
                {
                    if(!byKey.TryGetValue(Key(row[1], row[2], row[3]), out var key))
                    {
                        // A missing row is labelled "category › subcategory", or just the category
                        // when the subcategory is empty.
                        missing.Add(row[1] + (row[2].Length > 0 ? " › " + row[2] : ""));
                        continue;
                    }

                    var info = exportTable[key];
                    // A colour cell that is not an integer keeps the current colour, e.g. "abc"
                    // with a current 7 stays 7.
                    var color = Num(row[5], info.ColorNumber);
                    var cutColor = Num(row[7], info.CutColorNumber);
                    // Rows whose four values already match are counted as same and not written.
                    if(info.LayerName == row[4] && info.ColorNumber == color && info.CutLayerName == row[6] && info.CutColorNumber == cutColor)
                    {
                        same++;
                        continue;
                    }
                    info.LayerName = row[4];
                    info.ColorNumber = color;
                    info.CutLayerName = row[6];
                    info.CutColorNumber = cutColor;
                    exportTable[key] = info;
                    updated++;
                }

                // The edits reach the setup only through these two setters, and both must run
                // before Commit for the change to be kept.
                options.SetExportLayerTable(exportTable);
                setup.SetDWGExportOptions(options);
                tx.Commit();
            }

            return new StringBuilder("{\"type\":\"dwgApply\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
                .Append(",\"name\":").Append(Json.Str(name))
                .Append(",\"created\":").Append(created ? "true" : "false")
                .Append(",\"updated\":").Append(updated.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"same\":").Append(same.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"missing\":[").Append(string.Join(",", missing.Take(200).Select(Json.Str))).Append("]")
                .Append(",\"missingCount\":").Append(missing.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append('}').ToString();
        }
        catch(System.Exception e) { return Fail("dwgApply", "failed", e.Message); }
    }

    /// <summary>
    /// Sorted by current-culture name ignoring case, so Read lists setups in the order a user reads
    /// them.
    /// </summary>
    private static List<ExportDWGSettings> Settings(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(ExportDWGSettings)).Cast<ExportDWGSettings>()
            .OrderBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// The \x01 separator keeps fields apart, so "A"+"BC" and "AB"+"C" give different keys.
    /// </summary>
    private static string Key(string category, string sub, string special) => category + "\x01" + sub + "\x01" + special;

    /// <summary>
    /// Null, blank or non-integer text returns fallback; parsing is culture-invariant.
    /// </summary>
    private static int Num(string s, int fallback)
        => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    private static void AppendRow(StringBuilder sb, ExportLayerKey k, ExportLayerInfo v)
    {
        sb.Append("{\"category\":").Append(Json.Str(k.CategoryName ?? ""))
          .Append(",\"subcategory\":").Append(Json.Str(k.SubCategoryName ?? ""))
          .Append(",\"special\":").Append(Json.Str(k.SpecialType.ToString()))
          .Append(",\"layer\":").Append(Json.Str(v.LayerName ?? ""))
          .Append(",\"color\":").Append(v.ColorNumber.ToString(CultureInfo.InvariantCulture))
          .Append(",\"cutLayer\":").Append(Json.Str(v.CutLayerName ?? ""))
          .Append(",\"cutColor\":").Append(v.CutColorNumber.ToString(CultureInfo.InvariantCulture))
          .Append('}');
    }

    /// <summary>
    /// Every error reply carries ok false, a short reason code for the page and a readable message.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
}
