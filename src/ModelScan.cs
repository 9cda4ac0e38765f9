using System.Diagnostics;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// The read-only scan behind the page's data tools (query and select, colour by parameter, fill
/// missing parameters, move to the right workset, rename to the rule): every element of the named
/// categories with its family, type, level, workset and the named parameters' values. The rows'
/// UniqueIds and category keys go back to model-select, view-color, param-write, workset-move and
/// model-rename as they are.
/// </summary>
internal static class ModelScan
{
    // The same runaway-input brakes as the tools the rows feed: ModelSelect and ViewColor take at
    // most 20000 ids, IssueVerify at most 64 parameters.
    private const int MaxElements = 20000;
    private const int MaxParameters = 64;
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    /// Payload: tab-separated lines, <c>C\t&lt;category key&gt;</c> (see <see cref="ScanCategory"/>)
    /// and <c>P\t&lt;parameter name&gt;</c>, repeats dropped, other lines ignored. For example
    /// "C\tOST_Walls\nC\tOST_Doors\nP\tFire Rating\nP\tMark".
    /// </summary>
    public static string Run(UIApplication ui, string? payload)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("noDocument", NoModel);

        var keys = new List<string>();
        var parameters = new List<string>();
        foreach (string line in (payload ?? "").Split('\n'))
        {
            string[] f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            string v = f[1].Trim();
            if (v.Length == 0) continue;
            if (f[0] == "C" && !keys.Contains(v)) keys.Add(v);
            else if (f[0] == "P" && !parameters.Contains(v)) parameters.Add(v);
        }

        var unknown = keys.Where(k => !ScanCategory.TryParse(k, out _, out _)).ToList();
        if (unknown.Count == keys.Count) return Fail("failed", "Taranacak kategori yok. / No categories to scan.");
        if (parameters.Count > MaxParameters)
            return Fail("failed", "Okunacak parametre çok fazla (" + parameters.Count + "; en fazla " + MaxParameters + "). / Too many parameters to read (" + parameters.Count + "; at most " + MaxParameters + ").");

        try
        {
            var timer = Stopwatch.StartNew();
            WorksetTable? table = doc.IsWorkshared ? doc.GetWorksetTable() : null;
            var cats = new StringBuilder();
            var rows = new StringBuilder();
            // An element under two keys (OST_Walls and OST_Walls:Curtain) is listed once, under the
            // first; each key still counts all of its own.
            var listed = new HashSet<ElementId>();
            int n = 0;
            bool truncated = false;
            foreach (string key in keys.Except(unknown))
            {
                ScanCategory.TryParse(key, out var bic, out var kind);
                int count = 0;
                foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    if (!ScanCategory.Matches(e, kind)) continue;
                    count++;
                    if (!listed.Add(e.Id)) continue;
                    if (n == MaxElements) { truncated = true; continue; }
                    if (n++ > 0) rows.Append(',');
                    Row(rows, doc, table, e, key, parameters);
                }
                if (cats.Length > 0) cats.Append(',');
                cats.Append("{\"key\":").Append(Json.Str(key))
                    .Append(",\"name\":").Append(Json.Str(Category.GetCategory(doc, bic)?.Name ?? bic.ToString()))
                    .Append(",\"count\":").Append(count).Append('}');
            }

            var sb = new StringBuilder();
            sb.Append("{\"type\":\"modelScan\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
              .Append(",\"categories\":[").Append(cats).Append(']')
              .Append(",\"unknown\":").Append(Json.Arr(unknown))
              .Append(",\"parameters\":").Append(Json.Arr(parameters))
              .Append(",\"elements\":[").Append(rows).Append(']')
              .Append(",\"truncated\":").Append(truncated ? "true" : "false")
              .Append(",\"ms\":").Append(timer.ElapsedMilliseconds).Append('}');
            Log.Info("ModelScan: categories=" + (keys.Count - unknown.Count) + " elements=" + n + " parameters=" + parameters.Count + (truncated ? " truncated" : ""));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Log.Write("ModelScan", ex);
            return Fail("failed", ex.Message);
        }
    }

    private static void Row(StringBuilder sb, Document doc, WorksetTable? table, Element e, string key, List<string> parameters)
    {
        ElementType? type = IssueVerify.TypeOf(doc, e);
        string? level = doc.GetElement(e.LevelId) is Level l ? l.Name : null;
        // The workset is named through the same call workset-move compares its source with.
        string? workset = null;
        if (table is not null)
            try { workset = table.GetWorkset(e.WorksetId)?.Name; } catch (Exception) { }

        sb.Append("{\"uid\":").Append(Json.Str(e.UniqueId))
          .Append(",\"id\":").Append(e.Id.Value)
          .Append(",\"cat\":").Append(Json.Str(key))
          .Append(",\"name\":").Append(Json.Str(IssueVerify.SafeName(e)))
          .Append(",\"family\":").Append(Json.Str(type?.FamilyName ?? ""))
          .Append(",\"type\":").Append(Json.Str(type is null ? "" : IssueVerify.SafeName(type)))
          .Append(",\"level\":").Append(Json.Str(level))
          .Append(",\"workset\":").Append(Json.Str(workset))
          .Append(",\"values\":{");
        for (int i = 0; i < parameters.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Instance first, then type, as IssueVerify and ParamWrite read them: null when neither
            // has the parameter, "" when it has no value.
            string? value;
            try { value = IssueVerify.Text(e.LookupParameter(parameters[i]) ?? type?.LookupParameter(parameters[i])); }
            catch (Exception) { value = null; }
            sb.Append(Json.Str(parameters[i])).Append(':').Append(Json.Str(value));
        }
        sb.Append("}}");
    }

    private static string Fail(string reason, string message) =>
        "{\"type\":\"modelScan\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
