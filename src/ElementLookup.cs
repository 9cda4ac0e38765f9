using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace LanmeTo.Revit;

/// <summary>
/// Díğer hesap ögelerini Revit modelindeki ögelerle eşleştirme işlemi.
/// Tercih edilen özelliği IFC Guid.
/// </summary>
internal static class ElementLookup
{
    // One parameter query over a thousand ids is still one pass over the model; keeping the batches
    // small keeps a single failing rule from poisoning the whole answer.
    private const int Chunk = 100;

    // Ceiling for the export-id scan; the scan time is reported in the log.
    private const long MaxScanMs = 15000;

    /// <summary>
    /// Returns null for an empty id, an unknown id or any exception from the lookup.
    /// </summary>
    public static Element ByUniqueId(Document doc, string uniqueId)
    {
        if(string.IsNullOrEmpty(uniqueId)) return null;
        try { return doc.GetElement(uniqueId); }
        catch { return null; }
    }

    /// <summary>
    /// Maps IfcGuids to the elements that export them. Unknown ids are simply missing from the result:
    /// a fixed grid carries none and must stay unmatched rather than match by position.
    /// </summary>
    public static Dictionary<string, Element> ByGlobalIds(Document doc, IEnumerable<string> globalIds)
    {
        var found = new Dictionary<string, Element>(StringComparer.Ordinal);
        var wanted = new List<string>();
        var unique = new HashSet<string>(StringComparer.Ordinal);
        // Ids that fail IfcGuid.IsValid, and repeats, are dropped before any query, so the logged
        // counts are of distinct valid ids.
        foreach(var id in globalIds) if(IfcGuid.IsValid(id) && unique.Add(id)) wanted.Add(id);
        if(wanted.Count == 0) return found;

        var timer = Stopwatch.StartNew();
        FromParameter(doc, wanted, found);
        var parameterHit = found.Count;
        var parameterMs = timer.ElapsedMilliseconds;

        // Only ids the parameter pass missed go on to the scan. Example: with 5 wanted and 3 found
        // by parameter, 2 are scanned for, and the log's exportId is found minus 3.
        var rest = wanted.Where(id => !found.ContainsKey(id)).ToList();
        var scanned = 0;
        var scanCut = false;
        if(rest.Count > 0) scanned = FromExportId(doc, rest, found, out scanCut);

        Log.Info("Issue: globalId wanted=" + wanted.Count
            + " parameter=" + parameterHit
            + " exportId=" + (found.Count - parameterHit)
            + " missing=" + (wanted.Count - found.Count)
            + " parameterMs=" + parameterMs
            + (rest.Count > 0 ? " scanned=" + scanned + " scanMs=" + (timer.ElapsedMilliseconds - parameterMs) : " scan=skipped")
            + (scanCut ? " scan=cut" : ""));
        return found;
    }

    // One pass: the guid is an instance parameter, so every distinct value is found in one rule tree
    // instead of 23.000 id lookups against 74.000 element headers.
    private static void FromParameter(Document doc, List<string> wanted, Dictionary<string, Element> found)
    {
        var parameter = new ElementId(BuiltInParameter.IFC_GUID);
        for(var i = 0; i < wanted.Count; i += Chunk)
        {
            var batch = wanted.Skip(i).Take(Chunk).ToList();
            var set = new HashSet<string>(batch, StringComparer.Ordinal);
            var filters = batch.Select(g => (ElementFilter)new ElementParameterFilter(
                ParameterFilterRuleFactory.CreateEqualsRule(parameter, g))).ToList();
            // A single rule is used as is; otherwise the batch's rules are ORed.
            var any = filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters);

            var hits = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
            foreach(var e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(any))
            {
                string guid;
                try { guid = e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString(); }
                catch { continue; }
                // The ordinal set check keeps only values that exactly equal one of this batch's
                // ids.
                if(guid is null || !set.Contains(guid)) continue;
                if(!hits.TryGetValue(guid, out var list)) hits[guid] = list = new List<Element>();
                list.Add(e);
            }

            foreach(var hit in hits) found[hit.Key] = Pick(doc, hit.Key, hit.Value);
        }
    }

    /// <summary>
    /// Chooses one element when several carry the same guid; a single hit is returned unchanged.
    /// </summary>
    private static Element Pick(Document doc, string globalId, List<Element> list)
    {
        if(list.Count == 1) return list[0];
        Log.Info("Issue: globalId shared by " + list.Count.ToString(CultureInfo.InvariantCulture) + " elements");

        // Revit does not enforce uniqueness, so one guid can have several hits. The element whose export
        // id is the guid is the one that was exported; otherwise the lowest id keeps the choice stable.
        foreach(var e in list)
        {
            try
            {
                if(IfcGuid.Compress(ExportUtils.GetExportId(doc, e.Id)) == globalId) return e;
            }
            catch { }
        }
        return list.OrderBy(e => e.Id.Value).First();
    }

    // The parameter query is O(instances * ids); the export id is an O(id) read per element, so when the
    // guid is known but its parameter did not match, the cheap direction is over the elements.
    private static int FromExportId(Document doc, List<string> rest, Dictionary<string, Element> found, out bool cut)
    {
        cut = false;
        var set = new HashSet<string>(rest, StringComparer.Ordinal);
        var categories = ModelCategories(doc);
        // With no model categories the multicategory filter has nothing to pass, so the scan is
        // skipped.
        if(categories.Count == 0) return 0;

        var timer = Stopwatch.StartNew();
        var n = 0;
        foreach(var id in new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .WhereElementIsViewIndependent()
            .WherePasses(new ElementMulticategoryFilter(categories))
            .ToElementIds())
        {
            n++;
            string guid;
            try { guid = IfcGuid.Compress(ExportUtils.GetExportId(doc, id)); }
            catch { continue; }
            // Remove rather than Contains: each guid is claimed by the first element that exports
            // it, and the loop ends once all are found.
            if(set.Remove(guid))
            {
                var e = doc.GetElement(id);
                if(e is not null) found[guid] = e;
                if(set.Count == 0) break;
            }
            // The clock is read once every 1024 elements to keep it off the per-element path, so
            // the scan can run up to 1023 elements past MaxScanMs before it stops with cut set.
            if((n & 1023) == 0 && timer.ElapsedMilliseconds > MaxScanMs) { cut = true; break; }
        }
        // The count includes elements whose export id could not be read.
        return n;
    }

    // Model categories only; annotation and internal categories are left out.
    // Document.Settings.Categories is the documented category collection.
    private static List<ElementId> ModelCategories(Document doc)
    {
        var ids = new List<ElementId>();
        foreach(Category category in doc.Settings.Categories)
        {
            if(category is null) continue;
            // A category that throws on CategoryType is left out rather than failing the whole
            // list.
            try { if(category.CategoryType == CategoryType.Model) ids.Add(category.Id); }
            catch { }
        }
        return ids;
    }
}
