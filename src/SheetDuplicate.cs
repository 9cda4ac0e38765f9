/*
 * Duplicates one source sheet once per requested number and name, parsing a tab-separated payload
 * and replying with hand-built JSON. Run checks the source sheet and the duplicate option once,
 * then walks the rows in order. In apply mode every row shares one outer transaction; in preview
 * only statuses are computed. Fail builds the error reply.
 */
namespace LanmeTo.Revit;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// Toplu pafta çoğaltma: bir kaynak paftayı, verilen numara/ad satırları kadar çoğaltır.
// ViewSheet.Duplicate() bir SheetDuplicateOption değeri alır: boş pafta; detaylandırmayla
// birlikte; görünümlerle birlikte; görünüm ve detaylandırmayla birlikte; bağımlı görünümlerle.
// Her satır kendi alt transaction'ında yapılır. Bir satırda istisna olursa yalnızca o
// satır geri alınır; asıl transaction dokunulmaz kalır ve sonraki satırlara devam edilir.
// Önizlemede belge değişmez; yalnızca her satırın durumu raporlanır.
internal static class SheetDuplicate
{
    public static string Run(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var apply = false;
        var src = "";
        var option = SheetDuplicateOption.DuplicateEmptySheet;
        var rows = new System.Collections.Generic.List<(string Number, string Name)>();

        // Each line is a tag, a tab and a value: M apply selects apply mode (any other value, or
        // no M line, means preview), S gives the source sheet UniqueId, O the option, and N a row
        // with a number and an optional name. Short lines and unknown tags are skipped, and a
        // repeated M, S or O keeps the last value.
        foreach (var raw in (payload ?? "").Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "M": apply = f[1].Trim() == "apply"; break;
                case "S": src = f[1].Trim(); break;
                case "O": option = Option(f[1].Trim()); break;
                case "N": rows.Add((f[1].Trim(), f.Length >= 3 ? f[2].Trim() : "")); break;
            }
        }

        var sourceSheet = doc.GetElement(src) as ViewSheet;
        if (sourceSheet is null || sourceSheet.IsPlaceholder)
            return Fail("noSource", "Kaynak pafta bulunamadı. / The source sheet was not found.");

        // Var olan pafta numaraları; çoğaltılan ve önizlemede hazır olan numaralar da eklenir.
        var taken = new System.Collections.Generic.HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => s.SheetNumber), System.StringComparer.OrdinalIgnoreCase);

        // Kaynak pafta bu seçenekle çoğaltılabilir mi; istisna olursa çoğaltılamaz sayılır.
        var can = false;
        // CanBeDuplicated is asked once for the whole batch, so when it is false every row with a
        // fresh number is reported as cannot.
        try { can = sourceSheet.CanBeDuplicated(option); } catch (Exception) { }

        var done = 0;
        var results = new System.Collections.Generic.List<string>();

        try
        {
            // The outer transaction exists only in apply mode; in preview tx is null and the
            // null-conditional calls skip Start, Commit and Dispose.
            var tx = apply ? new Transaction(doc, "LanmeTo: pafta çoğalt") : null;
            tx?.Start();
            try
            {

                foreach (var r in rows)
                {
                    // Bir satırın sorunu yalnız o satırı durdurur.
                    var status = "ready";
                    var message = "";
                    var nid = "";
                    // Checks run in this order: empty number, number already taken ignoring case
                    // (A101 blocks a101), then the source check. Only a row that passes all three
                    // is duplicated, and only in apply mode.
                    if (r.Number.Length == 0) status = "failed";
                    else if (taken.Contains(r.Number)) status = "taken";
                    else if (!can) status = "cannot";
                    else if (apply)
                    {
                        using var sub = new SubTransaction(doc);
                        sub.Start();
                        // If duplicating or setting the number or name throws, only this
                        // sub-transaction is rolled back, so no half-made copy remains and later
                        // rows still run.
                        try
                        {
                            var copy = (ViewSheet)doc.GetElement(sourceSheet.Duplicate(option));
                            copy.SheetNumber = r.Number;
                            if (r.Name.Length > 0) copy.Name = r.Name;
                            sub.Commit();
                            status = "done";
                            nid = copy.UniqueId;
                            done++;
                        }
                        catch (Exception ex)
                        {
                            sub.RollBack();
                            status = "failed";
                            message = ex.Message;
                        }
                    }
                    // Recording ready as well as done numbers makes preview and apply agree: with
                    // rows A1, A1 the second becomes taken in both modes.
                    if (status is "ready" or "done") taken.Add(r.Number);
                    results.Add("{\"number\":" + Json.Str(r.Number)
                        + ",\"status\":" + Json.Str(status)
                        + ",\"uniqueId\":" + Json.Str(nid)
                        + ",\"message\":" + Json.Str(message) + "}");
                }

                // Committed only after all rows; an exception outside the per-row try goes to the
                // outer catch, which returns a failure without any row results.
                tx?.Commit();
            }
            finally { tx?.Dispose(); }
        }
        catch (Exception e)
        {
            return Fail("failed", e.Message);
        }

        return new StringBuilder()
            .Append("{\"type\":\"sheetDuplicate\",\"ok\":true,\"mode\":")
            .Append(Json.Str(apply ? "apply" : "preview"))
            .Append(",\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"done\":").Append(done.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(",\"rows\":[").Append(string.Join(",", results)).Append("]}")
            .ToString();
    }

    /// <summary>
    /// Unrecognized option words, including an empty value, fall back to DuplicateEmptySheet.
    /// </summary>
    private static SheetDuplicateOption Option(string s) => s switch
    {
        "detailing" => SheetDuplicateOption.DuplicateSheetWithDetailing,
        "views" => SheetDuplicateOption.DuplicateSheetWithViewsOnly,
        "viewsDetailing" => SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing,
        "dependent" => SheetDuplicateOption.DuplicateSheetWithViewsAsDependent,
        _ => SheetDuplicateOption.DuplicateEmptySheet,
    };

    private static string Fail(string reason, string message)
        => "{\"type\":\"sheetDuplicate\",\"ok\":false,\"reason\":" + Json.Str(reason)
           + ",\"message\":" + Json.Str(message) + "}";
}
