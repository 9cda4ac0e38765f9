/*
 * Reports each title block type of the active project model as JSON: family and type name, unique
 * id, sheet size in millimetres and the count of placed title blocks of that type. Placed
 * instances are grouped by type id once. Types are then walked in family-then-type name order and
 * looked up in that grouping. Any exception while reading produces an ok:false answer with reason
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

internal static class TitleBlockStandard
{
    // Revit lengths are internal feet.
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Lists every title block type of the open model with its sheet size (from a sample of its
    /// instances — all instances of a type share the size) and how many sheets use it. Read-only.
    /// </summary>
    public static string Read(UIApplication ui)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return "{\"type\":\"tbRead\",\"ok\":false,\"reason\":\"noDocument\",\"message\":" + Json.Str("Açık bir proje modeli yok. / No project model is open.") + "}";
        }

        try
        {
            // Grouping by type id lets each type find its instances with one lookup instead of one
            // collector per type.
            var instances = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements()
                .GroupBy(e => e.GetTypeId())
                .ToDictionary(g => g.Key, g => g.ToList());
            var sb = new StringBuilder("{\"type\":\"tbRead\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"titleBlocks\":[");
            var first = true;
            foreach (FamilySymbol type in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_TitleBlocks)
                         .WhereElementIsElementType()
                         .Cast<FamilySymbol>()
                         .OrderBy(x => x.FamilyName, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A type with no placed instances has no entry, so used stays null and the type
                // reports 0 by 0 mm and used 0.
                instances.TryGetValue(type.Id, out List<Element>? used);
                double width = 0;
                double height = 0;
                Element? sample = used?.FirstOrDefault();
                if (sample is not null)
                {
                    // A missing parameter yields 0 rather than an error. Values are in feet, so a
                    // width of 2.7592 ft times 304.8 rounds to 841 mm.
                    width = sample.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                    height = sample.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                }

                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                sb.Append("{\"family\":").Append(Json.Str(type.FamilyName)).Append(",\"type\":").Append(Json.Str(type.Name))
                    .Append(",\"uid\":").Append(Json.Str(type.UniqueId))
                    .Append(",\"widthMm\":").Append(Math.Round(width * MmPerFoot).ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(",\"heightMm\":").Append(Math.Round(height * MmPerFoot).ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(",\"used\":").Append((used?.Count ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append('}');
            }

            return sb.Append("]}").ToString();
        }
        catch (Exception e)
        {
            return "{\"type\":\"tbRead\",\"ok\":false,\"reason\":\"failed\",\"message\":" + Json.Str(e.Message) + "}";
        }
    }

}
