/*
 * Reads, compares, writes and copies the annotation styles of the active Revit project, and every
 * command answers with a JSON string. Read lists the model's text note types, its Lines
 * subcategories, its dimension type names, and the dimension type names of the other open
 * projects. Apply parses a tab-separated payload into TextStyle and LineStyle records and compares
 * each with the model's element of the same name, using the ReadText and ReadLine conversions so
 * both sides are in the same form. In apply mode it writes the missing styles, and the differing
 * ones when update is asked, each in its own sub-transaction inside one transaction. CopyDims
 * copies picked dimension types from another open project in a single transaction. Errors a
 * command catches come back as JSON with ok false; per-row failures appear in the rows of an ok
 * result.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Style standard. READS the model's text note types and line styles (the subcategories of
/// Lines) by name; APPLY creates the standard's missing ones and, when asked, rewrites those that
/// differ, inside one transaction: preview writes nothing. Dimension types cannot be built from
/// data, so COPYDIMS copies them from another open project the way template transfer does, after
/// the text types and line styles they use have been set up here.
/// </summary>
internal static class StyleStandard
{
    /// <summary>
    /// Returned by all three commands when there is no active document or the active one is a
    /// family.
    /// </summary>
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    // Revit lengths are internal feet.
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// One text type in payload and JSON form: size in mm, width factor, colour as lowercase
    /// #rrggbb, and background as "opaque" or "transparent". It holds both what the model has and
    /// what the payload wants, so the two can be compared field by field.
    /// </summary>
    private sealed class TextStyle
    {
        public string Name = "", Font = "", Background = "", Color = "";
        public double SizeMm, Width;
        public bool Bold, Italic, Underline;
    }

    /// <summary>
    /// One line style in payload and JSON form, for projection graphics only. Color is "" when the
    /// model's colour is not valid, and Pattern is a pattern name or "Solid".
    /// </summary>
    private sealed class LineStyle
    {
        public string Name = "", Color = "", Pattern = "";
        public int Weight;
    }

    // ------------------------------------------------------------ reading

    private static List<TextNoteType> TextTypes(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The line styles are the subcategories of the Lines category.</summary>
    private static List<Category> LineStyles(Document doc)
        => (Category.GetCategory(doc, BuiltInCategory.OST_Lines)?.SubCategories.Cast<Category>() ?? [])
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Used by Read and CopyDims for both the active model and source projects; the sorting only
    /// orders the names shown.
    /// </summary>
    private static List<DimensionType> DimTypes(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Converts a text type into the TextStyle form, so model values compare directly with payload
    /// values rounded the same way.
    /// </summary>
    private static TextStyle ReadText(TextNoteType t)
    {
        // A parameter the type lacks reads as 0 or empty, like the title block sizes.
        double D(BuiltInParameter p) => t.get_Parameter(p)?.AsDouble() ?? 0;
        // Flags such as bold are read as the integer 1 for on; any other value, or a missing
        // parameter, reads as off.
        int I(BuiltInParameter p) => t.get_Parameter(p)?.AsInteger() ?? 0;
        // LINE_COLOR holds red + green·256 + blue·65536.
        int c = I(BuiltInParameter.LINE_COLOR);
        // The size is worked out as feet times 304.8 and rounded to two decimals, so 0.0082021 ft
        // gives 2.5 mm. A stored colour of 33023 splits into 255, 128 and 0, which gives
        // "#ff8000".
        return new TextStyle
        {
            Name = t.Name,
            Font = t.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "",
            SizeMm = Math.Round(D(BuiltInParameter.TEXT_SIZE) * MmPerFoot, 2),
            Width = Math.Round(D(BuiltInParameter.TEXT_WIDTH_SCALE), 2),
            Bold = I(BuiltInParameter.TEXT_STYLE_BOLD) == 1,
            Italic = I(BuiltInParameter.TEXT_STYLE_ITALIC) == 1,
            Underline = I(BuiltInParameter.TEXT_STYLE_UNDERLINE) == 1,
            Background = I(BuiltInParameter.TEXT_BACKGROUND) == 1 ? "transparent" : "opaque",
            Color = Hex(new Color((byte)(c & 0xff), (byte)((c >> 8) & 0xff), (byte)((c >> 16) & 0xff))),
        };
    }

    /// <summary>
    /// Reads only the projection line weight, colour and pattern of a Lines subcategory; the cut
    /// graphics are not looked at.
    /// </summary>
    private static LineStyle ReadLine(Document doc, Category c)
    {
        // A pattern id that names no element makes Pattern "" instead of failing.
        var pattern = c.GetLinePatternId(GraphicsStyleType.Projection);
        return new LineStyle
        {
            Name = c.Name,
            Weight = c.GetLineWeight(GraphicsStyleType.Projection) ?? 0,
            Color = c.LineColor.IsValid ? Hex(c.LineColor) : "",
            // "Solid" stands for the solid pattern, which has no element of its own.
            Pattern = pattern == LinePatternElement.GetSolidPatternId() ? "Solid" : doc.GetElement(pattern)?.Name ?? "",
        };
    }

    /// <summary>
    /// Always lowercase, so a colour from the payload and one from the model are written the same
    /// way once both pass through Hex.
    /// </summary>
    private static string Hex(Color c) => $"#{c.Red:x2}{c.Green:x2}{c.Blue:x2}";

    /// <summary>
    /// Throws FormatException on a wrong length or a non-hex digit. Apply catches that as
    /// badPayload, and inside a row's write it becomes that row's failure.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        // TrimStart removes every leading '#', so " #FF8000 " becomes "FF8000".
        var h = hex.Trim().TrimStart('#');
        if (h.Length != 6) throw new FormatException("Renk #rrggbb olmalı. / A colour must be #rrggbb: " + hex);
        byte P(int i) => byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(P(0), P(2), P(4));
    }

    /// <summary>
    /// Invariant culture with at most two decimals, so JSON numbers always use a dot: 2.5 gives
    /// "2.5" and 3.0 gives "3".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Strings go through Json.Str; numbers and booleans are written bare.
    /// </summary>
    private static string TextJson(TextStyle t)
        => "{\"name\":" + Json.Str(t.Name) + ",\"font\":" + Json.Str(t.Font) + ",\"sizeMm\":" + N(t.SizeMm)
            + ",\"widthFactor\":" + N(t.Width) + ",\"bold\":" + B(t.Bold) + ",\"italic\":" + B(t.Italic)
            + ",\"underline\":" + B(t.Underline) + ",\"background\":" + Json.Str(t.Background) + ",\"color\":" + Json.Str(t.Color) + "}";

    private static string LineJson(LineStyle l)
        => "{\"name\":" + Json.Str(l.Name) + ",\"weight\":" + l.Weight.ToString(CultureInfo.InvariantCulture)
            + ",\"color\":" + Json.Str(l.Color) + ",\"pattern\":" + Json.Str(l.Pattern) + "}";

    /// <summary>
    /// JSON booleans; bool.ToString would give "True".
    /// </summary>
    private static string B(bool b) => b ? "true" : "false";

    /// <summary>Other open projects, the sources style-dims can copy from.</summary>
    private static IEnumerable<Document> Sources(UIApplication ui, Document doc)
        => ui.Application.Documents.Cast<Document>().Where(d => !d.IsFamilyDocument && !d.Equals(doc) && !d.IsLinked);

    // ------------------------------------------------------- commands

    /// <summary>
    /// The model's text types and line styles, its dimension types, and the dimension types of
    /// every other open project (the names style-dims can copy). Read-only.
    /// </summary>
    public static string Read(UIApplication ui)
    {
        // Read and the other commands need an active project; a family document is refused.
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("styleRead", "noDocument", NoModel);
        try
        {
            // Used for the active model and for each source, so both lists of names come out the
            // same way.
            static string Names(Document d) => string.Join(",", DimTypes(d).Select(t => Json.Str(t.Name)));
            // Builds the whole object in one expression; any Revit exception on the way is
            // returned as a "failed" Fail object.
            return new StringBuilder("{\"type\":\"styleRead\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
                .Append(",\"language\":").Append(Json.Str(ui.Application.Language.ToString()))
                .Append(",\"textTypes\":[").Append(string.Join(",", TextTypes(doc).Select(t => TextJson(ReadText(t)))))
                .Append("],\"lineStyles\":[").Append(string.Join(",", LineStyles(doc).Select(c => LineJson(ReadLine(doc, c)))))
                .Append("],\"dimTypes\":[").Append(Names(doc))
                .Append("],\"sources\":[").Append(string.Join(",", Sources(ui, doc).Select(d =>
                    "{\"title\":" + Json.Str(d.Title) + ",\"dimTypes\":[" + Names(d) + "]}")))
                .Append("]}").ToString();
        }
        catch (Exception e) { return Fail("styleRead", "failed", e.Message); }
    }

    /// <summary>
    /// The payload is tab-separated lines: "M" apply (anything else previews), "U" 1 (rewrite
    /// styles that differ too), "T" name, font, size mm, width factor, bold, italic, underline
    /// (1|0), opaque|transparent, #rrggbb; and "L" name, weight, #rrggbb, pattern name or Solid.
    /// </summary>
    public static string Apply(UIApplication ui, string payload)
    {
        // Parsing runs first, so a malformed payload changes nothing.
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("styleApply", "noDocument", NoModel);
        // Without an "M apply" line the command only previews, and without "U 1" styles that
        // differ are reported but not rewritten.
        bool apply = false, update = false;
        var texts = new List<TextStyle>();
        var lines = new List<LineStyle>();
        // A bad number or colour is reported before any transaction starts.
        try
        {
            // Invariant culture, so "2.5" parses the same on any system locale.
            static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            // Lines with fewer than two fields, unknown tags, or T or L lines with too few fields
            // are skipped silently. A later M or U line overrides an earlier one. Colours are
            // normalised through ParseColor and Hex, so "#FF8000" is stored as "#ff8000".
            foreach (var line in (payload ?? "").Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('\t');
                if (f.Length < 2) continue;
                if (f[0] == "M") apply = f[1].Trim() == "apply";
                else if (f[0] == "U") update = f[1].Trim() == "1";
                else if (f[0] == "T" && f.Length >= 10)
                    texts.Add(new TextStyle
                    {
                        Name = f[1].Trim(), Font = f[2].Trim(), SizeMm = Math.Round(D(f[3]), 2), Width = Math.Round(D(f[4]), 2),
                        Bold = f[5].Trim() == "1", Italic = f[6].Trim() == "1", Underline = f[7].Trim() == "1",
                        Background = f[8].Trim() == "opaque" ? "opaque" : "transparent", Color = Hex(ParseColor(f[9])),
                    });
                else if (f[0] == "L" && f.Length >= 5)
                    lines.Add(new LineStyle
                    {
                        Name = f[1].Trim(), Weight = int.Parse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture),
                        Color = Hex(ParseColor(f[3])), Pattern = f[4].Trim(),
                    });
            }
        }
        catch (Exception e) { return Fail("styleApply", "badPayload", e.Message); }

        // One JSON row per payload style, in payload order, text styles first.
        var rows = new List<string>();
        // Counts only rows that end as created or updated; in preview it stays 0.
        var changed = 0;
        try
        {
            // Names match case-insensitively; among duplicates the first wins.
            var textTypes = TextTypes(doc);
            // The first entry of each case-insensitive group is the first by sorted name, because
            // TextTypes sorts.
            var textByName = textTypes.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var lineByName = LineStyles(doc).GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Pattern names to ids, for checking the payload's pattern names and for setting them.
            var patterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Added after the lookup, so "Solid" (any case) always means the solid pattern, even
            // if an element shares that name.
            patterns["Solid"] = LinePatternElement.GetSolidPatternId();

            // A preview has no transaction; every write below is guarded by apply, so Sub, which
            // needs an open transaction, only runs inside this one.
            Transaction? txn = apply ? new Transaction(doc, "LanmeTo: stil standardı") : null;
            txn?.Start();
            // An exception that leaves the loops skips Commit and reaches the outer catch, so the
            // command reports "failed" and no rows.
            try
            {
                foreach (var want in texts)
                {
                    // target stays null when the model has no type of that name.
                    textByName.TryGetValue(want.Name, out var target);
                    var diff = new List<string>();
                    if (target is not null)
                    {
                        var cur = ReadText(target);
                        if (cur.Font != want.Font) diff.Add("font");
                        // Both sizes were rounded to two decimals, so differences smaller than
                        // that do not count.
                        if (cur.SizeMm != want.SizeMm) diff.Add("size");
                        if (cur.Width != want.Width) diff.Add("width");
                        // Bold, italic and underline are reported together as one "style"
                        // difference.
                        if (cur.Bold != want.Bold || cur.Italic != want.Italic || cur.Underline != want.Underline) diff.Add("style");
                        if (cur.Background != want.Background) diff.Add("background");
                        if (cur.Color != want.Color) diff.Add("color");
                    }
                    // In preview the status stays missing, same or different; noBase and write
                    // results replace it only where they apply.
                    var status = target is null ? "missing" : diff.Count == 0 ? "same" : "different";
                    var message = "";
                    // Missing types are always written; differing ones only when update is on.
                    var needsWrite = status == "missing" || (status == "different" && update);
                    // A new text type is a duplicate of one the model has; a model with none
                    // cannot get one.
                    if (needsWrite && target is null && textTypes.Count == 0) status = "noBase";
                    else if (apply && needsWrite)
                        status = Sub(doc, () => WriteText(target ?? (TextNoteType)textTypes[0].Duplicate(want.Name), want),
                            target is null ? "created" : "updated", out message);
                    // noBase and failed rows do not count.
                    if (status is "created" or "updated") changed++;
                    rows.Add(Row("text", want.Name, status, diff, [], message));
                }

                // Line styles follow the same missing, same or different logic as text types,
                // without a noBase case, because a subcategory is created directly.
                foreach (var want in lines)
                {
                    lineByName.TryGetValue(want.Name, out var target);
                    var diff = new List<string>();
                    if (target is not null)
                    {
                        var cur = ReadLine(doc, target);
                        if (cur.Weight != want.Weight) diff.Add("weight");
                        if (cur.Color != want.Color) diff.Add("color");
                        // Pattern names compare case-insensitively, matching the pattern lookup;
                        // colours are both lowercase hex.
                        if (!string.Equals(cur.Pattern, want.Pattern, StringComparison.OrdinalIgnoreCase)) diff.Add("pattern");
                    }
                    // A pattern this model lacks is named in warnings and left as it is.
                    var warnings = patterns.ContainsKey(want.Pattern) ? new List<string>() : [want.Pattern];
                    // A pattern warning does not change the status, so an unknown pattern can
                    // still show as different on every run.
                    var status = target is null ? "missing" : diff.Count == 0 ? "same" : "different";
                    var message = "";
                    if (apply && (status == "missing" || (status == "different" && update)))
                        status = Sub(doc, () =>
                        {
                            // A missing style becomes a new subcategory of Lines with the wanted
                            // name.
                            var cat = target ?? doc.Settings.Categories.NewSubcategory(Category.GetCategory(doc, BuiltInCategory.OST_Lines)!, want.Name);
                            cat.SetLineWeight(want.Weight, GraphicsStyleType.Projection);
                            cat.LineColor = ParseColor(want.Color);
                            // With an unknown pattern name the pattern is not set, so the
                            // subcategory keeps the one it had.
                            if (patterns.TryGetValue(want.Pattern, out var id)) cat.SetLinePatternId(id, GraphicsStyleType.Projection);
                        }, target is null ? "created" : "updated", out message);
                    if (status is "created" or "updated") changed++;
                    rows.Add(Row("line", want.Name, status, diff, warnings, message));
                }
                // This commits even when some rows failed; their sub-transactions were rolled back.
                txn?.Commit();
            }
            finally { txn?.Dispose(); }
        }
        catch (Exception e) { return Fail("styleApply", "failed", e.Message); }
        // ok is true even when rows failed; each row's status and message tell which.
        return "{\"type\":\"styleApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
            + ",\"document\":" + Json.Str(doc.Title) + ",\"changed\":" + changed.ToString(CultureInfo.InvariantCulture)
            + ",\"rows\":[" + string.Join(",", rows) + "]}";
    }

    /// <summary>
    /// Parameters the type lacks are skipped without error, mirroring ReadText, which reads them as
    /// 0 or empty.
    /// </summary>
    private static void WriteText(TextNoteType t, TextStyle want)
    {
        var c = ParseColor(want.Color);
        t.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(want.Font);
        // Millimetres back to internal feet: 2.5 mm becomes about 0.0082 ft.
        t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(want.SizeMm / MmPerFoot);
        t.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(want.Width);
        t.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(want.Bold ? 1 : 0);
        t.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.Set(want.Italic ? 1 : 0);
        t.get_Parameter(BuiltInParameter.TEXT_STYLE_UNDERLINE)?.Set(want.Underline ? 1 : 0);
        // Transparent is stored as 1 and opaque as 0, the reverse of how ReadText decodes it.
        t.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(want.Background == "transparent" ? 1 : 0);
        // Packs the colour as red + green·256 + blue·65536, so "#ff8000" is stored as 255 +
        // 128·256 = 33023.
        t.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(c.Red + c.Green * 256 + c.Blue * 65536);
    }

    /// <summary>
    /// The payload is "S" with the source project's title and a "D" line per dimension type.
    /// The types are copied in one go; the text types and line styles they use bind to this
    /// model's own of the same name.
    /// </summary>
    public static string CopyDims(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument) return Fail("styleDims", "noDocument", NoModel);
        var source = "";
        var picked = new List<string>();
        // If several "S" lines appear, the last one wins; blank "D" names are dropped.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length >= 2 && f[0] == "S") source = f[1].Trim();
            else if (f.Length >= 2 && f[0] == "D" && f[1].Trim().Length > 0) picked.Add(f[1].Trim());
        }
        // The title has to match exactly, case included. Only other open, non-linked projects
        // qualify.
        var src = Sources(ui, doc).FirstOrDefault(d => d.Title == source);
        if (src is null) return Fail("styleDims", "noSource", "Kaynak belge açık değil. / The source document is not open.");
        if (picked.Count == 0) return Fail("styleDims", "failed", "Ölçü tipi seçilmedi. / No dimension type picked.");

        // Names are collected before any copy, so "exists" reflects the model as it was when the
        // command started.
        var own = new HashSet<string>(DimTypes(doc).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        // Among source types whose names differ only in case, the first sorted one is copied.
        var byName = DimTypes(src).GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var rows = new List<(string Name, string Status, string Message)>();
        // Ids of the pending rows, copied together in one CopyElements call.
        var ids = new List<ElementId>();
        // A type this model already has is never copied over; one the source lacks is notFound.
        foreach (var name in picked.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The checks run in order: a name the model has is "exists" even if the source lacks
            // it.
            if (own.Contains(name)) rows.Add((name, "exists", ""));
            else if (!byName.TryGetValue(name, out var type)) rows.Add((name, "notFound", ""));
            else { ids.Add(type.Id); rows.Add((name, "pending", "")); }
        }

        var copied = 0;
        // No transaction starts when no row is pending.
        if (ids.Count > 0)
        {
            using var tx = new Transaction(doc, "LanmeTo: ölçü tiplerini aktar");
            try
            {
                // Start is inside the try, so a failure to start also marks the pending rows
                // failed.
                tx.Start();
                var cpo = new CopyPasteOptions();
                // Text types, line styles and other types that the copied dimension types use and
                // that share a name with this model's are replaced by the model's own.
                cpo.SetDuplicateTypeNamesHandler(new UseDestination());
                // Identity transform: types have no placement. The result holds the ids of the new
                // elements in this model.
                var created = ElementTransformUtils.CopyElements(src, ids, doc, Transform.Identity, cpo);
                // Committed before the names are read, so the copied names are checked as Revit
                // kept them.
                tx.Commit();
                // A pending row counts as copied only if a created dimension type carries its name.
                var names = new HashSet<string>(created.Select(doc.GetElement).OfType<DimensionType>().Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Status != "pending") continue;
                    // Matching is by name only, case-insensitively; a copy Revit renamed makes the
                    // row "renamed", and it is not counted.
                    var ok = names.Contains(rows[i].Name);
                    if (ok) copied++;
                    rows[i] = (rows[i].Name, ok ? "copied" : "renamed", ok ? "" : "Revit yeni bir adla kopyaladı. / Revit copied it under a new name.");
                }
            }
            catch (Exception e)
            {
                // Rolls back only a transaction that started and has not ended, such as one that
                // failed inside CopyElements.
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                // Every row still pending gets the same exception message.
                for (var i = 0; i < rows.Count; i++)
                    if (rows[i].Status == "pending") rows[i] = (rows[i].Name, "failed", e.Message);
            }
        }
        // ok is true whenever a source and picks were found, even if every row failed or already
        // existed.
        return new StringBuilder("{\"type\":\"styleDims\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"source\":").Append(Json.Str(src.Title))
            .Append(",\"copied\":").Append(copied.ToString(CultureInfo.InvariantCulture))
            .Append(",\"rows\":[").Append(string.Join(",", rows.Select(r => "{\"name\":" + Json.Str(r.Name) + ",\"status\":" + Json.Str(r.Status) + ",\"message\":" + Json.Str(r.Message) + "}")))
            .Append("]}").ToString();
    }

    /// <summary>
    /// Runs one row's write in a sub-transaction, so a failing row is rolled back alone and the
    /// outer transaction keeps the others. It returns ok on success, or "failed" with the exception
    /// message in error.
    /// </summary>
    private static string Sub(Document doc, Action write, string ok, out string error)
    {
        // Stays "" on success, so rows carry an empty message.
        error = "";
        using SubTransaction st = new(doc);
        st.Start();
        try { write(); st.Commit(); return ok; }
        catch (Exception e) { st.RollBack(); error = e.Message; return "failed"; }
    }

    /// <summary>
    /// diff lists the differing fields, for example ["size","color"], and warnings lists pattern
    /// names the model lacks.
    /// </summary>
    private static string Row(string kind, string name, string status, List<string> diff, List<string> warnings, string message)
        => "{\"kind\":" + Json.Str(kind) + ",\"name\":" + Json.Str(name) + ",\"status\":" + Json.Str(status)
            + ",\"diff\":[" + string.Join(",", diff.Select(Json.Str)) + "]"
            + ",\"warnings\":[" + string.Join(",", warnings.Select(Json.Str)) + "]"
            + ",\"message\":" + Json.Str(message) + "}";

    /// <summary>
    /// The error shape used for every command: type, ok false, a reason code and a message.
    /// </summary>
    private static string Fail(string type, string reason, string message)
        => "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason)
            + ",\"message\":" + Json.Str(message) + "}";

    /// <summary>A copied type whose name this model already uses binds to the model's own.</summary>
    private sealed class UseDestination : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// Used by CopyDims through CopyPasteOptions; it answers the same way for every duplicate
        /// name Revit reports.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
