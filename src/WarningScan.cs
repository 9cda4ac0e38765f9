/*
 * Reads every warning in the active project and returns them as one JSON string in which warning
 * texts and elements are stored once in shared arrays and each warning refers to them by index.
 * Run keys each warning by its failure definition GUID, or by its text when there is none, and
 * gives each distinct element one slot in the elements array, written by AppendElement and, for
 * walls, AppendWall. BuiltInNames maps definition GUIDs to names by reflection and caches the map
 * in a static field for later scans. Errors while reading a single warning or element are
 * swallowed so the rest still gets reported.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace LanmeTo.Revit;

internal static class WarningScan
{
    /// <summary>
    /// Only this many warnings are read; beyond it truncated is set, while total still reports the
    /// full count.
    /// </summary>
    private const int MaxWarnings = 10000;
    /// <summary>
    /// Per-warning reference cap; ids past it are counted in more and not listed.
    /// </summary>
    private const int MaxPerWarning = 20;
    /// <summary>
    /// Cap on distinct elements in the shared table; elements already in it are still referenced
    /// after the cap is hit.
    /// </summary>
    private const int MaxElements = 40000;
    /// <summary>
    /// Exact conversion factor, 1 ft = 304.8 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Null until BuiltInNames first runs, then reused by every later scan.
    /// </summary>
    private static Dictionary<string, string>? _names;

    public static string Run(UIApplication ui)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        // Family documents are rejected the same way as having no document open.
        if (doc is null || doc.IsFamilyDocument)
        {
            return "{\"type\":\"modelWarnings\",\"ok\":false,\"reason\":\"noDocument\""
                + ",\"message\":" + Json.Str("Açık bir proje modeli yok. / No project model is open.") + "}";
        }
        // Started before GetWarnings so ms covers the whole scan, including reading warnings.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            IList<FailureMessage> warnings = doc.GetWarnings();
            var descriptions = new List<string>();
            var defOut = new List<string>();
            var defIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, string> names = BuiltInNames();
            var nodes = new Dictionary<long, int>();
            var nodesSb = new StringBuilder();
            var outSb = new StringBuilder();
            bool truncated = warnings.Count > MaxWarnings;
            int written = 0;
            foreach (FailureMessage w in warnings.Take(MaxWarnings))
            {
                string text = SafeText(w);
                string guid = DefinitionGuid(w);
                // The "text:" prefix keeps a text key from ever equalling a GUID string; warnings
                // without a GUID and with identical trimmed text share one entry.
                string key = guid.Length > 0 ? guid : "text:" + text;
                // descriptions and defOut grow together, so d indexes both arrays. Example:
                // warnings with GUIDs X, Y, X get d = 0, 1, 0, and the third reuses the first
                // warning's text even if its own text differs.
                if (!defIndex.TryGetValue(key, out int d))
                {
                    d = descriptions.Count;
                    descriptions.Add(text);
                    defOut.Add("{\"guid\":" + Json.Str(guid) + ",\"name\":"
                        + Json.Str(guid.Length > 0 && names.TryGetValue(guid, out string? n) ? n : "") + "}");
                    defIndex[key] = d;
                }
                var ids = new List<ElementId>();
                // A throwing call leaves ids with whatever the other call added.
                try { ids.AddRange(w.GetFailingElements()); } catch (Exception) { /* orphan: yok */ }
                try { ids.AddRange(w.GetAdditionalElements()); } catch (Exception) { /* orphan: yok */ }
                var refs = new List<int>();
                int more = 0;
                // Distinct drops an id reported both as failing and as additional.
                foreach (ElementId id in ids.Distinct())
                {
                    // Ids past the cap are counted before their existence is checked, so more may
                    // include deleted elements.
                    if (refs.Count >= MaxPerWarning) { more++; continue; }
                    long elementKey = IdValue(id);
                    // r is the element's position in the elements array; an element shared by
                    // several warnings is written once and referenced by the same r.
                    if (!nodes.TryGetValue(elementKey, out int r))
                    {
                        if (nodes.Count >= MaxElements) { more++; truncated = true; continue; }
                        Element? e = doc.GetElement(id);
                        // Eleman silinmiş olabilir; referans konumu boş kalmasın, ignore edilmiş sayılır.
                        if (e is null) { more++; continue; }
                        // nodes.Count equals the number of elements already written, so r matches
                        // the array position and only index 0 goes without a leading comma.
                        r = nodes.Count;
                        nodes[elementKey] = r;
                        if (r > 0) { nodesSb.Append(','); }
                        AppendElement(doc, e, nodesSb);
                    }
                    refs.Add(r);
                }
                // written counts emitted warnings, so only the first one goes without a leading
                // comma.
                if (written++ > 0) { outSb.Append(','); }
                outSb.Append("{\"d\":").Append(d).Append(",\"s\":").Append(Json.Str(Severity(w))).Append(",\"e\":[")
                    .Append(string.Join(",", refs)).Append(']');
                // more is left out when zero to keep each entry small.
                if (more > 0) { outSb.Append(",\"more\":").Append(more); }
                outSb.Append('}');
            }
            // Presized for the two large buffers plus some room for the header and description
            // arrays.
            var sb = new StringBuilder(nodesSb.Length + outSb.Length + 4096);
            sb.Append("{\"type\":\"modelWarnings\",\"ok\":true")
                .Append(",\"document\":").Append(Json.Str(doc.Title))
                .Append(",\"total\":").Append(warnings.Count)
                .Append(",\"truncated\":").Append(truncated ? "true" : "false")
                .Append(",\"descriptions\":[").Append(string.Join(",", descriptions.Select(Json.Str))).Append(']')
                .Append(",\"definitions\":[").Append(string.Join(",", defOut)).Append(']')
                .Append(",\"warnings\":[").Append(outSb).Append(']')
                .Append(",\"elements\":[").Append(nodesSb).Append(']')
                .Append(",\"ms\":").Append(sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('}');
            Log.Info("WarningScan warnings=" + warnings.Count + " elements=" + nodes.Count + " "
                + sw.ElapsedMilliseconds + " ms");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Write("WarningScan", ex);
            // Any exception that escapes the per-item handlers yields ok:false with the exception
            // message.
            return "{\"type\":\"modelWarnings\",\"ok\":false,\"reason\":\"failed\",\"message\":" + Json.Str(ex.Message) + "}";
        }
    }

    /// <summary>
    /// Writes one element object; fields start empty so an exception midway still emits a complete
    /// object holding whatever was read before it.
    /// </summary>
    private static void AppendElement(Document doc, Element e, StringBuilder sb)
    {
        string bic = "";
        string cat = "";
        string level = "";
        string type = "";
        try
        {
            Category? c = e.Category;
            if (c is not null)
            {
                cat = c.Name ?? "";
                bic = BicName(c);
            }
            ElementId levelId = e.LevelId;
            // A wall can report no LevelId, so its base constraint parameter is used instead.
            if (levelId == ElementId.InvalidElementId && e is Wall)
            {
                levelId = e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;
            }
            if (levelId != ElementId.InvalidElementId)
            {
                level = doc.GetElement(levelId)?.Name ?? "";
            }
            ElementId typeId = e.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                type = doc.GetElement(typeId)?.Name ?? "";
            }
        }
        catch (Exception)
        {
            // Yarı okunmuş olabilen uid / kategori alanları korunur; uyarı okunamayan bir düğümü kaybetmez.
        }
        // UniqueId is read outside the try, so every written element carries its uid.
        sb.Append("{\"uid\":").Append(Json.Str(e.UniqueId))
            .Append(",\"bic\":").Append(Json.Str(bic))
            .Append(",\"cat\":").Append(Json.Str(cat))
            .Append(",\"level\":").Append(Json.Str(level))
            .Append(",\"type\":").Append(Json.Str(type));
        if (e is Wall wall)
        {
            AppendWall(doc, wall, sb);
        }
        sb.Append('}');
    }

    /// <summary>
    /// Adds a "wall" property to the element object that is still open; walls without a location
    /// curve get none.
    /// </summary>
    internal static void AppendWall(Document doc, Wall w, StringBuilder sb)
    {
        // Formats a point as [x,y,z] in millimetres.
        string P(XYZ p) => "[" + Mm(p.X) + "," + Mm(p.Y) + "," + Mm(p.Z) + "]";
        // Gives the UniqueId of the element a parameter points to, or an empty string when the
        // parameter, its id or the element is missing.
        string Uid(BuiltInParameter bp)
        {
            ElementId? id = w.get_Parameter(bp)?.AsElementId();
            return id is not null && id != ElementId.InvalidElementId ? doc.GetElement(id)?.UniqueId ?? "" : "";
        }
        // A missing parameter is written as 0.
        string D(BuiltInParameter bp) => Mm(w.get_Parameter(bp)?.AsDouble() ?? 0);
        try
        {
            Curve? c = (w.Location as LocationCurve)?.Curve;
            if (c is null)
            {
                return;
            }
            XYZ a = c.GetEndPoint(0);
            XYZ b = c.GetEndPoint(1);
            // Point halfway along the curve's normalized parameter range; for a straight wall this
            // is the midpoint.
            XYZ m = c.Evaluate(0.5, true);
            int inserts = 0;
            // Counts inserts including rectangular openings but not shadows, embedded walls or
            // shared embedded inserts; stays 0 if the call throws.
            try { inserts = w.FindInserts(true, false, false, false).Count; }
            catch (Exception) { }
            sb.Append(",\"wall\":{\"typeUid\":").Append(Json.Str(doc.GetElement(w.GetTypeId())?.UniqueId ?? ""))
                .Append(",\"a\":").Append(P(a)).Append(",\"b\":").Append(P(b)).Append(",\"m\":").Append(P(m))
                .Append(",\"base\":").Append(Json.Str(Uid(BuiltInParameter.WALL_BASE_CONSTRAINT)))
                .Append(",\"baseOffset\":").Append(D(BuiltInParameter.WALL_BASE_OFFSET))
                .Append(",\"top\":").Append(Json.Str(Uid(BuiltInParameter.WALL_HEIGHT_TYPE)))
                .Append(",\"topOffset\":").Append(D(BuiltInParameter.WALL_TOP_OFFSET))
                .Append(",\"height\":").Append(D(BuiltInParameter.WALL_USER_HEIGHT_PARAM))
                .Append(",\"inserts\":").Append(inserts)
                .Append('}');
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns an empty string when there is no definition id or reading it throws, which makes Run
    /// fall back to the text key.
    /// </summary>
    private static string DefinitionGuid(FailureMessage w)
    {
        try
        {
            return w.GetFailureDefinitionId()?.Guid.ToString() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Names are "NestedType.Property" for every static FailureDefinitionId property of
    /// BuiltInFailures; the first property found for a GUID wins, and the comparer ignores GUID
    /// letter case.
    /// </summary>
    private static Dictionary<string, string> BuiltInNames()
    {
        if (_names is not null)
        {
            return _names;
        }
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Type t in typeof(BuiltInFailures).GetNestedTypes())
            {
                foreach (PropertyInfo pr in t.GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    if (pr.PropertyType != typeof(FailureDefinitionId))
                    {
                        continue;
                    }
                    try
                    {
                        if (pr.GetValue(null) is FailureDefinitionId id)
                        {
                            string guid = id.Guid.ToString();
                            if (!map.ContainsKey(guid))
                            {
                                map[guid] = t.Name + "." + pr.Name;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Okunamayan bir statik özellik tüm adlandırma tablosunu düşürmez.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("WarningScan names", ex);
        }
        // The map is cached even if the outer reflection failed partway, so a partial table is
        // kept for later scans.
        _names = map;
        return map;
    }

    /// <summary>
    /// Rounds to 0.1 mm and drops a trailing .0: 10 ft gives 3048 → "3048", 0.5 ft gives 152.4 →
    /// "152.4".
    /// </summary>
    private static string Mm(double feet)
    {
        return Math.Round(feet * MmPerFoot, 1).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Enum name of the severity, or an empty string if it cannot be read.
    /// </summary>
    private static string Severity(FailureMessage w)
    {
        try
        {
            return w.GetSeverity().ToString();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Unreadable texts become empty, so such warnings without a GUID all share one "text:" entry.
    /// </summary>
    private static string SafeText(FailureMessage w)
    {
        try
        {
            return (w.GetDescriptionText() ?? "").Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// The 64-bit id value serves as the dictionary key for element deduplication.
    /// </summary>
    private static long IdValue(ElementId id)
    {
        return id.Value;
    }

    /// <summary>
    /// Empty when the category is not a built-in one.
    /// </summary>
    private static string BicName(Category c)
    {
        return c.BuiltInCategory != BuiltInCategory.INVALID ? c.BuiltInCategory.ToString() : "";
    }
}
