using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Modeldeki çizelgeler ve bir çizelgenin hücre metinleri; sayfa bunları Excel'e ya da
/// table-view'e taşır. Hiçbir şey yazılmaz.
/// </summary>
internal static class ScheduleExport
{
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// The schedules a person reads, sorted by name: templates, title-block revision schedules and
    /// internal keynote schedules are left out, as QuickSearch and ModelHealth leave them out.
    /// </summary>
    public static string List(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) return Fail("scheduleList", "noDocument", NoModel);

        var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .Where(Readable)
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var sb = new StringBuilder();
        sb.Append("{\"type\":\"scheduleList\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"schedules\":[");
        for (var i = 0; i < schedules.Count; i++)
        {
            var s = schedules[i];
            // A multi-category schedule has no category and reports "".
            string category = "";
            try { category = Category.GetCategory(doc, s.Definition.CategoryId)?.Name ?? ""; }
            catch (Exception) { }
            if (i > 0) sb.Append(',');
            sb.Append("{\"uniqueId\":").Append(Json.Str(s.UniqueId))
              .Append(",\"name\":").Append(Json.Str(s.Name))
              .Append(",\"category\":").Append(Json.Str(category))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Payload: the schedule's UniqueId. The reply holds the body's cell texts row by row; the body
    /// starts with the column headings.
    /// </summary>
    public static string Read(UIApplication ui, string? payload)
    {
        var uniqueId = (payload ?? "").Trim();
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) return Fail("scheduleRead", "noDocument", NoModel);
        if (uniqueId.Length == 0) return Fail("scheduleRead", "failed", "Çizelge belirtilmedi. / No schedule given.");
        if (doc.GetElement(uniqueId) is not ViewSchedule vs || !Readable(vs))
            return Fail("scheduleRead", "notFound", "Çizelge modelde bulunamadı. / The schedule is not in the model.");

        var sb = new StringBuilder();
        try
        {
            var body = vs.GetTableData().GetSectionData(SectionType.Body);
            sb.Append("{\"type\":\"scheduleRead\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
              .Append(",\"uniqueId\":").Append(Json.Str(vs.UniqueId))
              .Append(",\"name\":").Append(Json.Str(vs.Name))
              .Append(",\"columns\":").Append(body.NumberOfColumns.ToString(CultureInfo.InvariantCulture))
              .Append(",\"rows\":[");
            for (var r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
            {
                if (r > body.FirstRowNumber) sb.Append(',');
                sb.Append('[');
                for (var c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                {
                    if (c > body.FirstColumnNumber) sb.Append(',');
                    sb.Append(Json.Str(vs.GetCellText(SectionType.Body, r, c)));
                }
                sb.Append(']');
            }
            sb.Append("]}");
        }
        catch (Exception ex)
        {
            return Fail("scheduleRead", "failed", ex.Message);
        }
        return sb.ToString();
    }

    private static bool Readable(ViewSchedule s) =>
        !s.IsTemplate && !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule;

    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
