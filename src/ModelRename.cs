/*
 * Takes a tab-separated payload of rename rows, checks each row against the names already in the
 * model, and in apply mode writes the rows that pass, returning a JSON report either way. Run
 * reads the mode and the rows, then Plan fills in each row's old value, its target element or
 * workset, and a status. Only rows Plan leaves "ready" reach Write, and each one runs in its own
 * sub-transaction inside a single outer transaction. Fail builds the error reply used when no
 * project model is open or the payload has no rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// The plane's side of renaming from the tray: preview the <see cref="Plan"/> first; <see cref="Write"/> only
/// inside the single transaction and only for the chosen mode. A native transaction, so Ctrl+Z undoes the whole
/// batch at once.
/// </summary>
internal static class ModelRename
{
    /// <summary>
    /// Ordinal and case-insensitive, so the taken and wanted sets treat "Level 1" and "level 1" as
    /// the same name.
    /// </summary>
    private static readonly System.StringComparer Cmp = System.StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Kind, Key and New come from the payload; Plan and Run fill the rest. Status ends as missing,
    /// same, invalid or blocked, or as ready, which Run turns into renamed or failed.
    /// </summary>
    private sealed class Row
    {
        public string Kind = "";
        public string Key = "";
        public string New = "";
        public string Old = "";
        public string Status = "";
        public string Message = "";
        public Element? Element;
        public WorksetId Workset;
    }

    public static string Run(UIApplication ui, string payload)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");

        bool apply = false;
        var rows = new List<Row>();
        // A line "N\tlevel\tK\tL2" becomes a row with kind level, key K and new name L2. A line
        // starting "M" sets apply only when its second field is "apply", and the last M line wins.
        // Lines with any other tag or too few fields are skipped.
        foreach (string raw in (payload ?? "").Split('\n'))
        {
            string[] f = raw.TrimEnd('\r').Split('\t');
            if (f.Length >= 2 && f[0] == "M") apply = f[1] == "apply";
            else if (f.Length >= 4 && f[0] == "N") rows.Add(new Row { Kind = f[1].Trim(), Key = f[2].Trim(), New = f[3].Trim() });
        }
        if (rows.Count == 0) return Fail("failed", "Yeniden adlandırılacak satır yok. / No rows to rename.");

        Plan(doc, rows);

        int done = 0;
        // In preview mode, or when no row is ready, no transaction is opened, the model stays
        // unchanged and written stays 0.
        if (apply && rows.Any(r => r.Status == "ready"))
        {
            using var t = new Transaction(doc, "LanmeTo: yeniden adlandır");
            t.Start();
            foreach (Row r in rows.Where(x => x.Status == "ready"))
            {
                // If a row throws, only that row's change is rolled back, and the rows already
                // written stay in the outer transaction.
                using var st = new SubTransaction(doc);
                try
                {
                    st.Start();
                    Write(doc, r);
                    st.Commit();
                    r.Status = "renamed";
                    done++;
                }
                catch (System.Exception e)
                {
                    // The exception may come from Start itself, so the sub-transaction is rolled
                    // back only if it is actually open.
                    if (st.HasStarted() && !st.HasEnded()) st.RollBack();
                    r.Status = "failed";
                    r.Message = e.Message;
                }
            }
            // If every ready row failed, the outer transaction is rolled back, so nothing is
            // committed.
            if (done > 0) t.Commit(); else t.RollBack();
        }

        var sb = new StringBuilder();
        // Text values go through Json.Str, but status is written between literal quotes. Every
        // status is one of the fixed words that Plan or Run sets.
        sb.Append("{\"type\":\"modelRename\",\"ok\":true,\"mode\":\"").Append(apply ? "apply" : "preview").Append("\"")
          .Append(",\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"written\":").Append(done).Append(",\"rows\":[");
        for (int i = 0; i < rows.Count; i++)
        {
            Row r = rows[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"kind\":").Append(Json.Str(r.Kind))
              .Append(",\"key\":").Append(Json.Str(r.Key))
              .Append(",\"old\":").Append(Json.Str(r.Old))
              .Append(",\"new\":").Append(Json.Str(r.New))
              .Append(",\"status\":\"").Append(r.Status).Append('"')
              .Append(",\"message\":").Append(Json.Str(r.Message))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    private static void Plan(Document doc, List<Row> rows)
    {
        // Everything already taken, per scope, read from the model itself. A row whose new name is already held by
        // another element in the same scope is blocked.
        var taken = new Dictionary<string, Dictionary<string, string>>();
        // Take keeps the first key recorded for a name in a scope, and later elements with the
        // same name do not replace it.
        void Take(string scope, string name, string key)
        {
            if (!taken.TryGetValue(scope, out var s)) taken[scope] = s = new Dictionary<string, string>(Cmp);
            if (!s.ContainsKey(name)) s[name] = key;
        }

        // Each view type is its own scope, so a floor plan and a section may share a name.
        // Templates and sheets are left out here, and sheets are scoped by their number instead.
        foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            if (!v.IsTemplate && v is not ViewSheet) Take("view:" + v.ViewType, v.Name, v.UniqueId);
        foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()) Take("sheet", s.SheetNumber, s.UniqueId);
        foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()) Take("family", f.Name, f.UniqueId);
        foreach (ElementType et in new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>())
            Take("type:" + TypeScope(et), et.Name, et.UniqueId);
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Level))) Take("level", e.Name, e.UniqueId);
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Grid))) Take("grid", e.Name, e.UniqueId);
        // Worksets are recorded by name as both name and key, because workset rows also carry the
        // name as their key.
        if (doc.IsWorkshared)
            foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
                Take("workset", w.Name, w.Name);
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material))) Take("material", e.Name, e.UniqueId);
        // Rooms are checked by number, and rooms without a number hold nothing.
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
            if (e is SpatialElement sp && !string.IsNullOrEmpty(sp.Number)) Take("room", sp.Number, sp.UniqueId);

        // Two rows asking for the same new name in one scope: the second one is caught here rather than left to
        // fail inside Revit.
        var wanted = new Dictionary<string, HashSet<string>>();

        foreach (Row r in rows)
        {
            string scope;
            if (r.Kind == "workset")
            {
                if (!doc.IsWorkshared) { r.Status = "missing"; r.Message = "Model paylaşımlı değil. / The model is not workshared."; continue; }
                // This lookup matches the name exactly and is case-sensitive, while the taken map
                // ignores case.
                Workset? w = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().FirstOrDefault(x => x.Name == r.Key);
                if (w is null) { r.Status = "missing"; continue; }
                r.Old = w.Name;
                r.Workset = w.Id;
                scope = "workset";
            }
            else
            {
                Element? e = doc.GetElement(r.Key);
                if (e is null || !Matches(r.Kind, e)) { r.Status = "missing"; continue; }
                r.Element = e;
                // Old holds the value that Write will overwrite: the sheet number, the room
                // number, or the element name.
                r.Old = r.Kind == "sheet" ? ((ViewSheet)e).SheetNumber
                      : r.Kind == "room" ? ((SpatialElement)e).Number ?? ""
                      : e.Name;
                scope = r.Kind == "view" ? "view:" + ((View)e).ViewType
                      : r.Kind == "type" ? "type:" + TypeScope((ElementType)e)
                      : r.Kind;
            }

            // The equality test is case-sensitive, so "L2" to "l2" counts as a real change and is
            // not reported as same.
            if (r.New.Length == 0 || r.New == r.Old) { r.Status = "same"; continue; }
            if (!NamingUtils.IsValidName(r.New)) { r.Status = "invalid"; continue; }

            // For "L2" to "l2" the holder is the row's own key, so the row is not blocked. Names
            // are checked against the model as it stood before the batch, so a name still blocks
            // even if another row renames its holder away.
            string? holder = taken.TryGetValue(scope, out var s) && s.TryGetValue(r.New, out var h) ? h : null;
            if (holder is not null && holder != r.Key) { r.Status = "blocked"; continue; }

            if (!wanted.TryGetValue(scope, out var wantedNames)) wanted[scope] = wantedNames = new HashSet<string>(Cmp);
            // When two rows ask for one name in a scope, the first stays ready and the later one
            // is blocked.
            if (!wantedNames.Add(r.New)) { r.Status = "blocked"; continue; }
            r.Status = "ready";
        }
    }

    /// <summary>The element still is what the scan read — same kind as well as the same id.</summary>
    private static bool Matches(string kind, Element e) => kind switch
    {
        "view" => e is View v && !v.IsTemplate && e is not ViewSheet,
        "sheet" => e is ViewSheet,
        "family" => e is Family,
        "type" => e is ElementType,
        "level" => e is Level,
        "grid" => e is Grid,
        "material" => e is Material,
        "room" => e is SpatialElement && e.Category is not null && IsRoom(e.Category),
        _ => false,
    };

    /// <summary>
    /// Compares the category's id value with the built-in rooms category cast to long.
    /// </summary>
    private static bool IsRoom(Category c) => c.Id.Value == (long)BuiltInCategory.OST_Rooms;

    /// <summary>
    /// The scope a type's name must be unique in. For a <see cref="FamilySymbol"/> it is its family; for other
    /// types it is their class together with their <see cref="ElementType.FamilyName"/>.
    /// </summary>
    private static string TypeScope(ElementType et) => et is FamilySymbol s
        ? "f" + s.Family.Id
        : "s" + et.GetType().Name + ":" + et.FamilyName;

    /// <summary>
    /// The casts rely on Plan having checked the element's kind with Matches. View, family, type,
    /// level, grid and material rows all fall to the default branch and set Element.Name.
    /// </summary>
    private static void Write(Document doc, Row r)
    {
        switch (r.Kind)
        {
            case "sheet": ((ViewSheet)r.Element!).SheetNumber = r.New; break;
            case "workset": WorksetTable.RenameWorkset(doc, r.Workset, r.New); break;
            case "room": ((SpatialElement)r.Element!).Number = r.New; break;
            default: r.Element!.Name = r.New; break;
        }
    }

    /// <summary>
    /// Reason is inserted without Json.Str, and every call passes one of the fixed words
    /// "noDocument" or "failed".
    /// </summary>
    private static string Fail(string reason, string message)
        => "{\"type\":\"modelRename\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
