using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Reports the project's wall/floor/roof/ceiling types and their compound structure, for
/// the panel's catalog comparison.
///
/// Limited to the four hosted categories — those are the types a project's layer
/// structures live in. Everything else a project contains is the client's and is never
/// described here, let alone edited.
///
/// Thicknesses travel in millimetres: the panel's catalog is in mm, and handing it feet
/// would push the feet-and-inches conversion onto the web side for nothing.
/// </summary>
internal static class SystemTypes
{
    private const double MmPerFoot = 304.8;

    public static string Run(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return "{\"type\":\"systemTypes\",\"ok\":false,\"reason\":\"noDocument\",\"message\":"
                + Json.Str("Açık bir proje ya da şablon yok. / No project or template is open.") + "}";

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"systemTypes\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"items\":[");
        int count = 0;

        // Uses the same four-kind filter as SystemTypeCreate.Types, so listed and creatable types
        // agree.
        foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(HostObjAttributes))
                     .Cast<HostObjAttributes>())
        {
            string category = Category(t);
            if (category == null) continue;

            // A type with no compound structure (a mass-style basic wall) has nothing for
            // the catalog to compare and nothing the catalog could add a type into.
            CompoundStructure cs;
            try { cs = t.GetCompoundStructure(); }
            catch (Exception) { cs = null; }
            if (cs == null) continue;

            // Writes a comma before every item but the first; count ends as the number of items
            // written.
            if (count++ > 0) sb.Append(',');
            sb.Append("{\"uniqueId\":").Append(Json.Str(t.UniqueId))
              .Append(",\"category\":\"").Append(category).Append('"')
              .Append(",\"name\":").Append(Json.Str(t.Name))
              .Append(",\"function\":").Append(Json.Str(Function(t)))
              .Append(",\"thicknessMm\":").Append(Mm(cs.GetWidth()))
              .Append(",\"fireRating\":").Append(Json.Str(Param(t, BuiltInParameter.FIRE_RATING)))
              .Append(",\"comments\":").Append(Json.Str(Param(t, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)));

            sb.Append(",\"layers\":[");
            // A negative first index means no core, and then every layer reports core false.
            int first = cs.GetFirstCoreLayerIndex(), last = cs.GetLastCoreLayerIndex();
            var layers = cs.GetLayers();
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                string material = "";
                // A layer without a material, or with an id that resolves to no element, reports
                // "".
                try { material = doc.GetElement(l.MaterialId)?.Name ?? ""; }
                catch (Exception) { /* a material id with no element behind it */ }
                if (i > 0) sb.Append(',');
                // The enum name is written as-is; SystemTypeCreate parses these same names back
                // with Enum.TryParse.
                sb.Append("{\"function\":\"").Append(l.Function).Append('"')
                  .Append(",\"material\":").Append(Json.Str(material))
                  .Append(",\"thicknessMm\":").Append(Mm(l.Width))
                  .Append(",\"core\":").Append(first >= 0 && i >= first && i <= last ? "true" : "false")
                  .Append('}');
            }
            sb.Append("]}");
        }

        sb.Append("]}");
        Log.Info("SystemTypes items=" + count);
        return sb.ToString();
    }

    /// <summary>"walls" / "floors" / "roofs" / "ceilings", or null if the type is none of these.</summary>
    private static string Category(HostObjAttributes t)
    {
        switch (t)
        {
            case WallType w: return w.Kind == WallKind.Basic ? "walls" : null;
            case FloorType _: return "floors";
            case RoofType _: return "roofs";
            case CeilingType _: return "ceilings";
            default: return null;
        }
    }

    /// <summary>Revit's own wall function name ("Exterior" / "Interior" / "Foundation") — the catalog matches on these strings.</summary>
    private static string Function(HostObjAttributes t)
    {
        try
        {
            // Only walls carry a function; other kinds report "".
            if (t is WallType w) return w.Function.ToString();
        }
        catch (Exception) { /* a type that does not expose the parameter */ }
        return "";
    }

    private static string Param(Element e, BuiltInParameter bip)
    {
        try { return e.get_Parameter(bip)?.AsString() ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// One decimal, with a trailing zero dropped: 0.656168 ft gives "200" and 0.5 ft gives "152.4".
    /// Math.Round rounds midpoints to even by default.
    /// </summary>
    private static string Mm(double feet) =>
        Math.Round(feet * MmPerFoot, 1).ToString("0.#", CultureInfo.InvariantCulture);
}
