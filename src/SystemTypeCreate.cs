using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Adds a catalog layer structure to the open project as a real system type.
///
/// Revit's structure comes out of a type's compound structure and nowhere else: thickness,
/// order, core boundaries, and the material on every layer. The names are only labels — a
/// type named "Duvar" with the wrong layers is a different building. So the panel sends the
/// layers and this fills them in.
///
/// The type is duplicated from the project's own wall/floor/roof/ceiling type of the same
/// kind rather than built from nothing. Revit rejects a compound structure that does not
/// suit its host — a duplicate is the type Revit itself created, so its host settings are
/// already legal.
///
/// Materials are matched by name first, then created with defaults — a color-coded layer is
/// only color-coded if its material exists in the project. Created materials are reported.
/// </summary>
internal static class SystemTypeCreate
{
    // Compound-structure thickness is a length; the panel works in millimetres.
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Payload lines:
    ///
    ///   K \t category \t name \t wallFunction \t update   (the type; update=1 rewrites an existing one)
    ///   L \t function \t material \t mm \t core           (one layer, exterior first)
    ///   P \t fireRating \t comments                      (type properties)
    /// </summary>
    public static string Run(UIApplication ui, string payload)
    {
        // An existing type with the same name is left untouched ("exists") unless the K line asks
        // for an update.
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return Fail("", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        string category = "", name = "", wallFunction = "", fireRating = "", comments = "";
        bool update = false;
        var layers = new List<Layer>();
        // A null payload counts as empty. The trailing \r is trimmed so CRLF payloads parse. Lines
        // with fewer than two fields or an unknown tag are skipped. A later K or P line overrides
        // an earlier one, while L lines accumulate in order.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "K":
                    category = f[1];
                    name = f.Length > 2 ? f[2].Trim() : "";
                    wallFunction = f.Length > 3 ? f[3] : "";
                    update = f.Length > 4 && f[4] == "1";
                    break;
                case "L":
                    layers.Add(new Layer {
                        Function = f[1], Material = f.Length > 2 ? f[2].Trim() : "",
                        Mm = f.Length > 3 && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) ? mm : 0,
                        Core = f.Length > 4 && f[4] == "1" });
                    break;
                case "P":
                    fireRating = f[1];
                    comments = f.Length > 2 ? f[2] : "";
                    break;
            }
        }

        // The category is not checked here. An unknown category finds no types and no template,
        // and ends as "noTemplate".
        if (name.Length == 0 || layers.Count == 0)
            return Fail(name, "failed", "Tip verisi eksik. / The type data is incomplete.");

        // Name match is case-insensitive, so "duvar" updates an existing "Duvar" rather than
        // adding a second type.
        var existing = Types(doc, category)
            .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null && !update)
            return Ok(name, "exists", new List<string>());

        // When updating, the existing type is its own host and nothing is duplicated.
        var host = existing ?? Template(doc, category);
        if (host == null)
            return Fail(name, "noTemplate", "Projede çoğaltılacak bu türden bir tip yok. / The project has no type of this kind to duplicate.");

        var materials = new List<string>();
        using (var t = new Transaction(doc, "LanmeTo: sistem tipi"))
        {
            t.Start();
            try
            {
                var type = existing ?? (HostObjAttributes)host.Duplicate(name);

                var rows = new List<CompoundStructureLayer>();
                foreach (var l in layers)
                {
                    // Enum.TryParse is case-sensitive here and also accepts numeric text. Anything
                    // it rejects becomes Structure.
                    if (!Enum.TryParse(l.Function, out MaterialFunctionAssignment function))
                        function = MaterialFunctionAssignment.Structure;
                    // A membrane layer has no thickness in Revit.
                    double width = function == MaterialFunctionAssignment.Membrane ? 0 : Math.Max(l.Mm, 0.1) / MmPerFoot;
                    rows.Add(new CompoundStructureLayer(width, function, MaterialId(doc, l.Material, materials)));
                }

                var cs = CompoundStructure.CreateSimpleCompoundStructure(rows);

                // Every layer from the first to the last core flag is core, including unflagged
                // ones between them. Example: 5 layers flagged at indices 1 and 2 give 1 exterior
                // and 2 interior shell layers. With no flags, the shell counts stay as created.
                int firstCore = layers.FindIndex(l => l.Core);
                int lastCore = layers.FindLastIndex(l => l.Core);
                if (firstCore >= 0)
                {
                    cs.SetNumberOfShellLayers(ShellLayerType.Exterior, firstCore);
                    cs.SetNumberOfShellLayers(ShellLayerType.Interior, layers.Count - 1 - lastCore);
                }

                // Picks the first layer whose sent text is exactly "Structure". A layer that only
                // fell back to Structure is not chosen.
                int csi = layers.FindIndex(l => l.Function == "Structure");
                if (csi >= 0) cs.StructuralMaterialIndex = csi;

                // Rolling back also undoes the duplicate and any materials created for it.
                if (!cs.IsValid(doc, out _, out _))
                {
                    t.RollBack();
                    return Fail(name, "invalid", "Revit bu katman yapısını kabul etmedi. / Revit did not accept this layer structure.");
                }
                type.SetCompoundStructure(cs);
                // The wall function changes only for walls and only when parseable; otherwise the
                // host's value stays.
                if (type is WallType wall && Enum.TryParse(wallFunction, out WallFunction wf))
                    wall.Function = wf;
                SetParam(type, BuiltInParameter.FIRE_RATING, fireRating);
                SetParam(type, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, comments);
                t.Commit();
            }
            catch (Exception ex)
            {
                // Roll back only a transaction that is still open, since an early return may
                // already have rolled it back.
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                Log.Write("SystemTypeCreate", ex);
                return Fail(name, "failed", ex.Message);
            }
        }

        // "updated" only when an existing type was rewritten.
        string result = existing != null ? "updated" : "created";
        Log.Info("SystemTypeCreate " + result + " materials=" + materials.Count);
        return Ok(name, result, materials);
    }

    /// <summary>Every current type in the project of the same kind — names are matched by the caller.</summary>
    private static IEnumerable<HostObjAttributes> Types(Document doc, string category)
    {
        // Walls are limited to basic walls, matching what SystemTypes lists. An unknown category
        // yields nothing.
        var all = new FilteredElementCollector(doc).OfClass(typeof(HostObjAttributes))
            .Cast<HostObjAttributes>();
        switch (category)
        {
            case "walls": return all.OfType<WallType>().Where(w => w.Kind == WallKind.Basic);
            case "floors": return all.OfType<FloorType>();
            case "roofs": return all.OfType<RoofType>();
            case "ceilings": return all.OfType<CeilingType>();
            default: return Enumerable.Empty<HostObjAttributes>();
        }
    }

    private static HostObjAttributes Template(Document doc, string category)
    {
        // Only types with a readable compound structure can serve as a template; a throw counts as
        // none. The first match wins, in collector order.
        var candidates = Types(doc, category).Where(t =>
        {
            try { return t.GetCompoundStructure() != null; }
            catch (Exception) { return false; }
        });
        // Floors: prefer a regular floor over a foundation slab as the structural template.
        if (category == "floors")
            return candidates.OfType<FloorType>().FirstOrDefault(f => !f.IsFoundationSlab)
                   ?? candidates.FirstOrDefault();
        return candidates.FirstOrDefault();
    }

    private static ElementId MaterialId(Document doc, string name, List<string> created)
    {
        // A blank name leaves the layer without a material.
        if (string.IsNullOrWhiteSpace(name)) return ElementId.InvalidElementId;

        // Case-insensitive lookup. A name repeated across layers finds the material just created
        // in this transaction, so it is created and reported once.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Material))
            .Cast<Material>().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing.Id;

        var id = Material.Create(doc, name);
        created.Add(name);
        return id;
    }

    private static void SetParam(Element e, BuiltInParameter bip, string value)
    {
        // An empty value leaves the type's current value as it is; only writable string parameters
        // are set.
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value);
        }
        catch (Exception) { /* a type that does not carry this parameter keeps its own value */ }
    }

    private static string Ok(string name, string result, List<string> materials)
    {
        var sb = new StringBuilder("{\"type\":\"systemTypeCreate\",\"ok\":true,\"name\":");
        // result is written unescaped; callers pass only fixed words.
        sb.Append(Json.Str(name)).Append(",\"result\":\"").Append(result).Append("\",\"materials\":[");
        for (int i = 0; i < materials.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Json.Str(materials[i]));
        }
        return sb.Append("]}").ToString();
    }

    private static string Fail(string name, string reason, string message) =>
        "{\"type\":\"systemTypeCreate\",\"ok\":false,\"name\":" + Json.Str(name)
        + ",\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    private sealed class Layer
    {
        public double Mm;
        public bool Core;
        public string Function = "";
        public string Material = "";
    }
}
