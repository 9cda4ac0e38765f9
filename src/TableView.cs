/*
 * Turns a tab-separated payload into a drafting view drawn as a grid of detail lines with a text
 * note in each filled cell, and answers with a JSON string. Run first parses the payload and
 * rejects a missing name or an empty table. It then checks the model for a clashing view name, a
 * drafting view type and the nearest text type. It writes to the model only in apply mode when
 * that check gives "ready". Preview mode returns the same JSON shape and leaves the model
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit
{
    /// <summary>
    /// Writes a table of values as a new drafting view, in one transaction. It draws
    /// horizontal lines between the rows, vertical lines between the columns, and a text
    /// note in every filled cell. Empty cells stay empty.
    /// Payload rows are tab-separated:
    /// one "M" flag -- "apply" to write, anything else to preview;
    /// one "N" view name;
    /// one "S" scale, then the text size in millimetres;
    /// one "W" list of column widths in millimetres on the sheet, separated by '|';
    /// any number of "R" rows, one cell per column.
    /// The text type is the one whose size is closest to the size asked for.
    /// </summary>
    internal static class TableView
    {
        /// <summary>
        /// Millimetres in one foot, which is the internal length unit of the Revit API.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public static string Run(UIApplication ui, string payload)
        {
            Document doc = ui.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");
            }

            bool apply = false;
            string name = "";
            int scale = 50;
            double textMm = 2.5;
            List<double> widths = new();
            List<string[]> rows = new();
            foreach (string raw in (payload ?? "").Split('\n'))
            {
                string[] parts = raw.TrimEnd('\r').Split('\t');
                // A line with no tab is skipped unless it is a bare "R", which adds a row with no
                // cells.
                if (parts.Length < 2 && parts[0] != "R")
                {
                    continue;
                }

                switch (parts[0])
                {
                    case "M":
                        apply = parts[1].Trim() == "apply";
                        break;
                    case "N":
                        name = parts[1].Trim();
                        break;
                    case "S":
                        {
                            if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0)
                            {
                                scale = n;
                            }

                            if (parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t > 0)
                            {
                                textMm = t;
                            }

                            break;
                        }
                    case "W":
                        // A width that does not parse becomes 30 mm, so "40|x|20" gives 40, 30 and
                        // 20.
                        widths = parts[1].Split('|').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 30).ToList();
                        break;
                    case "R":
                        rows.Add(parts.Skip(1).ToArray());
                        break;
                }
            }

            if (name.Length == 0)
            {
                return Fail("failed", "Görünüm adı yok. / No view name.");
            }

            if (rows.Count == 0)
            {
                return Fail("failed", "Tablo boş. / The table is empty.");
            }

            // The column count is the larger of the width count and the longest row. Missing
            // widths are filled with 30 mm, and surplus widths become empty columns.
            int columns = Math.Max(widths.Count, rows.Max(r => r.Length));
            while (widths.Count < columns)
            {
                widths.Add(30);
            }

            // Template views do not count as a clash, and the name match ignores case.
            bool taken = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Any(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            // TEXT_SIZE is stored in feet, so it is multiplied by 304.8 before it is compared with
            // the requested millimetres. A type without that parameter counts as size 0.
            TextNoteType text = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .OrderBy(t => Math.Abs((t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0) * MmPerFoot - textMm))
                .FirstOrDefault();

            // The order of the checks decides which status wins: a name clash first, then a
            // missing drafting type, then a missing text type.
            string status = taken ? "taken" : type == null ? "noType" : text == null ? "noText" : "ready";
            string viewId = "";
            string reason = "";
            if (apply && status == "ready")
            {
                using Transaction tr = new(doc, "LanmeTo: tabloyu çizim görünüşüne bas");
                tr.Start();
                try
                {
                    // Scale 50 turns a 30 mm sheet width into 30 × 50 / 304.8 ≈ 4.92 ft in the
                    // view.
                    double k = scale / MmPerFoot;   // sheet millimetres to the view drawing's feet
                    ViewDrafting view = ViewDrafting.Create(doc, type.Id);
                    view.Name = name;
                    view.Scale = scale;
                    // The row height is 2.4 times the text size, so 2.5 mm text gives 6 mm rows.
                    double row = textMm * 2.4;
                    double total = widths.Sum();
                    double height = row * rows.Count;

                    void Segment(double x1, double y1, double x2, double y2) => doc.Create.NewDetailCurve(view,
                        Line.CreateBound(new XYZ(x1 * k, y1 * k, 0), new XYZ(x2 * k, y2 * k, 0)));
                    // The loop runs rows.Count + 1 times, drawing the top edge, the bottom edge
                    // and one line between each pair of rows. The grid grows downward from y = 0.
                    for (int r = 0; r <= rows.Count; r++)
                    {
                        Segment(0, -r * row, total, -r * row);
                    }

                    double x = 0;
                    // The loop draws columns + 1 vertical lines. x is advanced only between them,
                    // so widths[columns] is never read.
                    for (int c = 0; c <= columns; c++)
                    {
                        Segment(x, 0, x, -height);
                        if (c < columns)
                        {
                            x += widths[c];
                        }
                    }

                    TextNoteOptions options = new(text.Id) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Bottom };
                    for (int r = 0; r < rows.Count; r++)
                    {
                        double cx = 0;
                        for (int c = 0; c < columns; c++)
                        {
                            string cell = c < rows[r].Length ? rows[r][c].Trim() : "";
                            if (cell.Length > 0)
                            {
                                // Each note sits 0.6 × the text size in from the cell's left line,
                                // with its baseline at the cell's vertical middle.
                                TextNote.Create(doc, view.Id, new XYZ((cx + textMm * 0.6) * k, (-r * row - row / 2) * k, 0), cell, options);
                            }

                            cx += widths[c];
                        }
                    }

                    tr.Commit();
                    status = "done";
                    viewId = view.UniqueId;
                }
                catch (Exception ex)
                {
                    // Rolling back also discards the new view, so a failed apply leaves no partial
                    // table. The exception text is returned as the message.
                    tr.RollBack();
                    status = "failed";
                    reason = ex.Message;
                }
            }

            // ok stays true for taken, noType, noText and failed. Those outcomes are reported only
            // through status.
            return "{\"type\":\"tableView\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview") +
                   ",\"document\":" + Json.Str(doc.Title) + ",\"status\":" + Json.Str(status) +
                   ",\"view\":" + Json.Str(viewId) + ",\"textType\":" + Json.Str(text?.Name ?? "") +
                   ",\"message\":" + Json.Str(reason) + "}";
        }

        private static string Fail(string reason, string message)
            => "{\"type\":\"tableView\",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
    }
}
