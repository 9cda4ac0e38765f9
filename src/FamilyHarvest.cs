using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// The family harvest: reads every loadable family of the model and ships the chosen ones as .rfa files
/// so the server can mine the hidden payload Revit keeps inside them (parameter formulas, types the
/// model never instantiated). Nothing is saved back to a Revit path: EditFamily's document is saved to
/// a throwaway temp file, read, and discarded.
/// </summary>
internal static class FamilyHarvest
{
    // A .rfa the server could not store anyway; refusing here saves base64 encoding of hundreds of MB.
    private const long MaxBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Lists every family with its category, in-place and editable flags, type count and instance
    /// count. If one family's details cannot be read, it keeps the defaults and is still listed.
    /// </summary>
    public static string List(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if(doc is null || doc.IsFamilyDocument) return Fail("familyList", null, "noDocument", "Açık bir proje ya da şablon yok. / No project or template is open.");

        var sb = new System.Text.StringBuilder();
        sb.Append("{\"type\":\"familyList\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"families\":[");
        var n = 0;

        // Instances per family, so the page can tell a family the model never uses from one in active
        // service. One pass over the instances instead of a filtered collector per family.
        var uses = new Dictionary<ElementId, int>();
        foreach(var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
        {
            try
            {
                var fam = fi.Symbol?.Family?.Id ?? ElementId.InvalidElementId;
                if(fam == ElementId.InvalidElementId) continue;
                // A family with no placed instance never gets an entry here and reports 0.
                uses[fam] = uses.TryGetValue(fam, out var c) ? c + 1 : 1;
            }
            catch { }
        }

        foreach(var family in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
        {
            var cat = "";
            var bic = "";
            var catType = "";
            var inPlace = false;
            var editable = false;
            var types = 0;
            try
            {
                var c = family.FamilyCategory;
                if(c is not null) { cat = c.Name ?? ""; catType = c.CategoryType.ToString(); bic = c.BuiltInCategory.ToString(); }
                inPlace = family.IsInPlace;
                // In-place families are reported as not editable, which matches the refusal in
                // Export.
                editable = family.IsEditable && !inPlace;
                types = family.GetFamilySymbolIds().Count;
            }
            catch { }

            // n counts the families written and puts a comma before every entry except the first.
            if(n++ > 0) sb.Append(',');
            sb.Append("{\"uniqueId\":").Append(Json.Str(family.UniqueId))
                .Append(",\"name\":").Append(Json.Str(IssueVerify.SafeName(family)))
                .Append(",\"category\":").Append(Json.Str(cat))
                .Append(",\"bic\":").Append(Json.Str(bic))
                .Append(",\"categoryType\":").Append(Json.Str(catType))
                .Append(",\"inPlace\":").Append(inPlace ? "true" : "false")
                .Append(",\"editable\":").Append(editable ? "true" : "false")
                .Append(",\"types\":").Append(types)
                .Append(",\"instances\":").Append(uses.TryGetValue(family.Id, out var u) ? u : 0)
                .Append('}');
        }
        sb.Append("]}");

        Log.Info("FamilyHarvest.List families=" + n);
        return sb.ToString();
    }

    public static string Export(UIApplication ui, string payload)
    {
        var uniqueId = (payload ?? "").Trim();
        var doc = ui.ActiveUIDocument?.Document;
        if(doc is null || doc.IsFamilyDocument) return Fail("familyExport", uniqueId, "noDocument", "Açık bir proje ya da şablon yok. / No project or template is open.");
        if(uniqueId.Length == 0) return Fail("familyExport", uniqueId, "failed", "Aile belirtilmedi. / No family given.");

        var family = doc.GetElement(uniqueId) as Family;
        if(family is null) return Fail("familyExport", uniqueId, "notFound", "Aile modelde bulunamadı. / The family is not in the model.");
        if(family.IsInPlace || !family.IsEditable)
            return Fail("familyExport", uniqueId, "notEditable", "Bu aile düzenlenemiyor (yerinde model ya da kilitli). / This family cannot be edited (in-place or locked).");

        // A fresh directory per call keeps two exports of same-named families from overwriting
        // each other's file. The finally block removes it on every path, including tooLarge.
        var dir = Path.Combine(Path.GetTempPath(), "LanmeTo", "families", Guid.NewGuid().ToString("N"));
        Document editing = null;
        try
        {
            Directory.CreateDirectory(dir);
            var fileName = SafeFileName(family.Name) + ".rfa";
            var path = Path.Combine(dir, fileName);

            editing = doc.EditFamily(family);
            editing.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            editing.Close(false);
            // Clearing the reference stops the finally block from closing the document a second
            // time. If SaveAs throws, the document is still open and finally closes it.
            editing = null;

            // The size is checked before the read. 50 MB is 52,428,800 bytes, and base64 grows
            // that by a third, to about 70 million characters.
            var length = new FileInfo(path).Length;
            if(length > MaxBytes)
                return Fail("familyExport", uniqueId, "tooLarge", "Dosya 50 MB'tan büyük. / The file is larger than 50 MB.");

            var data = File.ReadAllBytes(path);
            Log.Info("FamilyHarvest.Export ok size=" + length);
            return "{\"type\":\"familyExport\",\"ok\":true,\"uniqueId\":" + Json.Str(uniqueId)
                 + ",\"name\":" + Json.Str(family.Name) + ",\"fileName\":" + Json.Str(fileName)
                 + ",\"size\":" + length + ",\"data\":\"" + Convert.ToBase64String(data) + "\"}";
        }
        catch(Exception ex)
        {
            Log.Write("FamilyHarvest.Export", ex);
            return Fail("familyExport", uniqueId, "failed", ex.Message);
        }
        finally
        {
            // EditFamily opens the family as a hidden document; leaving it open would leak an in-memory
            // document per export. Close(false) never writes back to the original.
            try { editing?.Close(false); } catch { }
            try { if(Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    private static string SafeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and the result is trimmed; a name left empty becomes
        // "family". Example: "Door: 900/2100" becomes "Door_ 900_2100".
        var s = new string((name ?? "").Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray()).Trim();
        return s.Length == 0 ? "family" : s;
    }

    /// <summary>
    /// Type and reason are written without escaping, so callers pass only fixed identifiers.
    /// uniqueId is left out when it is null, as List does.
    /// </summary>
    private static string Fail(string type, string uniqueId, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false" + (uniqueId is not null ? ",\"uniqueId\":" + Json.Str(uniqueId) : "")
         + ",\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
