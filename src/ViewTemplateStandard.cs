/*
 * Reads every view template of an open project document into a recipe and returns the recipes as
 * JSON. It also applies recipes sent back as a tab-separated payload: the category list and a
 * Patterns lookup are built once per call and passed to every reading and writing step. Read goes
 * through Templates, ReadRecipe (which calls Encode for each override) and RecipeJson. Apply goes
 * through Parse, builds name lookups for the templates, filters, levels and phase filters, then
 * handles each recipe in turn: it reads the current template, compares the text forms part by
 * part, checks what the document lacks and, in apply mode only, calls Write inside its own
 * SubTransaction within one outer Transaction.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// View Template Standard. READS one document's view templates (category visibility and
/// overrides, filters, the plan view range, the constraint parameters) into a normalised recipe;
/// the JS side compares the recipes between two documents. APPLY creates missing templates and
/// copies the right recipe into the wrong one, inside one transaction: preview writes nothing.
/// Types are never renamed: a view type that differs is reported, not changed.
/// </summary>
internal static class ViewTemplateStandard
{
    /// <summary>
    /// Returned by both Read and Apply when there is no active document or the active one is a
    /// family document.
    /// </summary>
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// View types whose templates are compared: templates of any other type are reported
    /// unsupported instead of being applied and overwritten.
    private static readonly ViewType[] Supported =
    [
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan, ViewType.EngineeringPlan,
        ViewType.Elevation, ViewType.Section, ViewType.Detail, ViewType.ThreeD,
    ];

    /// <summary>
    /// The order matches Recipe.Range (top, cut, bottom, depth): RecipeJson reads entries 0 to 3 by
    /// that meaning, and Write pairs Planes[i] with Range[i].
    /// </summary>
    private static readonly PlanViewPlane[] Planes =
        [PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane, PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane];

    // ---------------------------------------------------- recipe model

    private sealed class Recipe
    {
        /// <summary>
        /// Enum values are kept as their names; Write turns them back with Enum.TryParse, so a name
        /// this document's enums do not define is skipped rather than written.
        /// </summary>
        public string Name = "", ViewType = "", Detail = "", Discipline = "", Display = "", Phase = "";
        public int Scale;
        /// <summary>
        /// Null for views that are not plans, or when reading the range threw; RangeText renders
        /// null as "-".
        /// </summary>
        public List<(string Level, double Offset)>? Range;   // top, cut, bottom, depth
        /// key: the BuiltInCategory name; a subcategory without one is keyed as
        /// "parent key/subcategory name".
        public SortedDictionary<string, (bool Hidden, string Ovr)> Cats
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Kept in the template's filter order: FiltersText compares in that order, so the same
        /// filters in another order count as a difference.
        /// </summary>
        public List<(string Name, bool Visible, bool Enabled, string Ovr)> Filters = [];
        /// <summary>
        /// Names of the built-in parameters the template leaves uncontrolled; the sorted set makes
        /// ControlledText independent of the order they were read in.
        /// </summary>
        public SortedSet<string> Uncontrolled = new(StringComparer.Ordinal);
        public int Skipped;   // categories whose key could not be resolved
    }

    // ------------------------------------------------------------ reading

    /// <summary>Every category this document knows about, keyed for comparison: subcategories
    /// without a built-in id are keyed under their parent's key. Evaluated once per call.</summary>
    private static List<(Category Cat, string? Key)> AllCategories(Document doc)
    {
        // Each top-level category is followed by its direct subcategories, and only that one level
        // is walked. A subcategory without its own built-in id is keyed as the parent key plus its
        // name, for example "OST_Walls/Common Edges"; if the parent has no key either, the
        // subcategory's key is null.
        var list = new List<(Category, string?)>();
        foreach (Category cat in doc.Settings.Categories)
        {
            var key = BuiltIn(cat.Id);
            list.Add((cat, key));
            foreach (Category sub in cat.SubCategories)
                list.Add((sub, BuiltIn(sub.Id) ?? (key is null ? null : $"{key}/{sub.Name}")));
        }
        return list;
    }

    /// The BuiltInCategory name, or null for categories that have none.
    private static string? BuiltIn(ElementId id)
    {
        // Built-in ids are negative, so zero or positive values are ordinary elements; values
        // below int.MinValue cannot be cast to the int-based enum. A negative value with no enum
        // member also yields null.
        long v = id.Value;
        if (v >= 0 || v < int.MinValue) return null;
        var bic = (BuiltInCategory)(int)v;
        return Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic.ToString() : null;
    }

    // ------------------------------------------------ recipe encode/decode
    //
    // One template's overrides travel as one "k=v;k=v" string (colours hex, lines/fills by
    // NAME): the recipe crosses the JS comparison as plain text, and decode re-resolves the
    // patterns in the target document. Read and apply share Encode/Decode, so a recipe copied
    // between documents is exactly what was read.

    private static string Hex(Color c) => $"#{c.Red:x2}{c.Green:x2}{c.Blue:x2}";

    /// <summary>
    /// Accepts the text with or without leading '#' and exactly six hex digits: "#ff8000" gives red
    /// 255, green 128, blue 0. Any other length or a non-hex digit gives null, and Decode then
    /// leaves that colour unset.
    /// </summary>
    private static Color? ParseColor(string hex)
    {
        var h = hex.TrimStart('#');
        // Parses the two characters at offset i as one hex byte; a non-hex character throws, which
        // the catch below turns into null.
        static byte P(string s, int i) => byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Checked before any parsing so Substring can never run past the end of the text.
        if (h.Length != 6) return null;
        try { return new Color(P(h, 0), P(h, 2), P(h, 4)); }
        catch (Exception) { return null; }
    }

    /// <summary>Resolves pattern ELEMENTS to their readable name (lines) /
    /// name@target (fills) once per read, not once per override.</summary>
    private sealed class Patterns
    {
        /// <summary>
        /// LineName and FillName turn ids into names for Encode; LineId and FillId turn names back
        /// into ids for Decode, matching names case-insensitively.
        /// </summary>
        public readonly Dictionary<ElementId, string> LineName = new();
        public readonly Dictionary<string, ElementId> LineId = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<ElementId, string> FillName = new();
        public readonly Dictionary<string, ElementId> FillId = new(StringComparer.OrdinalIgnoreCase);

        public Patterns(Document doc)
        {
            foreach (var x in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>())
            {
                LineName[x.Id] = x.Name;
                // When several patterns share a name, the first one collected keeps the name-to-id
                // entry.
                if (!LineId.ContainsKey(x.Name)) LineId[x.Name] = x.Id;
            }
            foreach (var x in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                string name;
                // The key adds the fill target, for example "Crosshatch@d" for a drafting pattern,
                // so a model pattern and a drafting pattern with the same name stay distinct.
                try { name = $"{x.Name}@{(x.GetFillPattern().Target == FillPatternTarget.Model ? "m" : "d")}"; }
                catch (Exception) { continue; }   // pattern claims no target: never encoded
                FillName[x.Id] = name;
                if (!FillId.ContainsKey(name)) FillId[name] = x.Id;
            }
        }

        /// <summary>
        /// The solid pattern is written as the literal "Solid", which Decode maps back to the solid
        /// id; an id not collected above gives "", and Encode then writes nothing for it.
        /// </summary>
        public string Line(ElementId id) => id == LinePatternElement.GetSolidPatternId()
            ? "Solid" : LineName.TryGetValue(id, out var n) ? n : "";
        public string Fill(ElementId id) => FillName.TryGetValue(id, out var n) ? n : "";
    }

    /// <summary>
    /// Writes only the settings that differ from a default override, always in the same key order,
    /// so equal overrides give equal text: a red projection line of weight 3 becomes
    /// "pc=#ff0000;pw=3", and a default override becomes "". CatsText, FiltersText and Write's
    /// "already equal" check all rely on this. Pattern names are URI-escaped so a ';' or '=' in a
    /// name cannot break the pairs apart.
    /// </summary>
    private static string Encode(OverrideGraphicSettings o, Patterns p)
    {
        var ci = CultureInfo.InvariantCulture;
        var parts = new List<string>();
        void Put(string k, string v) => parts.Add($"{k}={v}");
        // Invalid ids and patterns with no known name are left out, so the key is simply absent
        // from the text.
        void L(string k, ElementId id) { if (id != ElementId.InvalidElementId) { var n = p.Line(id); if (n.Length > 0) Put(k, Uri.EscapeDataString(n)); } }
        void F(string k, ElementId id) { if (id != ElementId.InvalidElementId) { var n = p.Fill(id); if (n.Length > 0) Put(k, Uri.EscapeDataString(n)); } }

        if (o.ProjectionLineColor.IsValid) Put("pc", Hex(o.ProjectionLineColor));
        if (o.ProjectionLineWeight > 0) Put("pw", o.ProjectionLineWeight.ToString(ci));
        L("pp", o.ProjectionLinePatternId);
        if (o.CutLineColor.IsValid) Put("cc", Hex(o.CutLineColor));
        if (o.CutLineWeight > 0) Put("cw", o.CutLineWeight.ToString(ci));
        L("cp", o.CutLinePatternId);
        // Pattern visibility is on by default, so only a hidden pattern is recorded, as "0".
        if (!o.IsSurfaceForegroundPatternVisible) Put("sfv", "0");
        if (o.SurfaceForegroundPatternColor.IsValid) Put("sfc", Hex(o.SurfaceForegroundPatternColor));
        F("sfp", o.SurfaceForegroundPatternId);
        if (!o.IsSurfaceBackgroundPatternVisible) Put("sbv", "0");
        if (o.SurfaceBackgroundPatternColor.IsValid) Put("sbc", Hex(o.SurfaceBackgroundPatternColor));
        F("sbp", o.SurfaceBackgroundPatternId);
        if (!o.IsCutForegroundPatternVisible) Put("cfv", "0");
        if (o.CutForegroundPatternColor.IsValid) Put("cfc", Hex(o.CutForegroundPatternColor));
        F("cfp", o.CutForegroundPatternId);
        if (!o.IsCutBackgroundPatternVisible) Put("cbv", "0");
        if (o.CutBackgroundPatternColor.IsValid) Put("cbc", Hex(o.CutBackgroundPatternColor));
        F("cbp", o.CutBackgroundPatternId);
        if (o.Halftone) Put("ht", "1");
        // Written back through SetSurfaceTransparency in Decode.
        if (o.Transparency > 0) Put("tr", o.Transparency.ToString(ci));
        if (o.DetailLevel != ViewDetailLevel.Undefined) Put("dl", o.DetailLevel.ToString());
        return string.Join(";", parts);
    }

    /// <summary>Names the line/fill patterns the target document is missing (left unchanged
    /// there) into <paramref name="missing"/>.</summary>
    private static OverrideGraphicSettings Decode(string? text, Patterns p, HashSet<string> missing)
    {
        var ci = CultureInfo.InvariantCulture;
        var o = new OverrideGraphicSettings();
        // Empty or null text yields a default override, the same as the blank override Write uses
        // to clear one.
        if (string.IsNullOrEmpty(text)) return o;
        // A name this document lacks is added to missing and yields InvalidElementId, so the
        // setter below is skipped and the target keeps its current pattern.
        ElementId Line(string v) => string.Equals(v, "Solid", StringComparison.OrdinalIgnoreCase)
            ? LinePatternElement.GetSolidPatternId()
            : p.LineId.TryGetValue(v, out var id) ? id : (missing.Add(v), ElementId.InvalidElementId).Item2;
        // A missing fill is reported by name only, without the "@m" or "@d" target suffix.
        ElementId Fill(string v) => p.FillId.TryGetValue(v, out var id)
            ? id : (missing.Add(v.Split('@')[0]), ElementId.InvalidElementId).Item2;
        Color? Col(string v) => ParseColor(v);
        // An unparseable number becomes 0.
        int Num(string v) => int.TryParse(v, NumberStyles.Integer, ci, out var n) ? n : 0;
        foreach (var pair in text.Split(';'))
        {
            // A pair with no '=' or an empty key is skipped, and keys the switch does not know are
            // ignored.
            var i = pair.IndexOf('=');
            if (i <= 0) continue;
            var (k, v) = (pair[..i], pair[(i + 1)..]);
            // Only the pattern cases use the unescaped name; colours and numbers read the raw
            // value.
            var name = Uri.UnescapeDataString(v);
            switch (k)
            {
                case "pc": var pc = Col(v); if (pc is not null) o.SetProjectionLineColor(pc); break;
                case "pw": o.SetProjectionLineWeight(Num(v)); break;
                case "pp": { var id = Line(name); if (id != ElementId.InvalidElementId) o.SetProjectionLinePatternId(id); break; }
                case "cc": var cc = Col(v); if (cc is not null) o.SetCutLineColor(cc); break;
                case "cw": o.SetCutLineWeight(Num(v)); break;
                case "cp": { var id = Line(name); if (id != ElementId.InvalidElementId) o.SetCutLinePatternId(id); break; }
                // Any value other than "0" counts as visible.
                case "sfv": o.SetSurfaceForegroundPatternVisible(v != "0"); break;
                case "sfc": var c1 = Col(v); if (c1 is not null) o.SetSurfaceForegroundPatternColor(c1); break;
                case "sfp": { var id = Fill(name); if (id != ElementId.InvalidElementId) o.SetSurfaceForegroundPatternId(id); break; }
                case "sbv": o.SetSurfaceBackgroundPatternVisible(v != "0"); break;
                case "sbc": var c2 = Col(v); if (c2 is not null) o.SetSurfaceBackgroundPatternColor(c2); break;
                case "sbp": { var id = Fill(name); if (id != ElementId.InvalidElementId) o.SetSurfaceBackgroundPatternId(id); break; }
                case "cfv": o.SetCutForegroundPatternVisible(v != "0"); break;
                case "cfc": var c3 = Col(v); if (c3 is not null) o.SetCutForegroundPatternColor(c3); break;
                case "cfp": { var id = Fill(name); if (id != ElementId.InvalidElementId) o.SetCutForegroundPatternId(id); break; }
                case "cbv": o.SetCutBackgroundPatternVisible(v != "0"); break;
                case "cbc": var c4 = Col(v); if (c4 is not null) o.SetCutBackgroundPatternColor(c4); break;
                case "cbp": { var id = Fill(name); if (id != ElementId.InvalidElementId) o.SetCutBackgroundPatternId(id); break; }
                case "ht": o.SetHalftone(v == "1"); break;
                case "tr": o.SetSurfaceTransparency(Num(v)); break;
                // A detail level name that does not parse is ignored.
                case "dl": if (Enum.TryParse(v, out ViewDetailLevel dlv)) o.SetDetailLevel(dlv); break;
            }
        }
        return o;
    }

    /// <summary>
    /// Builds the same recipe for a template whether it comes from Read or from Apply's comparison,
    /// using the shared category list and pattern lookup, so both sides encode identically.
    /// </summary>
    private static Recipe ReadRecipe(Document doc, View t, List<(Category Cat, string? Key)> cats, Patterns p)
    {
        var r = new Recipe
        {
            Name = t.Name,
            ViewType = t.ViewType.ToString(),
            Scale = SafeScale(t),
            Detail = t.DetailLevel.ToString(),
            Discipline = SafeDiscipline(t),
            Display = t.DisplayStyle.ToString(),
            Phase = PhaseName(doc, t),
        };

        // A failure while reading the range leaves Range null instead of failing the whole
        // template.
        if (t is ViewPlan vp)
        {
            try
            {
                var range = vp.GetViewRange();
                // One entry per plane in Planes order, each holding a portable level token and the
                // raw offset.
                r.Range = Planes.Select(pl => (LevelKey(doc, vp, range.GetLevelId(pl)), range.GetOffset(pl))).ToList();
            }
            catch (Exception) { r.Range = null; }
        }

        foreach (var (cat, key) in cats)
        {
            bool hidden;
            string ovr;
            try
            {
                // Categories that cannot be hidden in this view, and any whose getters throw, are
                // left out of the recipe entirely.
                if (!t.CanCategoryBeHidden(cat.Id)) continue;
                hidden = t.GetCategoryHidden(cat.Id);
                ovr = Encode(t.GetCategoryOverrides(cat.Id), p);
            }
            catch (Exception) { continue; }
            if (!hidden && ovr.Length == 0) continue;   // untouched: neither side stores anything
            // A changed category with no key is counted in Skipped but never compared or written.
            if (key is null) { r.Skipped++; continue; }
            r.Cats[key] = (hidden, ovr);
        }

        foreach (var id in t.GetOrderedFilters())
        {
            var f = doc.GetElement(id);
            // Filters whose element is gone or has no name are left out.
            if (f is null || string.IsNullOrEmpty(f.Name)) continue;
            bool enabled;
            // Enabled counts as true when the query throws.
            try { enabled = t.GetIsFilterEnabled(id); } catch (Exception) { enabled = true; }
            r.Filters.Add((f.Name, t.GetFilterVisibility(id), enabled, Encode(t.GetFilterOverrides(id), p)));
        }

        // Only defined built-in parameters are recorded, by name.
        foreach (var id in t.GetNonControlledTemplateParameterIds())
        {
            // Same range test as BuiltIn, applied to parameter ids.
            long v = id.Value;
            if (v >= 0 || v < int.MinValue) continue;
            if (Enum.IsDefined(typeof(BuiltInParameter), (BuiltInParameter)(int)v))
                r.Uncontrolled.Add(((BuiltInParameter)(int)v).ToString());
        }
        return r;
    }

    /// <summary>
    /// Returns 0 when Scale throws; Write only sets positive scales, so 0 leaves the target's scale
    /// as it is.
    /// </summary>
    private static int SafeScale(View v)
    {
        try { return v.Scale; } catch (Exception) { return 0; }
    }

    /// <summary>
    /// "" when the view has no discipline; Write skips an empty discipline.
    /// </summary>
    private static string SafeDiscipline(View v)
    {
        try { return v.HasViewDiscipline() ? v.Discipline.ToString() : ""; } catch (Exception) { return ""; }
    }

    /// <summary>
    /// "" when the parameter is absent, no phase filter is set, or the element cannot be found;
    /// Write treats "" as "clear the phase filter".
    /// </summary>
    private static string PhaseName(Document doc, View v)
    {
        var id = v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.AsElementId();
        return id is not null && id != ElementId.InvalidElementId ? doc.GetElement(id)?.Name ?? "" : "";
    }

    /// <summary>A ViewPlan's view range level, as a comparable, portable token: a built-in
    /// special (level above/below), the current level, unlimited, or the level's
    /// NAME (level ids differ between documents).</summary>
    private static string LevelKey(Document doc, ViewPlan v, ElementId id)
        => id == PlanViewRange.Current || (v.GenLevel is not null && id == v.GenLevel.Id) ? "current"
        : id == PlanViewRange.LevelAbove ? "above"
        : id == PlanViewRange.LevelBelow ? "below"
        : id == PlanViewRange.Unlimited || id == ElementId.InvalidElementId ? "unlimited"
        : "level:" + doc.GetElement(id)?.Name;

    // --------------------------------------------------------- response

    /// Comparison text per recipe part: each part is compared on its own, so a template that
    /// differs in one category reports "categories", not every override in it.
    private static string PropsText(Recipe r) => string.Join("|",
        r.ViewType, r.Scale.ToString(CultureInfo.InvariantCulture), r.Detail, r.Discipline, r.Display, r.Phase);

    /// <summary>
    /// Offsets are rounded to five decimals and trailing zeros dropped, so 4.000001 becomes "4" and
    /// 1.25 stays "1.25": tiny floating differences do not count as a change.
    /// </summary>
    private static string RangeText(Recipe r) => r.Range is null ? "-"
        : string.Join("|", r.Range.Select(x => $"{x.Level}:{Math.Round(x.Offset, 5).ToString("0.#####", CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// The dictionary is sorted ordinally, so entries such as "key=1:ovr" always appear in the same
    /// order.
    /// </summary>
    private static string CatsText(Recipe r) => string.Join("|",
        r.Cats.Select(kv => $"{kv.Key}={(kv.Value.Hidden ? '1' : '0')}:{kv.Value.Ovr}"));

    /// <summary>
    /// The two flags are written as digits, visible then enabled: a visible but disabled filter
    /// gives "Name=10:" followed by its overrides.
    /// </summary>
    private static string FiltersText(Recipe r) => string.Join("|",
        r.Filters.Select(f => $"{f.Name}={(f.Visible ? '1' : '0')}{(f.Enabled ? '1' : '0')}:{f.Ovr}"));

    private static string ControlledText(Recipe r) => string.Join(",", r.Uncontrolled);

    // ------------------------------------------------------- commands

    public static string Read(UIApplication ui) => Read(ui.ActiveUIDocument?.Document, ui.Application.Language.ToString());

    /// <summary>
    /// Family documents are rejected like a missing document, since only project templates are
    /// read.
    /// </summary>
    internal static string Read(Document? doc, string language)
    {
        if (doc is null || doc.IsFamilyDocument) return Fail("vtRead", "noDocument", NoModel);
        try
        {
            // Built once and reused for every template below.
            var cats = AllCategories(doc);
            var p = new Patterns(doc);
            var sb = new System.Text.StringBuilder("{\"type\":\"vtRead\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
                .Append(",\"language\":").Append(Json.Str(language)).Append(",\"templates\":[");
            var first = true;
            foreach (var t in Templates(doc))
            {
                // Every template after the first is preceded by a comma.
                if (!first) sb.Append(',');
                first = false;
                // An unsupported template is written with only its name, its type and the
                // unsupported marker, with no recipe fields.
                if (!Supported.Contains(t.ViewType))
                {
                    sb.Append("{\"name\":").Append(Json.Str(t.Name))
                      .Append(",\"viewType\":").Append(Json.Str(t.ViewType.ToString()))
                      .Append(",\"unsupported\":\"viewType\"}");
                    continue;
                }
                sb.Append(RecipeJson(ReadRecipe(doc, t, cats, p)));
            }
            return sb.Append("]}").ToString();
        }
        catch (Exception e) { return Fail("vtRead", "failed", e.Message); }
    }

    /// <summary>
    /// Sorted case-insensitively by name so the output order is stable between reads.
    /// </summary>
    private static List<View> Templates(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.IsTemplate).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The "R" format keeps enough digits for the offset to parse back to the same double.
    /// </summary>
    private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static string RecipeJson(Recipe r)
    {
        // Assumes exactly four range entries; ReadRecipe builds one per plane, and Parse builds
        // four from a V line.
        string Plane(int i) => "{\"level\":" + Json.Str(r.Range![i].Level) + ",\"offset\":" + N(r.Range[i].Offset) + "}";
        var sb = new System.Text.StringBuilder("{\"name\":").Append(Json.Str(r.Name))
            .Append(",\"viewType\":").Append(Json.Str(r.ViewType))
            .Append(",\"scale\":").Append(r.Scale.ToString(CultureInfo.InvariantCulture))
            .Append(",\"detailLevel\":").Append(Json.Str(r.Detail))
            .Append(",\"discipline\":").Append(Json.Str(r.Discipline))
            .Append(",\"displayStyle\":").Append(Json.Str(r.Display))
            .Append(",\"phaseFilter\":").Append(Json.Str(r.Phase))
            .Append(",\"viewRange\":");
        if (r.Range is null) sb.Append("null");
        else sb.Append("{\"top\":").Append(Plane(0)).Append(",\"cut\":").Append(Plane(1))
            .Append(",\"bottom\":").Append(Plane(2)).Append(",\"depth\":").Append(Plane(3)).Append('}');
        sb.Append(",\"categories\":[")
          .Append(string.Join(",", r.Cats.Select(kv =>
              "{\"cat\":" + Json.Str(kv.Key) + ",\"hidden\":" + (kv.Value.Hidden ? "true" : "false")
              + ",\"ovr\":" + Json.Str(kv.Value.Ovr) + "}"))).Append(']');
        sb.Append(",\"filters\":[")
          .Append(string.Join(",", r.Filters.Select(f =>
              "{\"name\":" + Json.Str(f.Name) + ",\"visible\":" + (f.Visible ? "true" : "false")
              + ",\"enabled\":" + (f.Enabled ? "true" : "false") + ",\"ovr\":" + Json.Str(f.Ovr) + "}"))).Append(']');
        // Empty arrays are written as [] when nothing is uncontrolled.
        sb.Append(",\"uncontrolled\":[").Append(string.Join(",", r.Uncontrolled.Select(Json.Str))).Append(']');
        // Lets the JS side see how many changed categories could not be compared.
        sb.Append(",\"skipped\":").Append(r.Skipped.ToString(CultureInfo.InvariantCulture));
        return sb.Append('}').ToString();
    }

    public static string Apply(UIApplication ui, string payload) => Apply(ui.ActiveUIDocument?.Document, payload);

    internal static string Apply(Document? doc, string payload)
    {
        if (doc is null || doc.IsFamilyDocument) return Fail("vtApply", "noDocument", NoModel);
        List<Recipe> wanted;
        bool apply, update;
        // A null payload is parsed as empty; a number that does not parse in a V line throws here
        // and is reported as badPayload.
        try { wanted = Parse(payload ?? "", out apply, out update); }
        catch (Exception e) { return Fail("vtApply", "badPayload", e.Message); }

        var rows = new List<string>();
        var changed = 0;
        try
        {
            var cats = AllCategories(doc);
            var p = new Patterns(doc);
            // Template names match case-insensitively; among templates sharing a name, the first
            // one in the sorted list is used.
            var byName = Templates(doc).GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var filters = new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>()
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Levels are matched by exact name, unlike templates, filters and phase filters, which
            // ignore case.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .GroupBy(lv => lv.Name).ToDictionary(g => g.Key, g => g.First().Id);
            var phases = new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>()
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            // Preview opens no transaction and runs the same checks; Write is only reached when
            // apply is set.
            Transaction? txn = apply ? new Transaction(doc, "LanmeTo: görünüm şablonu standardı") : null;
            txn?.Start();
            try
            {
                foreach (var want in wanted)
                {
                    var diff = new List<string>();
                    var warnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var warning = "";
                    string status;

                    // A template found by name but of another view type is reported as
                    // typeMismatch and never compared or written.
                    if (!byName.TryGetValue(want.Name, out var target))
                        status = "missing";
                    else if (target.ViewType.ToString() != want.ViewType)
                        status = "typeMismatch";
                    else
                    {
                        var cur = ReadRecipe(doc, target, cats, p);
                        // Each part is compared on its own text form, so diff lists only the parts
                        // that differ.
                        if (PropsText(cur) != PropsText(want)) diff.Add("props");
                        if (RangeText(cur) != RangeText(want)) diff.Add("viewRange");
                        if (CatsText(cur) != CatsText(want)) diff.Add("categories");
                        if (FiltersText(cur) != FiltersText(want)) diff.Add("filters");
                        if (ControlledText(cur) != ControlledText(want)) diff.Add("controlled");
                        status = diff.Count == 0 ? "same" : "different";
                    }

                    // Write looks every recipe filter up by name, so a write is refused up front
                    // when this document lacks any of them.
                    var missingFilters = want.Filters.Where(f => !filters.ContainsKey(f.Name)).Select(f => f.Name).ToList();
                    // Names from "level:" tokens that this document lacks; Substring(6) drops the
                    // prefix, so "level:Level 2" gives "Level 2".
                    var missingLevels = want.Range?.Where(x => x.Level.StartsWith("level:", StringComparison.Ordinal)
                        && !levels.ContainsKey(x.Level.Substring(6))).Select(x => x.Level.Substring(6)).Distinct().ToList()
                        ?? new List<string>();
                    // A missing template is always written; a differing one only when the payload
                    // asked for updates.
                    var needsWrite = status is "missing" || (status is "different" && update);
                    // Checked in this order, and only the first failing check sets the status;
                    // warning holds the names that were missing, joined by commas.
                    if (needsWrite && missingFilters.Count > 0)
                    { status = "noFilter"; warning = string.Join(", ", missingFilters); }
                    else if (needsWrite && missingLevels.Count > 0)
                    { status = "noLevel"; warning = string.Join(", ", missingLevels); }
                    else if (needsWrite && target is null && SourceView(doc, want.ViewType) is null)
                        status = "noSourceView";
                    else if (status != "typeMismatch")
                    {
                        // These Decode calls only gather the pattern names this document lacks
                        // into warnings; the decoded overrides are discarded.
                        foreach (var c in want.Cats.Values) Decode(c.Ovr, p, warnings);
                        foreach (var f in want.Filters) Decode(f.Ovr, p, warnings);
                        // A phase filter this document lacks is reported, and Write then leaves
                        // the template's phase filter unchanged.
                        if (want.Phase.Length > 0 && !phases.ContainsKey(want.Phase)) warnings.Add(want.Phase);
                        if (apply && needsWrite)
                        {
                            var tgt = target;
                            // Returns "created" or "updated" on success, or "failed" with the
                            // exception message placed in warning.
                            status = Sub(doc, () => Write(doc, tgt, want, cats, p, filters, levels, phases), target is null ? "created" : "updated", out warning);
                        }
                    }

                    // Only successful writes are counted, so preview always reports 0.
                    if (status == "created" || status == "updated") changed++;
                    rows.Add(Row(want.Name, status, diff, warnings.OrderBy(w => w).ToList(), warning));
                }
                // This commits even when some rows failed; their sub-transactions were already
                // rolled back. A commit that Revit rolls back wrote no template.
                if (txn is not null && txn.Commit() != TransactionStatus.Committed)
                    return Fail("vtApply", "failed", "Revit değişikliği geri aldı. / Revit rolled the change back.");
            }
            finally { txn?.Dispose(); }
        }
        catch (Exception e) { return Fail("vtApply", "failed", e.Message); }
        // The mode echoes whether a transaction was used.
        return "{\"type\":\"vtApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
            + ",\"document\":" + Json.Str(doc.Title) + ",\"changed\":" + changed.ToString(CultureInfo.InvariantCulture)
            + ",\"rows\":[" + string.Join(",", rows) + "]}";
    }

    /// <summary>A view of the wanted type, to template from when the file has none yet: its own
    /// template becomes the skeleton every setting below is then written over.</summary>
    private static View? SourceView(Document doc, string viewType)
        => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => !v.IsTemplate && v.ViewType.ToString() == viewType && SafeValid(v));

    /// <summary>
    /// A view whose check throws is simply not offered as a source.
    /// </summary>
    private static bool SafeValid(View v)
    {
        try { return v.IsViewValidForTemplateCreation(); } catch (Exception) { return false; }
    }

    /// <summary>Writes one recipe into its template (creating the template from a source view
    /// when it has none): every override, the category visibility flags and the constraint
    /// parameters follow the recipe, so a template that differs in a single category is fixed.</summary>
    private static void Write(Document doc, View? target, Recipe want,
        List<(Category Cat, string? Key)> cats, Patterns p, Dictionary<string, ElementId> filters,
        Dictionary<string, ElementId> levels, Dictionary<string, ElementId> phases)
    {
        var warnings = new HashSet<string>();
        // A new template is cut from a view of the wanted type and then named; everything below
        // overwrites what it inherited.
        if (target is null)
        {
            var src = SourceView(doc, want.ViewType) ?? throw new InvalidOperationException("Kaynak görünüm yok. / No source view.");
            target = src.CreateViewTemplate();
            target.Name = want.Name;
        }

        // The view properties below are guarded: a view type that does not carry one must not
        // fail the template as a whole.
        if (want.Scale > 0) Try(() => target.Scale = want.Scale);
        if (Enum.TryParse(want.Detail, out ViewDetailLevel dl)) Try(() => target.DetailLevel = dl);
        if (want.Discipline.Length > 0 && Enum.TryParse(want.Discipline, out ViewDiscipline disc))
            Try(() => { if (target.HasViewDiscipline()) target.Discipline = disc; });
        if (Enum.TryParse(want.Display, out DisplayStyle ds)) Try(() => target.DisplayStyle = ds);
        // A recipe without a phase filter clears the template's own.
        if (want.Phase.Length == 0)
            Try(() => target.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.Set(ElementId.InvalidElementId));
        else if (phases.TryGetValue(want.Phase, out var phaseId))
            Try(() => target.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.Set(phaseId));

        // Only plan templates take a range, and only when the recipe carries one.
        if (want.Range is not null && target is ViewPlan vp)
        {
            var range = vp.GetViewRange();
            // Bounded by both lengths, so a shorter range list sets only the planes it has.
            for (int i = 0; i < Planes.Length && i < want.Range.Count; i++)
            {
                var (lk, offset) = want.Range[i];
                // A level name not found falls back to the current level; Apply already refuses a
                // write whose named levels are missing.
                ElementId id = lk switch
                {
                    "above" => PlanViewRange.LevelAbove,
                    "below" => PlanViewRange.LevelBelow,
                    "unlimited" => PlanViewRange.Unlimited,
                    "current" => PlanViewRange.Current,
                    _ => lk.StartsWith("level:", StringComparison.Ordinal) && levels.TryGetValue(lk.Substring(6), out var lid) ? lid : PlanViewRange.Current,
                };
                range.SetLevelId(Planes[i], id);
                range.SetOffset(Planes[i], offset);
            }
            // Changes to the range object take effect only when it is set back on the view.
            vp.SetViewRange(range);
        }

        // A default override, used to clear a category or filter that has no recorded override.
        var blank = new OverrideGraphicSettings();
        // Every keyed category is brought to the recipe: one absent from it is made visible with
        // no overrides, so settings the target has and the recipe lacks are removed.
        foreach (var (cat, key) in cats)
        {
            // Unkeyed categories are never written, matching how they were skipped on reading.
            if (key is null) continue;
            try
            {
                if (!target.CanCategoryBeHidden(cat.Id)) continue;
                bool exists = want.Cats.TryGetValue(key, out var cv);
                bool hidden = exists && cv.Hidden;
                if (target.GetCategoryHidden(cat.Id) != hidden) target.SetCategoryHidden(cat.Id, hidden);
                string ovr = exists ? cv.Ovr : "";
                // Written only when the encoded text differs, using the same encoding the recipe
                // was read with.
                if (Encode(target.GetCategoryOverrides(cat.Id), p) != ovr)
                    target.SetCategoryOverrides(cat.Id, ovr.Length == 0 ? blank : Decode(ovr, p, warnings));
            }
            catch (Exception) { }
        }

        // Filters: brought to the recorded order by removing and re-adding in it.
        var ids = want.Filters.Select(f => filters[f.Name]).ToList();
        // When the order differs, every current filter is removed, which also drops filters the
        // recipe does not list, and the recipe's filters are added back in its order.
        var current = target.GetOrderedFilters().ToList();
        if (!current.SequenceEqual(ids))
        {
            foreach (var id in current) target.RemoveFilter(id);
            foreach (var id in ids) target.AddFilter(id);
        }
        // Visibility, enabled state and overrides are set for every recipe filter, whether or not
        // it was re-added.
        for (int i = 0; i < want.Filters.Count; i++)
        {
            var f = want.Filters[i];
            var id = ids[i];
            target.SetFilterVisibility(id, f.Visible);
            Try(() => target.SetIsFilterEnabled(id, f.Enabled));
            target.SetFilterOverrides(id, f.Ovr.Length == 0 ? blank : Decode(f.Ovr, p, warnings));
        }

        // Names that do not parse as a BuiltInParameter are dropped; the list replaces the
        // template's whole set of uncontrolled parameters.
        var controlled = new List<ElementId>();
        foreach (var name in want.Uncontrolled)
            if (Enum.TryParse(name, out BuiltInParameter bip)) controlled.Add(new ElementId(bip));
        Try(() => target.SetNonControlledTemplateParameterIds(controlled));
    }

    /// <summary>
    /// Swallows any exception, so one property a view cannot take does not stop the rest of Write.
    /// </summary>
    private static void Try(Action a) { try { a(); } catch (Exception) { } }

    // ---------------------------------------------------------- payload

    private static List<Recipe> Parse(string payload, out bool apply, out bool update)
    {
        // A bad number throws out of Parse, and Apply reports it as badPayload.
        static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        apply = false;
        update = false;
        var list = new List<Recipe>();
        Recipe? cur = null;
        // Each line holds tab-separated fields whose first field names the record: M mode, U
        // update flag, T a new template, then V range, C category, F filter and X uncontrolled
        // names for the latest T. V, C, F and X lines before any T are ignored, as are lines with
        // fewer than two fields and unknown record types.
        foreach (var line in payload.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "M":
                    // Any mode other than exactly "apply" means preview.
                    apply = f[1].Trim() == "apply";
                    break;
                case "U":
                    update = f[1].Trim() == "1";
                    break;
                case "T":
                    // Fields after the name are optional; a missing or unparseable scale becomes
                    // 0, which Write leaves unset.
                    cur = new Recipe
                    {
                        Name = f[1].Trim(),
                        ViewType = f.Length > 2 ? f[2].Trim() : "",
                        Scale = f.Length > 3 && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sc) ? sc : 0,
                        Detail = f.Length > 4 ? f[4].Trim() : "",
                        Discipline = f.Length > 5 ? f[5].Trim() : "",
                        Display = f.Length > 6 ? f[6].Trim() : "",
                        Phase = f.Length > 7 ? f[7].Trim() : "",
                    };
                    list.Add(cur);
                    break;
                case "V":
                    if (cur is null || f.Length < 9) continue;
                    cur.Range = new List<(string, double)>();
                    // Fields come in level and offset pairs in plane order: the top plane uses
                    // fields 1 and 2, the depth plane fields 7 and 8, hence the nine-field
                    // minimum.
                    for (int i = 0; i < 4; i++) cur.Range.Add((f[1 + i * 2].Trim(), D(f[2 + i * 2])));
                    break;
                case "C":
                    if (cur is null || f.Length < 3) continue;
                    // A repeated category key overwrites the earlier line.
                    cur.Cats[f[1].Trim()] = (f[2].Trim() == "1", f.Length > 3 ? f[3].Trim() : "");
                    break;
                case "F":
                    if (cur is null || f.Length < 4) continue;
                    cur.Filters.Add((f[1].Trim(), f[2].Trim() == "1", f[3].Trim() == "1", f.Length > 4 ? f[4].Trim() : ""));
                    break;
                case "X":
                    if (cur is null) continue;
                    // Empty entries between commas are dropped.
                    foreach (var x in f[1].Split(',', StringSplitOptions.RemoveEmptyEntries)) cur.Uncontrolled.Add(x.Trim());
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Runs one template's write in a SubTransaction inside the outer transaction: on an exception
    /// only that template's changes are rolled back, and the other rows keep theirs.
    /// </summary>
    private static string Sub(Document doc, Action write, string ok, out string error)
    {
        error = "";
        using SubTransaction st = new(doc);
        st.Start();
        try { write(); st.Commit(); return ok; }
        catch (Exception e) { st.RollBack(); error = e.Message; return "failed"; }
    }

    /// <summary>
    /// One result row per recipe, with the status, the differing parts, the sorted warnings and any
    /// message.
    /// </summary>
    private static string Row(string name, string status, List<string> diff, List<string> warnings, string message)
        => "{\"name\":" + Json.Str(name) + ",\"status\":" + Json.Str(status)
            + ",\"diff\":[" + string.Join(",", diff.Select(Json.Str)) + "]"
            + ",\"warnings\":[" + string.Join(",", warnings.Select(Json.Str)) + "]"
            + ",\"message\":" + Json.Str(message) + "}";

    /// <summary>
    /// The failure shape shared by both commands: ok false, a short reason code and a message.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
            + ",\"message\":" + Json.Str(message) + "}";
}
