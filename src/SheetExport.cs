/*
 * Lists the model's sheets with DWG setup names, exports chosen sheets to PDF and/or DWG, and
 * opens an output folder in Explorer, answering each call with hand-built JSON. Run parses a
 * tab-separated payload into Row objects, checks each sheet and file name, and calls Export once
 * per format. Export writes into a private temp folder and moves the single resulting file to the
 * destination. A folder that received files is kept in _lastFolder, which OpenFolder accepts in
 * addition to paths under Root.
 */
namespace LanmeTo.Revit;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// Paftaları PDF/DWG olarak dışa aktarır. Her pafta önce sabit bir adla geçici bir
// klasöre aktarılır, sonra istenen adla hedef klasöre Move ile taşınır.
internal static class SheetExport
{
    /// <summary>
    /// Both NewFolder and the OpenFolder allow-list build on this Documents\LanmeTo path.
    /// </summary>
    private static string Root
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LanmeTo");

    /// <summary>
    /// Per-sheet state shared by Run and Export: Base is the requested file name without extension,
    /// Status starts as done and is overwritten by the first check or export step that fails, and
    /// Files collects the names actually written.
    /// </summary>
    private sealed class Row
    {
        public string UniqueId = "";
        public string Base = "";
        public string Number = "";
        public string Status = "done";
        public string Message = "";
        public readonly List<string> Files = new();
    }

    public static string List(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return Fail("sheetList", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"sheetList\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title));
        sb.Append(",\"sheets\":[");
        var first = true;
        // Sheets are ordered by number ignoring case; a sheet whose properties throw while being
        // read is left out rather than failing the whole reply.
        foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                     .Cast<ViewSheet>().OrderBy(x => x.SheetNumber ?? "", System.StringComparer.OrdinalIgnoreCase))
        {
            string number, name, rev;
            bool ph, pr;
            try
            {
                number = s.SheetNumber ?? ""; name = s.Name ?? "";
                // Placeholder sheets are always reported as not printable, without asking
                // CanBePrinted.
                ph = s.IsPlaceholder; pr = !ph && s.CanBePrinted;
                rev = s.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? "";
            }
            catch (Exception) { continue; }
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"uniqueId\":").Append(Json.Str(s.UniqueId))
              .Append(",\"number\":").Append(Json.Str(number))
              .Append(",\"name\":").Append(Json.Str(name))
              .Append(",\"revision\":").Append(Json.Str(rev))
              .Append(",\"placeholder\":").Append(ph ? "true" : "false")
              .Append(",\"printable\":").Append(pr ? "true" : "false").Append('}');
        }
        sb.Append("],\"dwgSetups\":[");
        IList<string> setups;
        // If the setup names cannot be read, dwgSetups is sent as an empty array.
        try { setups = BaseExportOptions.GetPredefinedSetupNames(doc); } catch (Exception) { setups = new List<string>(); }
        for (var i = 0; i < setups.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Json.Str(setups[i]));
        }
        return sb.Append("]}").ToString();
    }

    public static string Run(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return Fail("sheetExport", "noDocument", "Açık bir proje modeli yok. / No project model is open.");

        var pdf = false; var dwg = false;
        var setup = ""; var folder = "";
        var overwrite = false;
        var rows = new List<Row>();
        // Payload tags: F adds a format (pdf or dwg, matched exactly and repeatable), D names a
        // DWG setup, O a target folder, W set to 1 allows overwriting, and E gives a sheet
        // UniqueId with its base file name.
        foreach (var raw in (payload ?? "").Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            if (f[0] == "F") { if (f[1] == "pdf") pdf = true; else if (f[1] == "dwg") dwg = true; }
            else if (f[0] == "D") setup = f[1].Trim();
            else if (f[0] == "O") folder = f[1].Trim();
            else if (f[0] == "W") overwrite = f[1].Trim() == "1";
            else if (f[0] == "E" && f.Length >= 3)
                rows.Add(new Row { UniqueId = f[1].Trim(), Base = f[2].Trim() });
        }
        if (!pdf && !dwg)
            return Fail("sheetExport", "failed", "Biçim seçilmedi. / No format was chosen.");
        if (rows.Count == 0)
            return Fail("sheetExport", "failed", "Aktarılacak pafta yok. / No sheets to export.");

        // An empty folder value means a fresh timestamped folder under Root is created; a given
        // folder is made absolute and must already exist.
        var chosen = folder.Length > 0;
        if (chosen)
        {
            try { folder = Path.GetFullPath(folder); }
            catch (Exception e) { return Fail("sheetExport", "badFolder", e.Message); }
            if (!Directory.Exists(folder))
                return Fail("sheetExport", "badFolder", "Klasör bulunamadı: " + folder + " / The folder was not found.");
        }
        else
            folder = NewFolder(doc.Title);

        var invalid = Path.GetInvalidFileNameChars();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            var sheet = doc.GetElement(r.UniqueId) as ViewSheet;
            if (sheet is null) { r.Status = "notFound"; continue; }
            r.Number = sheet.SheetNumber ?? "";
            if (sheet.IsPlaceholder || !sheet.CanBePrinted) { r.Status = "notPrintable"; continue; }
            // The base name must be non-empty, contain no invalid file-name characters and not end
            // in a dot.
            if (r.Base.Length == 0 || r.Base.IndexOfAny(invalid) >= 0 || r.Base.EndsWith(".", StringComparison.Ordinal))
            { r.Status = "invalidName"; continue; }
            // Names are unique per run ignoring case, so Plan and plan clash, and the later row
            // becomes duplicate without exporting.
            if (!seen.Add(r.Base)) { r.Status = "duplicate"; continue; }
            if (pdf) Export(doc, sheet, r, folder, "pdf", setup, overwrite);
            // DWG is tried only while the row is still done, so a PDF failure or an existing PDF
            // file stops it and the row keeps the first format's status.
            if (dwg && r.Status == "done") Export(doc, sheet, r, folder, "dwg", setup, overwrite);
        }

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"sheetExport\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"folder\":").Append(Json.Str(folder)).Append(",\"rows\":[");
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"uniqueId\":").Append(Json.Str(r.UniqueId))
              .Append(",\"number\":").Append(Json.Str(r.Number))
              .Append(",\"status\":\"").Append(r.Status).Append('"')
              .Append(",\"files\":[");
            for (var j = 0; j < r.Files.Count; j++)
            {
                if (j > 0) sb.Append(',');
                sb.Append(Json.Str(r.Files[j]));
            }
            sb.Append("],\"message\":").Append(Json.Str(r.Message)).Append('}');
        }
        sb.Append("]}");
        // Only a run that wrote at least one file updates _lastFolder, which lets OpenFolder reach
        // a chosen folder outside Root afterwards.
        if (rows.Any(r => r.Files.Count > 0)) _lastFolder = folder;
        // Hiç dosya üretilmediyse kendi açtığımız boş klasörü bırakma.
        if (!chosen)
            try { if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
            catch (Exception) { }
        return sb.ToString();
    }

    /// <summary>
    /// Reports only through r, setting Status, Message and Files; exceptions are caught here, and
    /// the temp folder is removed in finally.
    /// </summary>
    private static void Export(Document doc, ViewSheet sheet, Row r, string folder, string format, string setup, bool overwrite)
    {
        // Her aktarım için ayrı geçici klasör; iş bitince silinir.
        var tmp = Path.Combine(Path.GetTempPath(), "lanmeto-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmp);
            var ids = new List<ElementId> { sheet.Id };
            bool ok;
            if (format == "pdf")
            {
                // Combine with the fixed FileName sheet aims at one sheet.pdf in the temp folder;
                // the check below accepts exactly one output file of the format.
                var opt = new PDFExportOptions { Combine = true, FileName = "sheet", HideCropBoundaries = true, HideScopeBoxes = true };
                ok = doc.Export(tmp, ids, opt);
            }
            else
            {
                DWGExportOptions? opt = null;
                if (setup.Length > 0)
                    try { opt = DWGExportOptions.GetPredefinedOptions(doc, setup); } catch (Exception) { opt = null; }
                opt ??= new DWGExportOptions();
                opt.MergedViews = true;
                ok = doc.Export(tmp, "sheet", ids, opt);
            }
            // Counting files by extension in a fresh, empty folder means any other count, for
            // example 0 or 2 with ok true, is treated as failure, with that count in the message.
            var outs = Directory.GetFiles(tmp, "*." + format);
            if (!ok || outs.Length != 1)
            {
                r.Status = "failed";
                if (r.Message.Length == 0)
                    r.Message = format.ToUpperInvariant() + ": " + (ok
                        ? "Revit " + outs.Length + " dosya üretti. / Revit produced " + outs.Length + " files."
                        : "Revit dışa aktarmayı reddetti. / Revit refused the export.");
                return;
            }
            var name = r.Base + "." + format;
            var dest = Path.Combine(folder, name);
            if (File.Exists(dest))
            {
                // Without overwrite, the row is marked exists and the exported file stays in the
                // temp folder, which the finally block deletes.
                if (!overwrite) { r.Status = "exists"; r.Message = format.ToUpperInvariant() + ": " + name; return; }
                File.Delete(dest);
            }
            File.Move(outs[0], dest);
            // Files gets only the short name, not the full path; the reply reports it alongside
            // the folder.
            r.Files.Add(name);
        }
        catch (Exception e)
        {
            r.Status = "failed";
            if (r.Message.Length == 0) r.Message = format.ToUpperInvariant() + ": " + e.Message;
        }
        finally
        {
            // Temizlik asla istisna atmasın.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { }
        }
    }

    // Model adındaki geçersiz karakterler '_' olur; klasör Belgeler\LanmeTo\<model>\<tarih_saat>
    // altında açılır, aynı ad varsa sonuna numara eklenir.
    private static string NewFolder(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string((title ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (name.Length == 0) name = "Model";
        // The stamp has minute resolution, so two runs for the same model in the same minute get
        // folders stamp, stamp_2, stamp_3 and so on.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        var dir = Path.Combine(Root, name, stamp);
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(Root, name, stamp + "_" + n);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Explorer'da yalnızca kendi kök klasörümüzün altındaki ya da son aktarımın klasörü açılır.
    private static string _lastFolder = "";

    public static string OpenFolder(string path)
    {
        try
        {
            var full = Path.GetFullPath((path ?? "").Trim());
            // The trailing separator stops a sibling such as "LanmeToX" from matching. Root
            // itself does not match either.
            var root = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
            var last = _lastFolder.Length > 0
                && string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(_lastFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            // && binds tighter than ||, so the reply fails when the path is neither under Root nor
            // the last folder, or when it does not exist.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !last || !Directory.Exists(full))
                return Fail("sheetFolder", "failed", "Klasör bulunamadı. / The folder was not found.");
            // The path is quoted so Explorer receives it as one argument even when it contains
            // spaces.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + full + "\"") { UseShellExecute = true });
            return "{\"type\":\"sheetFolder\",\"ok\":true}";
        }
        catch (Exception e) { return Fail("sheetFolder", "failed", e.Message); }
    }

    /// <summary>
    /// Unlike the message, type and reason are inserted without Json.Str escaping, so callers pass
    /// fixed literal words.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
