/*
 * Builds one JSON list of items the user can jump to in the active project (sheets, schedules,
 * views, placed rooms, levels, grids and link instances) and opens or selects the item the caller
 * picks from that list by its unique id. Index returns the whole list as a single string. Open
 * takes a uid from that list and either activates a view or selects and zooms to the element. Both
 * methods report failures as JSON objects with ok false and a fixed reason code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Hızlı arama: pafta, cetvel, görünüm, oda, seviye, aks ve bağlantılı
/// model bir arada. Liste tek seferde gelir.
/// </summary>
internal static class QuickSearch
{
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    public static string Index(UIApplication ui)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        // Family documents are rejected along with a missing document, so both methods act only on
        // project models.
        if (doc == null || doc.IsFamilyDocument)
            return Fail("quickIndex", "noDocument", NoModel);
        var sb = new System.Text.StringBuilder("{\"type\":\"quickIndex\",\"ok\":true,\"document\":")
            .Append(Json.Str(doc.Title)).Append(",\"items\":[");
        var first = true;
        // Appends one item object to the shared builder. The first flag puts commas only between
        // items. An item whose display name is blank is dropped before any comma is written, so it
        // cannot leave an empty slot in the array.
        void Add(string kind, Element e, string name, string detail)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"kind\":").Append(Json.Str(kind))
                .Append(",\"uid\":").Append(Json.Str(e.UniqueId))
                .Append(",\"name\":").Append(Json.Str(name))
                .Append(",\"detail\":").Append(Json.Str(detail)).Append('}');
        }
        try
        {
            // Sheets and schedules are View subclasses, so one collector pass sorts every
            // non-template view into sheet, schedule or plain view. A sheet is shown as number
            // then name, e.g. "A101 Ground Floor". Browser, internal and undefined view types are
            // left out, and a plain view's detail is its view type name.
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate) continue;
                if (v is ViewSheet sh) Add("sheet", sh, sh.SheetNumber + " " + sh.Name, "");
                else if (v is ViewSchedule sc)
                {
                    // Title block revision schedules and internal keynote schedules are not
                    // listed.
                    if (!sc.IsTitleblockRevisionSchedule && !sc.IsInternalKeynoteSchedule)
                        Add("schedule", sc, sc.Name, "");
                }
                else if (v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                    && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined)
                    Add("view", v, v.Name, v.ViewType.ToString());
            }
            // Yerleştirilmemiş odalar (konumu yok) listeye girmez.
            foreach (var r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>())
            {
                if (r.Location == null) continue;
                // A room numbered 101 with no name value gives "101 ", which Trim turns into
                // "101". The detail is the room's level name, or empty when it has no level.
                Add("room", r, (r.Number + " " + r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()).Trim(),
                    r.Level?.Name ?? "");
            }
            foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                Add("level", l, l.Name, "");
            foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                Add("grid", g, g.Name, "");
            foreach (var li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                Add("link", li, li.Name, "");
            // The array and object are closed only on success. An exception from any collector
            // discards the partial text and returns a failed result instead.
            return sb.Append("]}").ToString();
        }
        catch (Exception ex)
        {
            return Fail("quickIndex", "failed", ex.Message);
        }
    }

    public static string Open(UIApplication ui, string? uid)
    {
        var uidoc = ui.ActiveUIDocument;
        Document? doc = uidoc?.Document;
        if (uidoc == null || doc == null || doc.IsFamilyDocument)
            return Fail("quickOpen", "noDocument", NoModel);
        // A null uid is treated as empty and surrounding whitespace is removed before the
        // unique-id lookup. Anything that does not resolve to an element reports notFound.
        Element? el = doc.GetElement((uid ?? "").Trim());
        if (el == null)
            return Fail("quickOpen", "notFound",
                "Öğe modelde bulunamadı. / The item was not found in the model.");
        try
        {
            // Only non-template views are made active. A template view falls through to the
            // selection branch like any other element.
            if (el is View v && !v.IsTemplate)
            {
                uidoc.ActiveView = v;
                return "{\"type\":\"quickOpen\",\"ok\":true,\"opened\":\"view\"}";
            }
            uidoc.Selection.SetElementIds(new List<ElementId> { el.Id });
            // Zooming is best effort. If ShowElements throws, the selection made just above stays
            // and the call still reports success.
            try { uidoc.ShowElements(el.Id); } catch (Exception) { }
            return "{\"type\":\"quickOpen\",\"ok\":true,\"opened\":\"select\"}";
        }
        catch (Exception ex)
        {
            return Fail("quickOpen", "failed", ex.Message);
        }
    }

    /// <summary>
    /// The type and reason are inserted without escaping, while the message passes through
    /// Json.Str. The callers in this class pass only fixed codes for type and reason.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
