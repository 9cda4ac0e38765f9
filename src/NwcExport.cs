/*
 * Exports Navisworks NWC files, either from the active document (Run: the whole model or chosen 3D
 * views) or from model files on disk (Batch), and reports the panel's starting state (Info). Run
 * and Batch both read tab-separated lines into export settings plus a list of Row entries. Each
 * entry is checked for a usable, unique, non-clashing file name, exported into its own temporary
 * folder, and the single NWC found there is moved to the target. The result is a JSON object with
 * one status per entry. Both record the output folder in the shared _lastFolder whenever at least
 * one entry succeeds, and OpenFolder reads it back, so OpenFolder fails until an export has
 * succeeded in this session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

#nullable disable

namespace LanmeTo.Revit
{
    /// <summary>Navisworks (NWC) export: the open document's model or 3D views (Run), or model files
    /// on disk (Batch). Each file is exported into a temporary folder and the single NWC produced is
    /// moved to its target name.</summary>
    internal static class NwcExport
    {
        /// <summary>
        /// Returned with reason "noDocument" by Info and Run when there is no active document or it
        /// is a family document.
        /// </summary>
        private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

        /// <summary>Varsayılan kök: kullanıcının Belgeler\LanmeTo klasörü.</summary>
        private static string Root =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LanmeTo");

        /// <summary>Panel açılışı. Aktif belge, 3B görünümleri, Navisworks aktarıcısı varlığı — hepsi görünür.</summary>
        public static string Info(UIApplication ui)
        {
            var doc = ui.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument) return Fail("nwcInfo", "noDocument", NoModel);

            bool available;
            // If the availability check itself throws, the exporter is reported as unavailable
            // rather than failing the whole info call.
            try { available = OptionalFunctionalityUtils.IsNavisworksExporterAvailable(); }
            catch (Exception) { available = false; }
            string central = "";
            try
            {
                // Only workshared documents have a central model, so "central" stays empty
                // otherwise, and also when resolving the central path throws.
                if (doc.IsWorkshared) central = Path.GetFileNameWithoutExtension(ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()) ?? "");
            }
            catch (Exception) { }
            string file = "";
            // An unsaved document has an empty PathName, which gives an empty "file" value.
            try { file = Path.GetFileNameWithoutExtension(doc.PathName ?? ""); } catch (Exception) { }

            var sb = new System.Text.StringBuilder();
            sb.Append("{\"type\":\"nwcInfo\",\"ok\":true,\"available\":").Append(available ? "true" : "false")
              .Append(",\"document\":").Append(Json.Str(doc.Title))
              .Append(",\"file\":").Append(Json.Str(file))
              .Append(",\"central\":").Append(Json.Str(central))
              .Append(",\"views\":[");
            bool first = true;
            // Templates are left out because they cannot be export scopes (Run rejects them as
            // notFound), and the list is sorted by name ignoring case so the panel order is
            // stable.
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A comma goes before every view except the first, which keeps the JSON array
                // valid when there are zero or one views.
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"uniqueId\":").Append(Json.Str(v.UniqueId))
                  .Append(",\"name\":").Append(Json.Str(IssueVerify.SafeName(v)))
                  .Append(",\"perspective\":").Append(v.IsPerspective ? "true" : "false").Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Per-entry state shared by parsing, export and the JSON reply. The skip paths
        /// (invalidName, duplicate, exists, notFound) and failures overwrite Status, so a row keeps
        /// "done" only when its NWC has been moved into place.
        /// </summary>
        sealed class Row
        {
            public string Scope = "";   // "model", bir 3B görünümünün UniqueId'si ya da (Batch'te) model dosyasının yolu
            public string Base = "";    // çıktı dosyasının adı, uzantısız
            public string Status = "done";
            public string File = "";
            public string Message = "";
        }

        // Son aktarımın klasörünü hatırla — "Klasörü aç" butonu oraya gider.
        static string _lastFolder = "";

        /// <summary>Paneldeki liste. v1 satırları: "C\tinternal|shared", "L\t0|1", "R\t0|1", "V\t0|1", "W\t0|1",
        /// "P\tnone|elements|all", "D\t&lt;klasör&gt;", "F\t&lt;dosya yolu&gt;\t&lt;taban ad&gt;". Her dosya açık
        /// belgeler arasında aranır; yoksa merkezden ayrık açılır, tüm modeli aktarılır ve ardından kapatılır.</summary>
        public static string Batch(UIApplication ui, string payload)
        {
            // A throwing availability check is ignored here and the export is attempted anyway.
            // Only a definite "not available" answer stops the batch.
            try
            {
                if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable())
                    return Fail("nwcBatch", "noExporter", "Navisworks dışa aktarıcısı kurulu değil (Autodesk'in 'Navisworks NWC Export Utility'si). / The Navisworks exporter is not installed (Autodesk's 'Navisworks NWC Export Utility').");
            }
            catch (Exception) { }

            // Defaults when a key line is absent: shared coordinates, no links, no room geometry,
            // split by levels, no overwrite, all parameters.
            var coordinates = NavisworksCoordinates.Shared;
            bool links = false, roomGeometry = false, divide = true, overwrite = false;
            var parameters = NavisworksParameters.All;
            string folder = "";
            var rows = new List<Row>();
            // Lines with fewer than two tab fields and unknown keys are skipped. A key given twice
            // keeps its last value.
            foreach (var raw in (payload ?? "").Replace("\r", "").Split('\n'))
            {
                var f = raw.Split('\t');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    // Only the exact text "internal" selects internal coordinates. Any other
                    // value, including a typo, falls back to shared.
                    case "C": coordinates = f[1].Trim() == "internal" ? NavisworksCoordinates.Internal : NavisworksCoordinates.Shared; break;
                    case "L": links = f[1].Trim() == "1"; break;
                    case "R": roomGeometry = f[1].Trim() == "1"; break;
                    case "V": divide = f[1].Trim() == "1"; break;
                    case "W": overwrite = f[1].Trim() == "1"; break;
                    // "none" and "elements" are matched exactly, and every other value means all
                    // parameters.
                    case "P": parameters = f[1].Trim() == "none" ? NavisworksParameters.None : f[1].Trim() == "elements" ? NavisworksParameters.Elements : NavisworksParameters.All; break;
                    case "D": folder = f[1].Trim(); break;
                    // An F line needs a path and a base name. A third field is required, and
                    // anything after it is ignored.
                    case "F": if (f.Length >= 3) rows.Add(new Row { Scope = f[1].Trim(), Base = f[2].Trim() }); break;
                }
            }
            if (rows.Count == 0) return Fail("nwcBatch", "failed", "Aktarılacak dosya yok. / No file to export.");

            // A folder given by the caller must already exist and is not created. Without one, a
            // fresh timestamped folder is made under Root\NWC.
            if (folder.Length > 0)
            {
                try { folder = Path.GetFullPath(folder); if (!Directory.Exists(folder)) return Fail("nwcBatch", "badFolder", "Klasör bulunamadı: " + folder + " / The folder was not found."); }
                catch (Exception ex) { return Fail("nwcBatch", "badFolder", ex.Message); }
            }
            else folder = NewFolder("NWC");

            // ----- belge çözümü: açık olanı bul; yoksa ayrı aç ve bu komutun bitiminde kapat -----
            var app = ui.Application;
            var invalid = Path.GetInvalidFileNameChars();
            // Case-insensitive, matching Windows file names, so bases "Tower" and "tower" would
            // target the same file. The second is reported as duplicate.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rows)
            {
                // Windows drops a trailing dot from file names, so a base like "A." would not be
                // written under the name the panel shows.
                if (r.Base.Length == 0 || r.Base.IndexOfAny(invalid) >= 0 || r.Base.EndsWith(".", StringComparison.Ordinal)) { r.Status = "invalidName"; continue; }
                // The name is reserved before the exists/notFound checks, so a later row with the
                // same base is still a duplicate even if this one is skipped.
                if (!taken.Add(r.Base)) { r.Status = "duplicate"; continue; }
                string target = Path.Combine(folder, r.Base + ".nwc");
                if (File.Exists(target) && !overwrite) { r.Status = "exists"; continue; }
                if (!File.Exists(r.Scope)) { r.Status = "notFound"; continue; }

                Document doc = null; bool opened = false;
                try
                {
                    // A document the user already has open is reused instead of opened a second
                    // time. Linked instances are excluded, and if several documents match, the
                    // last one wins.
                    foreach (Document d in app.Documents) if (!d.IsLinked && string.Equals(d.PathName, r.Scope, StringComparison.OrdinalIgnoreCase)) doc = d;
                    // opened is set only on this path, so the finally block closes only documents
                    // this method opened itself and leaves the user's own documents open.
                    if (doc == null)
                    {
                        // Denetimsiz aç; paylaşımlı modeli merkezden ayır, tüm iş kümeleri açık.
                        var mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(r.Scope);
                        var open = new OpenOptions { Audit = false };
                        // Only workshared files are detached (worksets kept), and every workset is
                        // opened, so the whole model is loaded for the export.
                        if (BasicFileInfo.Extract(r.Scope).IsWorkshared) open.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                        // Every workset is opened so that elements on closed worksets are not
                        // missing from the export.
                        open.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                        doc = app.OpenDocumentFile(mp, open);
                        opened = true;
                    }
                    // Batch always exports the whole model. Per-view scopes exist only in Run,
                    // where the views belong to the active document.
                    var options = new NavisworksExportOptions
                    {
                        Coordinates = coordinates,
                        ExportLinks = links,
                        ExportRoomGeometry = roomGeometry,
                        DivideFileIntoLevels = divide,
                        Parameters = parameters,
                        ExportElementIds = true,          // Navisworks–Revit eşgüdümü: element ID'si NWC'ye taşınır
                        ConvertElementProperties = true,
                        ExportScope = NavisworksExportScope.Model,
                    };
                    // Write sets the row's Status, File and Message. Any exception it throws is
                    // caught below and marks the row failed.
                    Write(doc, options, target, r);
                }
                catch (Exception ex) { r.Status = "failed"; r.Message = ex.Message; }
                finally { if (opened && doc != null) { try { doc.Close(false); } catch (Exception ex) { Log.Write("NwcExport close", ex); } } }
            }

            // The "open folder" target moves only when something was actually written, so a run
            // where every row failed keeps pointing at the previous output.
            if (rows.Any(r => r.Status == "done")) _lastFolder = folder;
            Log.Info("NwcExport batch: rows=" + rows.Count + " done=" + rows.Count(r => r.Status == "done"));
            var sb = new System.Text.StringBuilder("{\"type\":\"nwcBatch\",\"ok\":true,\"folder\":").Append(Json.Str(folder)).Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i > 0) sb.Append(',');
                // Status is appended without escaping because it is always one of the fixed
                // literals set in this class.
                sb.Append("{\"path\":").Append(Json.Str(r.Scope)).Append(",\"name\":").Append(Json.Str(r.Base))
                  .Append(",\"status\":\"").Append(r.Status).Append('"')
                  .Append(",\"file\":").Append(Json.Str(r.File))
                  .Append(",\"message\":").Append(Json.Str(r.Message)).Append('}');
            }
            return sb.Append("]}").ToString();
        }

        // Geçici bir klasöre aktarılır; üretilen tek NWC hedef adına taşınır.
        private static void Write(Document doc, NavisworksExportOptions options, string target, Row r)
        {
            // A fresh GUID-named folder per export means the count of *.nwc files below reflects
            // only this export call.
            var tmp = Path.Combine(Path.GetTempPath(), "lanmeto-nwc-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                doc.Export(tmp, "model", options);
                var produced = Directory.GetFiles(tmp, "*.nwc");
                // Anything other than exactly one NWC leaves the target untouched and reports the
                // count, e.g. 0 if Revit wrote nothing.
                if (produced.Length != 1) { r.Status = "failed"; r.Message = "Revit " + produced.Length + " NWC üretti. / Revit produced " + produced.Length + " NWC files."; return; }
                // File.Move does not replace an existing file, so the old target is deleted first.
                // The exists check has already refused this unless overwrite was requested.
                if (File.Exists(target)) File.Delete(target);
                File.Move(produced[0], target);
                r.File = Path.GetFileName(target);
                r.Status = "done";
            }
            finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { } }
        }

        /// <summary>Açık belgenin modelini ya da 3B görünümlerini aktarır.</summary>
        public static string Run(UIApplication ui, string payload)
        {
            var doc = ui.ActiveUIDocument?.Document;
            // Run works only on the active project document, and family documents have no project
            // model to export.
            if (doc == null || doc.IsFamilyDocument) return Fail("nwcExport", "noDocument", NoModel);

            try
            {
                if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable())
                    return Fail("nwcExport", "noExporter", "Navisworks dışa aktarıcısı kurulu değil (Autodesk'in 'Navisworks NWC Export Utility'si). / The Navisworks exporter is not installed (Autodesk's 'Navisworks NWC Export Utility').");
            }
            catch (Exception) { }

            // ----- parse: v1 satırları C/L/R/V/W/P/D/E -----
            var coordinates = NavisworksCoordinates.Shared;
            bool links = false, roomGeometry = false, divide = true, overwrite = false;
            var parameters = NavisworksParameters.All;
            string folder = "";
            var rows = new List<Row>();
            foreach (var raw in (payload ?? "").Replace("\r", "").Split('\n'))
            {
                var f = raw.Split('\t');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "C": coordinates = f[1].Trim() == "internal" ? NavisworksCoordinates.Internal : NavisworksCoordinates.Shared; break;
                    case "L": links = f[1].Trim() == "1"; break;
                    case "R": roomGeometry = f[1].Trim() == "1"; break;
                    case "V": divide = f[1].Trim() == "1"; break;
                    case "W": overwrite = f[1].Trim() == "1"; break;
                    case "P": parameters = f[1].Trim() == "none" ? NavisworksParameters.None : f[1].Trim() == "elements" ? NavisworksParameters.Elements : NavisworksParameters.All; break;
                    case "D": folder = f[1].Trim(); break;
                    // E lines carry either the literal "model" or a 3D view's UniqueId as scope,
                    // plus the output base name.
                    case "E": if (f.Length >= 3) rows.Add(new Row { Scope = f[1].Trim(), Base = f[2].Trim() }); break;
                }
            }
            if (rows.Count == 0) return Fail("nwcExport", "failed", "Aktarılacak bir şey yok. / Nothing to export.");

            if (folder.Length > 0)
            {
                try { folder = Path.GetFullPath(folder); if (!Directory.Exists(folder)) return Fail("nwcExport", "badFolder", "Klasör bulunamadı: " + folder + " / The folder was not found."); }
                catch (Exception ex) { return Fail("nwcExport", "badFolder", ex.Message); }
            }
            else folder = NewFolder(doc.Title);

            // ----- çözümle ve aktar: D boşsa Root\<belge adı>\NWC_<zaman> -----
            var invalid = Path.GetInvalidFileNameChars();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (r.Base.Length == 0 || r.Base.IndexOfAny(invalid) >= 0 || r.Base.EndsWith(".", StringComparison.Ordinal))
                {
                    r.Status = "invalidName";
                    continue;
                }
                if (!taken.Add(r.Base)) { r.Status = "duplicate"; continue; }
                string target = Path.Combine(folder, r.Base + ".nwc");
                if (File.Exists(target) && !overwrite) { r.Status = "exists"; continue; }

                var options = new NavisworksExportOptions
                {
                    Coordinates = coordinates,
                    ExportLinks = links,
                    ExportRoomGeometry = roomGeometry,
                    DivideFileIntoLevels = divide,
                    Parameters = parameters,
                    ExportElementIds = true,          // Navisworks–Revit eşgüdümü: element ID'si NWC'ye taşınır
                    ConvertElementProperties = true,
                };
                // Any scope other than "model" is treated as a UniqueId looked up in the active
                // document.
                if (r.Scope == "model") options.ExportScope = NavisworksExportScope.Model;
                else
                {
                    // A missing element, a non-3D view or a template is reported as notFound, and
                    // the base name stays reserved in taken.
                    if (!(doc.GetElement(r.Scope) is View3D v) || v.IsTemplate) { r.Status = "notFound"; continue; }
                    options.ExportScope = NavisworksExportScope.View;
                    options.ViewId = v.Id;
                }

                var tmp = Path.Combine(Path.GetTempPath(), "lanmeto-nwc-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(tmp);
                    doc.Export(tmp, "model", options);
                    var produced = Directory.GetFiles(tmp, "*.nwc");
                    // continue inside the try still runs the finally below, so the temporary
                    // folder is removed on this path too.
                    if (produced.Length != 1) { r.Status = "failed"; r.Message = "Revit " + produced.Length + " NWC üretti. / Revit produced " + produced.Length + " NWC files."; continue; }
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(produced[0], target);
                    r.File = r.Base + ".nwc";
                    r.Status = "done";
                }
                catch (Exception ex) { r.Status = "failed"; r.Message = ex.Message; }
                finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { } }
            }
            // When nothing was written, the folder is removed only if it lies under Root and is
            // empty. The non-recursive Delete cannot remove files. For example, if every row was a
            // duplicate, the freshly made Root\<title>\NWC_<stamp> folder is removed.
            if (rows.Any(r => r.Status == "done")) _lastFolder = folder;
            else { try { if (folder.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); } catch (Exception) { } }

            Log.Info("NwcExport: rows=" + rows.Count + " done=" + rows.Count(r => r.Status == "done"));
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"type\":\"nwcExport\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
              .Append(",\"folder\":").Append(Json.Str(folder)).Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i > 0) sb.Append(',');
                // Scope is echoed as given, "model" or the view UniqueId, so the panel can match
                // each result to its request.
                sb.Append("{\"scope\":").Append(Json.Str(r.Scope)).Append(",\"name\":").Append(Json.Str(r.Base))
                  .Append(",\"status\":\"").Append(r.Status).Append('"')
                  .Append(",\"file\":").Append(Json.Str(r.File))
                  .Append(",\"message\":").Append(Json.Str(r.Message)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Son aktarımın klasörünü Gezgin'de açar.</summary>
        public static string OpenFolder()
        {
            try
            {
                // _lastFolder starts empty and may point to a folder deleted since, so both cases
                // report failure instead of opening Explorer on nothing.
                if (_lastFolder.Length == 0 || !Directory.Exists(_lastFolder)) return Fail("nwcFolder", "failed", "Klasör bulunamadı. / The folder was not found.");
                // The path is quoted so that folders containing spaces reach Explorer as one
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _lastFolder + "\"") { UseShellExecute = true });
                return "{\"type\":\"nwcFolder\",\"ok\":true}";
            }
            catch (Exception ex) { return Fail("nwcFolder", "failed", ex.Message); }
        }

        /// <summary>Her çağrı yeni, zaman damgalı bir alt klasöre yazar — ikinci aktarım öncekinin
        /// dosyalarını ezmez.</summary>
        static string NewFolder(string title)
        {
            char[] inv = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names are replaced with '_', so a title "A/B" becomes
            // the folder "A_B". A blank or all-space title becomes "Model".
            string b = new string((title ?? "").Select(c => inv.Contains(c) ? '_' : c).ToArray()).Trim();
            if (b.Length == 0) b = "Model";
            // The stamp has minute resolution and an invariant culture, so two exports in the same
            // minute would share it. The loop below resolves that.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            string folder = Path.Combine(Root, b, "NWC_" + stamp);
            // If NWC_<stamp> exists, NWC_<stamp>_2, then _3, and so on are tried until an unused
            // name is found.
            for (int i = 2; Directory.Exists(folder); i++) folder = Path.Combine(Root, b, "NWC_" + stamp + "_" + i);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// type and reason are inserted without escaping because callers pass fixed literals. Only
        /// message, which can hold paths or exception text, goes through Json.Str.
        /// </summary>
        private static string Fail(string type, string reason, string message) =>
            "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
    }
}
