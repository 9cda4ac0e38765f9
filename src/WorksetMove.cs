/*
 * Moves elements of chosen categories from one user workset to another, driven by a tab-separated
 * payload, and returns a JSON report with one entry per request row. Run parses the mode and rows,
 * Plan fills each Row with counts and the elements that can move, and in apply mode one
 * transaction sets each element's workset parameter. Preview mode stops after planning, so the
 * report shows what would move. Each Row is shared state that Plan, the apply loop and the report
 * builder all update or read in turn.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text;

namespace LanmeTo.Revit;

internal static class WorksetMove
{
    /// <summary>
    /// One "T" payload line together with its planning counters, its status and the elements Plan
    /// found movable.
    /// </summary>
    private sealed class Row
    {
        public Autodesk.Revit.DB.WorksetId Target;
        public int Total, Movable, Owned, ReadOnly, Moved, Failed;
        public string Category = "", From = "", To = "";
        public string Status = "", Message = "";
        public readonly List<Autodesk.Revit.DB.Element> Elements = new();
    }
    public static string Run(UIApplication ui, string? payload)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");
        if (!doc.IsWorkshared) return Fail("notWorkshared", "Model paylaşımlı (workshared) değil. / The model is not workshared.");

        bool apply = false; var rows = new List<Row>();
        // "M\tapply" selects apply and any other M value selects preview, with the last M line
        // winning; "T\tcategory\tfrom\tto" adds a row; other lines are ignored. From is not
        // trimmed, so it must match the workset name exactly.
        foreach (string line in (payload ?? "").Split('\n'))
        {
            string[] f = line.TrimEnd('\r').Split('\t');
            if (f.Length >= 2 && f[0] == "M") apply = f[1] == "apply";
            else if (f.Length >= 4 && f[0] == "T")
                rows.Add(new Row { Category = f[1].Trim(), From = f[2], To = f[3].Trim() });
        }
        if (rows.Count == 0) return Fail("failed", "Taşınacak satır yok. / No rows to move.");

        // Only user worksets can be targets, and Plan matches their names exactly, case included.
        var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList();
        WorksetTable table = doc.GetWorksetTable();

        foreach (Row r in rows) Plan(doc, table, worksets, r);

        if (apply)
        {
            // No transaction is opened when no row has anything to move.
            if (rows.Any(r => r.Status == "ready"))
            {
                using var t = new Transaction(doc, "LanmeTo: worksete taşı");
                t.Start();
                foreach (Row r in rows.Where(x => x.Status == "ready"))
                {
                    foreach (Element e in r.Elements)
                    {
                        try
                        {
                            Parameter? prm = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                            // A missing, read-only or rejected Set counts as a failure rather than
                            // throwing.
                            if (prm is not null && !prm.IsReadOnly && prm.Set(r.Target.IntegerValue)) r.Moved++;
                            else r.Failed++;
                        }
                        catch (Exception ex)
                        {
                            r.Failed++;
                            if (r.Message.Length == 0) r.Message = ex.Message;
                        }
                    }
                    // Rows become "moved" even when every element failed; the moved and failed
                    // counts tell the outcome.
                    r.Status = "moved";
                }
                // Commits only if at least one element moved across all rows; otherwise the
                // rollback undoes everything, although the report still shows those rows as
                // "moved".
                if (rows.Sum(x => x.Moved) > 0) t.Commit(); else t.RollBack();
            }
        }

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"worksetMove\",\"ok\":true,\"mode\":\"").Append(apply ? "apply" : "preview")
          .Append("\",\"document\":").Append(Json.Str(doc.Title)).Append(",\"rows\":[");
        for (int i = 0; i < rows.Count; i++)
        {
            Row r = rows[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"category\":").Append(Json.Str(r.Category))
              .Append(",\"from\":").Append(Json.Str(r.From))
              .Append(",\"to\":").Append(Json.Str(r.To))
              .Append(",\"status\":\"").Append(r.Status).Append('"')
              .Append(",\"total\":").Append(r.Total)
              .Append(",\"movable\":").Append(r.Movable)
              .Append(",\"owned\":").Append(r.Owned)
              .Append(",\"readOnly\":").Append(r.ReadOnly)
              .Append(",\"moved\":").Append(r.Moved)
              .Append(",\"failed\":").Append(r.Failed)
              .Append(",\"message\":").Append(Json.Str(r.Message)).Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Resolves the row's category and target workset, then records every matching non-type element
    /// that is currently in the From workset.
    /// </summary>
    private static void Plan(Document doc, WorksetTable table, List<Workset> worksets, Row r)
    {
        if (!ScanCategory.TryParse(r.Category, out var bic, out var wk))
        {
            r.Status = "unknownCategory";
            return;
        }
        Workset? target = worksets.FirstOrDefault(w => w.Name == r.To);
        if (target is null)
        {
            r.Status = "noTarget";
            return;
        }
        r.Target = target.Id;
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
        {
            if (!ScanCategory.Matches(e, wk)) continue;
            string w;
            // An unreadable workset counts as an empty name, so it matches only a row with an
            // empty From.
            try { w = table.GetWorkset(e.WorksetId)?.Name ?? ""; } catch (Exception) { w = ""; }
            if (w != r.From) continue;
            r.Total++;
            CheckoutStatus co;
            // If the checkout status cannot be read, the element is treated as owned by the
            // current user and is not held back by this check.
            try { co = WorksharingUtils.GetCheckoutStatus(doc, e.Id); } catch (Exception) { co = CheckoutStatus.OwnedByCurrentUser; }
            if (co == CheckoutStatus.OwnedByOtherUser) { r.Owned++; continue; }
            Parameter? prm = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (prm is null || prm.IsReadOnly) { r.ReadOnly++; continue; }
            r.Movable++;
            r.Elements.Add(e);
        }
        // Example: Total 5 with 2 owned by others and 3 read-only gives Movable 0 and "blocked";
        // no matching elements gives "empty".
        r.Status = r.Movable > 0 ? "ready" : (r.Total == 0 ? "empty" : "blocked");
    }

    /// <summary>
    /// reason is inserted unescaped, so only fixed identifiers are passed to it.
    /// </summary>
    private static string Fail(string reason, string message)
    {
        return "{\"type\":\"worksetMove\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
    }
}
