using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Two-phase fill. <c>preview</c> changes nothing. <c>apply</c> writes, and revalidates every
/// element first: what the user reviewed may be stale.
/// One element's failure does not fail the batch.
/// </summary>
internal static class ParamWrite
{
    /// <summary>
    /// Payload lines are tab-separated. "M", mode sets apply only when mode is "apply". "V", id,
    /// name, value sets a value. "X", id, name clears it. Other lines are ignored, the last M line
    /// wins, and the default is preview.
    /// </summary>
    public static string Run(UIApplication ui, string? payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");

        bool apply = false;
        var rows = new List<Row>();
        foreach (var raw in (payload ?? "").Split('\n'))
        {
            // TrimEnd accepts CRLF line endings. Fields are trimmed, so leading or trailing spaces
            // are never written.
            var parts = raw.TrimEnd('\r').Split('\t');
            if (parts.Length >= 2 && parts[0] == "M") apply = parts[1] == "apply";
            else if (parts.Length >= 4 && parts[0] == "V") rows.Add(new Row { UniqueId = parts[1].Trim(), Name = parts[2].Trim(), Value = parts[3].Trim() });
            else if (parts.Length >= 3 && parts[0] == "X") rows.Add(new Row { UniqueId = parts[1].Trim(), Name = parts[2].Trim(), Value = "", Clear = true });
        }
        if (rows.Count == 0) return Fail("failed", "Yazılacak değer yok. / No values to write.");

        var units = doc.GetUnits();
        // Plan gives each row a status, and only "ready" rows are ever written.
        foreach (var r in rows) Plan(doc, units, r);

        // A type parameter is one value: two rows that set different values for the same type are
        // a contradiction, so neither is written.
        foreach (var dup in rows.Where(x => x.Level == "type" && x.Param is not null
                                            && (x.Status == "ready" || x.Status == "same"))
                                .GroupBy(x => x.Owner!.Id.Value.ToString(CultureInfo.InvariantCulture) + "\t" + x.Name))
        {
            if (dup.Select(x => x.Value).Distinct(StringComparer.Ordinal).Count() > 1)
                foreach (var x in dup) x.Status = "conflict";
        }

        int written = 0;
        // Preview, or a batch with nothing ready, never opens a transaction.
        if (apply && rows.Any(r => r.Status == "ready"))
        {
            using var tx = new Transaction(doc, "LanmeTo: parametre doldur");
            tx.Start();
            var doneTypes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rows.Where(x => x.Status == "ready"))
            {
                // The same type twice in one transaction is written once.
                var key = r.Level == "type" ? r.Owner!.Id.Value.ToString(CultureInfo.InvariantCulture) + "\t" + r.Name : "";
                // The later row for an already written type is reported as written but not
                // counted; after a failed write it tries again.
                if (key.Length > 0 && doneTypes.Contains(key)) { r.Status = "written"; continue; }
                try
                {
                    if (Set(r)) { r.Status = "written"; written++; doneTypes.Add(key); }
                    else { r.Status = "failed"; r.Message = "Revit değeri kabul etmedi. / Revit did not accept the value."; }
                }
                catch (Exception ex)
                {
                    r.Status = "failed";
                    r.Message = ex.Message;
                }
            }
            // Commits when at least one write succeeded, keeping those writes even though other
            // rows failed. Rolls back when none did. A commit that Revit rolls back wrote nothing.
            if (written == 0) tx.RollBack();
            else if (tx.Commit() != TransactionStatus.Committed)
                foreach (var r in rows.Where(x => x.Status == "written")) { r.Status = "failed"; r.Message = "Revit değişikliği geri aldı. / Revit rolled the change back."; }
        }

        var sb = new StringBuilder();
        // Status and level are appended unescaped; they only hold fixed words set in this class.
        sb.Append("{\"type\":\"paramWrite\",\"ok\":true,\"mode\":\"").Append(apply ? "apply" : "preview").Append("\",")
          .Append("\"document\":").Append(Json.Str(doc.Title)).Append(",\"rows\":[");
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"uniqueId\":").Append(Json.Str(r.UniqueId)).Append(",\"name\":").Append(Json.Str(r.Name))
              .Append(",\"value\":").Append(Json.Str(r.Value)).Append(",\"status\":\"").Append(r.Status).Append('"')
              .Append(",\"level\":\"").Append(r.Level).Append('"').Append(",\"message\":").Append(Json.Str(r.Message))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    private static void Plan(Document doc, Units units, Row r)
    {
        var element = doc.GetElement(r.UniqueId);
        if (element is null) { r.Status = "notFound"; return; }
        // An empty value on a V row is refused. Clearing needs an X row.
        if (r.Value.Length == 0 && !r.Clear) { r.Status = "badValue"; return; }

        // An instance parameter first; it wins where both exist.
        Element target = element;
        Parameter? p = element.LookupParameter(r.Name);
        r.Level = "instance";
        if (p is null)
        {
            // The type is consulted only when the instance has no parameter of that name.
            var t = IssueVerify.TypeOf(doc, element);
            var tp = t?.LookupParameter(r.Name);
            if (tp is not null && t is not null) { target = t; p = tp; r.Level = "type"; }
        }
        // Level is reset so the row reports no level.
        if (p is null) { r.Status = "noParameter"; r.Level = ""; return; }
        r.Param = p;
        r.Owner = target;
        if (p.IsReadOnly) { r.Status = "readOnly"; return; }

        // An element checked out by someone else cannot be modified; that case is reported early.
        if (doc.IsWorkshared)
        {
            CheckoutStatus cs;
            try { cs = WorksharingUtils.GetCheckoutStatus(doc, target.Id); }
            catch (Exception) { cs = CheckoutStatus.OwnedByCurrentUser; }
            if (cs == CheckoutStatus.OwnedByOtherUser) { r.Status = "owned"; return; }
        }

        if (r.Clear)
        {
            // Setting a string parameter to an empty string clears it. A number, integer or Yes/No
            // has no empty value: it is only cleared when the parameter hides its value when there
            // is none, otherwise the clear is refused rather than attempted.
            if (p.StorageType == StorageType.String)
                r.Status = string.IsNullOrEmpty(p.AsString()) ? "same" : "ready";
            else if (!p.HasValue) r.Status = "same";
            else r.Status = CanClear(doc, p) ? "ready" : "cannotClear";
            return;
        }

        switch (p.StorageType)
        {
            case StorageType.String:
                // An exact ordinal comparison. A null string counts as "".
                r.Status = (p.AsString() ?? "") == r.Value ? "same" : "ready";
                break;

            case StorageType.Integer:
                if (!ParseInteger(p, r.Value, out r.Integer)) { r.Status = "badValue"; break; }
                r.Status = p.HasValue && p.AsInteger() == r.Integer ? "same" : "ready";
                break;

            case StorageType.Double:
                // AsDouble is the internal number.
                ForgeTypeId dt;
                try { dt = p.Definition.GetDataType(); }
                catch (Exception) { dt = new ForgeTypeId(); }
                // A measurable value is parsed in the document's display units and converted to
                // internal units. For example, "3000" in a millimetre project becomes about 9.8425
                // feet.
                bool ok = UnitUtils.IsMeasurableSpec(dt)
                    ? UnitFormatUtils.TryParse(units, dt, r.Value, out r.Number)
                    : double.TryParse(r.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out r.Number);
                if (!ok) { r.Status = "badValue"; break; }
                // The 1e-9 tolerance is in internal units.
                r.Status = p.HasValue && Math.Abs(p.AsDouble() - r.Number) < 1e-9 ? "same" : "ready";
                break;

            default:
                // Other storage types, such as element ids, are never written.
                r.Status = "unsupported";
                break;
        }
    }

    private static bool ParseInteger(Parameter p, string text, out int value)
    {
        bool isYesNo = false;
        // If the data type cannot be read, the value is parsed as a plain integer.
        try { isYesNo = p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo; } catch (Exception) { }
        if (isYesNo)
        {
            // Yes/No accepts Turkish and English words as well as 1 and 0.
            var t = text.Trim().ToLowerInvariant();
            if (t is "1" or "evet" or "yes" or "true") { value = 1; return true; }
            if (t is "0" or "hayır" or "hayir" or "no" or "false") { value = 0; return true; }
            value = 0;
            return false;
        }
        return int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Whether a non-string parameter can be reset to no value: only a shared parameter whose
    /// definition hides it when it has no value.
    /// </summary>
    private static bool CanClear(Document doc, Parameter p)
    {
        // A shared parameter's definition element is found through the parameter's own id.
        try { return p.IsShared && doc.GetElement(p.Id) is SharedParameterElement sp && sp.ShouldHideWhenNoValue(); }
        catch (Exception) { return false; }
    }

    private static bool Set(Row r)
    {
        var p = r.Param!;
        // A string is cleared by writing "". Other storage types use ClearValue, which Plan only
        // allowed where CanClear holds.
        if (r.Clear) return p.StorageType == StorageType.String ? p.Set("") : p.ClearValue();
        switch (p.StorageType)
        {
            case StorageType.String: return p.Set(r.Value);
            case StorageType.Integer: return p.Set(r.Integer);
            case StorageType.Double: return p.Set(r.Number);
            default: return false;
        }
    }

    private static string Fail(string reason, string message) =>
        "{\"type\":\"paramWrite\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    private sealed class Row
    {
        public string UniqueId = "", Name = "", Value = "", Status = "", Level = "", Message = "";
        public Parameter? Param;
        public Element? Owner;
        public double Number;
        public int Integer;
        public bool Clear;
    }
}
