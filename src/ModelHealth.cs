/*
 * Builds one JSON object that summarizes the health of the active Revit project model. It covers
 * warnings grouped by description, purgeable elements by category, and counts of families, CAD
 * imports, groups, rooms, views, schedules, unpinned datums, links, worksets and elements,
 * followed by the elapsed time. Run appends every key in a fixed order into one StringBuilder.
 * Each measurement is isolated: a failing query is logged and written as JSON null rather than
 * aborting the report, either through the Try helper or through a local try block whose nullable
 * locals stay null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>Model sağlığı özeti: uyarı sınıfları ve anlık ölçümler.</summary>
internal static class ModelHealth
{
    // Uyarı metnine göre gruplayınca kuyruk dosya ölçüsüne göre kabarır; tekil liste ölçeklenmez.
    private const int MaxWarningTypes = 25;
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// Returns early with status "noDocument" when there is no active UI document or it is a family
    /// document; otherwise every key below is always written, with null standing for a failed
    /// measurement.
    /// </summary>
    public static string Run(UIApplication ui)
    {
        var sw = Stopwatch.StartNew();
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
            return "{\"type\":\"modelHealth\",\"status\":\"noDocument\",\"message\":" + Json.Str(NoModel) + "}";

        var sb = new StringBuilder("{\"type\":\"modelHealth\",\"status\":\"ok\"");
        sb.Append(",\"document\":").Append(Json.Str(doc.Title));
        sb.Append(",\"central\":").Append(Json.Str(SyncLog.CentralName(doc)));
        // FileBytes yields null for cloud models, unsaved documents and missing files, and Try
        // turns any exception into null as well.
        sb.Append(",\"fileBytes\":").Append(Num(Try(() => FileBytes(doc))));

        IList<FailureMessage>? warnings = null;
        try { warnings = doc.GetWarnings(); } catch (Exception ex) { Log.Write("ModelHealth warnings", ex); }
        // A null count means GetWarnings threw, which keeps a failure distinguishable from a model
        // with 0 warnings.
        sb.Append(",\"warnings\":").Append(warnings == null ? "null" : warnings.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"warningTypes\":[");
        if (warnings != null)
        {
            // Groups by trimmed description text, so every warning whose text cannot be read falls
            // into a single "" group; sorts by count descending with ordinal text as tie-breaker,
            // e.g. counts 12, 12 and 3 give the two 12s in ordinal text order and then the 3, and
            // keeps at most 25.
            var types = warnings.GroupBy(w => SafeText(w))
                .Select(g => new { Text = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count).ThenBy(g => g.Text, StringComparer.Ordinal)
                .Take(MaxWarningTypes);
            sb.Append(string.Join(",", types.Select(g =>
                "{\"text\":" + Json.Str(g.Text) + ",\"count\":" + g.Count.ToString(CultureInfo.InvariantCulture) + "}")));
        }
        // The bracket pair is written even when warnings is null, so warningTypes is always an
        // array and is empty on failure.
        sb.Append("]");

        // In-place and loadable families are counted by two separate collector queries, so one can
        // be null while the other has a value.
        sb.Append(",\"inPlaceFamilies\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Count(f => f.IsInPlace))));
        sb.Append(",\"loadableFamilies\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Count(f => !f.IsInPlace))));

        // Purge Unused öncesi sayı.
        ISet<ElementId>? unused = null;
        try { unused = doc.GetUnusedElements(new HashSet<ElementId>()); } catch (Exception ex) { Log.Write("ModelHealth purge", ex); }
        // The total is written before the per-category breakdown, and both stay absent-as-null or
        // empty together when GetUnusedElements throws.
        sb.Append(",\"purgeable\":").Append(Num(unused == null ? (long?)null : unused.Count));
        sb.Append(",\"purgeableByType\":[");
        if (unused != null)
        {
            var byCat = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var uid in unused)
            {
                // Each unused id is labelled by its category name, then by the element's .NET type
                // name, and finally "?" when the element is missing, the name is blank or the
                // lookup throws.
                string name;
                try
                {
                    var el = doc.GetElement(uid);
                    name = el?.Category?.Name ?? el?.GetType().Name ?? "";
                }
                catch (Exception) { name = ""; }
                if (name.Length == 0)
                    name = "?";
                // TryGetValue leaves c at 0 for a new key, so the first occurrence stores 1.
                byCat.TryGetValue(name, out var c);
                byCat[name] = c + 1;
            }
            // Keeps the 15 largest categories; ties keep dictionary enumeration order rather than
            // an ordinal text order as in warningTypes.
            sb.Append(string.Join(",", byCat.OrderByDescending(kv => kv.Value).Take(15)
                .Select(kv => "{\"name\":" + Json.Str(kv.Key) + ",\"count\":" + kv.Value.ToString(CultureInfo.InvariantCulture) + "}")));
        }
        sb.Append("]");

        // İçe aktarılmış (link değil) CAD — gizlendiği yerlerden de sayılabilsin diye görünüm sınırı yok.
        sb.Append(",\"importedCad\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Count(i => !i.IsLinked))));
        sb.Append(",\"linkedCad\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Count(i => i.IsLinked))));
        // cadIn3d counts every ImportInstance that is not view-specific, whether it is imported or
        // linked.
        sb.Append(",\"cadIn3d\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Count(i => !i.ViewSpecific))));
        sb.Append(",\"imageTypes\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(ImageType)).GetElementCount())));

        sb.Append(",\"designOptions\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).GetElementCount())));
        // Detail and model groups are each split into placed instances (non-element-type) and
        // group types.
        sb.Append(",\"detailGroups\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSDetailGroups).WhereElementIsNotElementType().GetElementCount())));
        sb.Append(",\"detailGroupTypes\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSDetailGroups).WhereElementIsElementType().GetElementCount())));
        sb.Append(",\"modelGroups\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsNotElementType().GetElementCount())));
        sb.Append(",\"modelGroupTypes\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsElementType().GetElementCount())));

        long? unplacedRooms = null, notEnclosed = null, roomsTotal = null;
        try
        {
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().ToList();
            roomsTotal = rooms.Count;
            // Unplaced rooms have no Location; not-enclosed rooms are placed but report an area of
            // zero or less.
            unplacedRooms = rooms.Count(r => r.Location == null);
            notEnclosed = rooms.Count(r => r.Location != null && r.Area <= 0);
        }
        catch (Exception ex) { Log.Write("ModelHealth rooms", ex); }
        sb.Append(",\"rooms\":").Append(Num(roomsTotal));
        sb.Append(",\"roomsUnplaced\":").Append(Num(unplacedRooms));
        sb.Append(",\"roomsNotEnclosed\":").Append(Num(notEnclosed));

        long? viewsTotal = null, viewsNotOnSheets = null, templates = null, unusedTemplates = null, sheetsTotal = null;
        try
        {
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            // Placeholder sheets are excluded from the sheet count.
            sheetsTotal = views.Count(v => v is ViewSheet s && !s.IsPlaceholder);
            templates = views.Count(v => v.IsTemplate);
            // A template counts as used only when some non-template view points to it through
            // ViewTemplateId.
            var usedTemplates = new HashSet<long>(views.Where(v => !v.IsTemplate && v.ViewTemplateId != ElementId.InvalidElementId).Select(v => v.ViewTemplateId.Value));
            unusedTemplates = views.Count(v => v.IsTemplate && !usedTemplates.Contains(v.Id.Value));
            // A view counts as on a sheet when any Viewport references it; e.g. three floor plans
            // with viewports for two of them give views 3 and viewsNotOnSheets 1.
            var placed = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(vp => vp.ViewId.Value));
            // Only Placeable view types enter views and viewsNotOnSheets, so schedules, sheets and
            // legends are outside both numbers.
            var placeable = views.Where(v => !v.IsTemplate && Placeable(v.ViewType)).ToList();
            viewsTotal = placeable.Count;
            viewsNotOnSheets = placeable.Count(v => !placed.Contains(v.Id.Value));
        }
        catch (Exception ex) { Log.Write("ModelHealth views", ex); }
        sb.Append(",\"views\":").Append(Num(viewsTotal));
        sb.Append(",\"viewsNotOnSheets\":").Append(Num(viewsNotOnSheets));
        sb.Append(",\"viewTemplates\":").Append(Num(templates));
        sb.Append(",\"unusedViewTemplates\":").Append(Num(unusedTemplates));
        sb.Append(",\"sheets\":").Append(Num(sheetsTotal));

        long? viewsWithoutTemplate = null, dependentViews = null, schedulesTotal = null, schedulesNotOnSheets = null;
        var templateCount = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            // Makes a second pass over the non-template views to count dependents, views lacking a
            // template, and template usage by name.
            var nonTemplates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            long noTemplate = 0, dependentTotal = 0;
            foreach (var v in nonTemplates)
            {
                ElementId primary = ElementId.InvalidElementId;
                try
                {
                    primary = v.GetPrimaryViewId();
                }
                catch (Exception) { } // bazı görünüm türlerinde primary yok
                // A view whose GetPrimaryViewId throws is treated as not dependent.
                bool isDependent = primary != ElementId.InvalidElementId;
                if (isDependent) dependentTotal++;
                // Dependent views are counted for every view type, but the template statistics
                // consider only Templated types.
                if (!Templated(v.ViewType)) continue;
                if (v.ViewTemplateId == ElementId.InvalidElementId)
                {
                    // Dependent views without a template are not counted in viewsWithoutTemplate.
                    if (!isDependent) noTemplate++;
                }
                else
                {
                    var tn = (doc.GetElement(v.ViewTemplateId) as View)?.Name ?? "";
                    // Templates whose name cannot be resolved are skipped, and templates sharing a
                    // name are merged into one entry.
                    if (tn.Length == 0) continue;
                    templateCount.TryGetValue(tn, out var c);
                    templateCount[tn] = c + 1;
                }
            }
            viewsWithoutTemplate = noTemplate;
            dependentViews = dependentTotal;
            var placedSchedules = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Select(s => s.ScheduleId.Value));
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule).ToList();
            schedulesTotal = schedules.Count;
            // A schedule is on a sheet when any ScheduleSheetInstance references it.
            schedulesNotOnSheets = schedules.Count(s => !placedSchedules.Contains(s.Id.Value));
        }
        catch (Exception ex) { Log.Write("ModelHealth view hygiene", ex); }
        sb.Append(",\"viewsWithoutTemplate\":").Append(Num(viewsWithoutTemplate));
        sb.Append(",\"dependentViews\":").Append(Num(dependentViews));
        sb.Append(",\"schedules\":").Append(Num(schedulesTotal));
        sb.Append(",\"schedulesNotOnSheets\":").Append(Num(schedulesNotOnSheets));
        sb.Append(",\"templatesInUse\":[");
        // templatesInUse has no cap; if the loop threw, the entries already tallied are still
        // written.
        sb.Append(string.Join(",", templateCount.OrderByDescending(kv => kv.Value).Select(kv =>
            "{\"name\":" + Json.Str(kv.Key) + ",\"views\":" + kv.Value.ToString(CultureInfo.InvariantCulture) + "}")));
        sb.Append("]");

        // Levels, grids and link instances are counted where Element.Pinned is false.
        sb.Append(",\"unpinnedLevels\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(Level)).Count(e => !e.Pinned))));
        sb.Append(",\"unpinnedGrids\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(Grid)).Count(e => !e.Pinned))));
        sb.Append(",\"unpinnedLinks\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Count(e => !e.Pinned))));

        long? revitLinksTotal = null, revitLinksUnloaded = null;
        try
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList();
            revitLinksTotal = types.Count;
            // Each link type is checked with RevitLinkType.IsLoaded, so the unloaded count is at
            // most revitLinks.
            revitLinksUnloaded = types.Count(t => !RevitLinkType.IsLoaded(doc, t.Id));
        }
        catch (Exception ex) { Log.Write("ModelHealth links", ex); }
        sb.Append(",\"revitLinks\":").Append(Num(revitLinksTotal));
        sb.Append(",\"revitLinksUnloaded\":").Append(Num(revitLinksUnloaded));
        // Non-workshared documents get null without querying; otherwise only user worksets are
        // counted.
        sb.Append(",\"worksets\":").Append(Num(doc.IsWorkshared ? Try(() => (long)new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().Count) : null));
        // Counts every non-type element in the document.
        sb.Append(",\"elements\":").Append(Num(Try(() => (long)new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount())));
        // The reported ms is read before the closing brace, and the log line reads the stopwatch
        // again, so it can show a slightly larger value.
        sb.Append(",\"ms\":").Append(sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
        sb.Append("}");
        Log.Info($"ModelHealth {sw.ElapsedMilliseconds} ms");
        return sb.ToString();
    }

    /// <summary>
    /// View types that can be placed on sheets for the purposes of this report; compared with
    /// Templated it adds DraftingView, Rendering and Walkthrough.
    /// </summary>
    private static bool Placeable(ViewType t) =>
        t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.AreaPlan || t == ViewType.EngineeringPlan
        || t == ViewType.Section || t == ViewType.Elevation || t == ViewType.ThreeD || t == ViewType.Detail
        || t == ViewType.DraftingView || t == ViewType.Rendering || t == ViewType.Walkthrough;

    /// <summary>Görünüm şablonu taşıması beklenen görünüm türleri: plan/kesit/cephe/3B/detay.</summary>
    private static bool Templated(ViewType t) =>
        t == ViewType.FloorPlan || t == ViewType.CeilingPlan || t == ViewType.AreaPlan || t == ViewType.EngineeringPlan
        || t == ViewType.Section || t == ViewType.Elevation || t == ViewType.ThreeD
        || t == ViewType.Detail;

    /// <summary>
    /// Measures the local file only; cloud paths and empty PathName return null without touching
    /// the file system.
    /// </summary>
    private static long? FileBytes(Document doc)
    {
        if (doc.IsModelInCloud || string.IsNullOrEmpty(doc.PathName)) return null;
        var fi = new FileInfo(doc.PathName);
        return fi.Exists ? fi.Length : null;
    }

    /// <summary>
    /// Null or throwing descriptions become "", and trimming makes texts that differ only in
    /// surrounding whitespace group together.
    /// </summary>
    private static string SafeText(FailureMessage w)
    {
        try { return (w.GetDescriptionText() ?? "").Trim(); } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Wraps one measurement so that an exception is logged under a common tag and becomes null
    /// instead of propagating out of Run.
    /// </summary>
    private static long? Try(Func<long?> f)
    {
        try { return f(); } catch (Exception ex) { Log.Write("ModelHealth", ex); return null; }
    }

    private static long IdValue(ElementId id) => id.Value;
    /// <summary>
    /// Formats with invariant culture so locale settings cannot change the digits, and maps null to
    /// the JSON literal null.
    /// </summary>
    private static string Num(long? n) => n == null ? "null" : n.Value.ToString(CultureInfo.InvariantCulture);
}
