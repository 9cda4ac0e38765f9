using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit
{
    /// <summary>
    /// Sets one view template on a chosen set of views, or clears it.
    ///
    /// Scan lists the model's templates and its graphic views. Run checks each view
    /// named in the payload and reports what would be written. With "apply" it also
    /// writes the template. Views that already carry the template, cannot take it, or
    /// are checked out by another user are reported and left alone.
    /// </summary>
    internal static class TemplateAssign
    {
        /// <summary>View types offered for a template: plans, sections, elevations, 3D views and details.</summary>
        private static readonly HashSet<ViewType> Graphic = new()
        {
            ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan, ViewType.Section,
            ViewType.Elevation, ViewType.ThreeD, ViewType.EngineeringPlan,
            ViewType.Detail,
        };

        private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

        /// <summary>
        /// Lists the templates, each with the number of views that use it. It also lists
        /// the graphic views, each with its level, template and sheet number. The answer
        /// is JSON.
        /// </summary>
        public static string Scan(UIApplication ui)
        {
            Document doc = ui.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                return Fail("assignScan", "noDocument", NoModel);
            }
            try
            {
                // Sheet number of every view placed on a sheet.
                Dictionary<ElementId, string> sheetOf = [];
                foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                {
                    if (doc.GetElement(vp.SheetId) is ViewSheet sheet)
                    {
                        // A view with several viewports keeps the last sheet number read. Views
                        // not on a sheet are absent here and report an empty sheet.
                        sheetOf[vp.ViewId] = sheet.SheetNumber;
                    }
                }

                List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
                // Only non-template views that carry a template are counted. Templates nobody uses
                // report 0.
                Dictionary<ElementId, int> usedBy = views.Where(v => !v.IsTemplate && v.ViewTemplateId != ElementId.InvalidElementId)
                                                         .GroupBy(v => v.ViewTemplateId).ToDictionary(g => g.Key, g => g.Count());
                StringBuilder sb = new StringBuilder("{\"type\":\"assignScan\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"templates\":[");
                bool first = true;
                foreach (View t in views.Where(v => v.IsTemplate).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"uniqueId\":").Append(Json.Str(t.UniqueId))
                      .Append(",\"name\":").Append(Json.Str(t.Name))
                      .Append(",\"viewType\":").Append(Json.Str(t.ViewType.ToString()))
                      .Append(",\"used\":").Append((usedBy.TryGetValue(t.Id, out int n) ? n : 0).ToString(CultureInfo.InvariantCulture))
                      .Append('}');
                }

                sb.Append("],\"views\":[");
                first = true;
                foreach (View v in views.Where(v => !v.IsTemplate && Graphic.Contains(v.ViewType)).OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Views without a template report an empty name and id.
                    Element tmpl = v.ViewTemplateId != ElementId.InvalidElementId ? doc.GetElement(v.ViewTemplateId) : null;
                    sb.Append("{\"uniqueId\":").Append(Json.Str(v.UniqueId))
                      .Append(",\"name\":").Append(Json.Str(v.Name))
                      .Append(",\"viewType\":").Append(Json.Str(v.ViewType.ToString()))
                      .Append(",\"level\":").Append(Json.Str(v.GenLevel?.Name ?? ""))
                      .Append(",\"template\":").Append(Json.Str(tmpl?.Name ?? ""))
                      .Append(",\"templateId\":").Append(Json.Str(tmpl?.UniqueId ?? ""))
                      .Append(",\"sheet\":").Append(Json.Str(sheetOf.TryGetValue(v.Id, out string num) ? num : ""))
                      .Append('}');
                }

                return sb.Append("]}").ToString();
            }
            catch (Exception ex)
            {
                return Fail("assignScan", "failed", ex.Message);
            }
        }

        /// <summary>
        /// Payload rows are tab-separated:
        /// "M" -- "apply" to write, anything else to preview;
        /// "T" -- the template's unique id, where an empty value clears the template;
        /// "V" -- one view's unique id per row.
        /// Each view is reported as missing, same, invalid, owned, ready, done or failed.
        /// When writing, a failure on one view rolls back that view only.
        /// </summary>
        public static string Run(UIApplication ui, string payload)
        {
            Document doc = ui.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                return Fail("assignApply", "noDocument", NoModel);
            }

            bool apply = false;
            string template = null;
            List<string> views = new();
            foreach (string raw in (payload ?? "").Split('\n'))
            {
                string[] parts = raw.TrimEnd('\r').Split('\t');
                if (parts.Length < 1)
                {
                    continue;
                }

                // A flag with no tab gets an empty value.
                string value = parts.Length >= 2 ? parts[1].Trim() : "";
                if (parts[0] == "M")
                {
                    apply = value == "apply";
                }
                else if (parts[0] == "T")
                {
                    // An empty value means clear. A missing "T" line is different: it stays null
                    // and fails below. The last "T" line wins.
                    template = value;
                }
                else if (parts[0] == "V" && value.Length > 0)
                {
                    // Duplicates are kept. When writing, the second copy of a view reports "same"
                    // after the first is done. In a preview both report "ready".
                    views.Add(value);
                }
            }

            if (template == null)
            {
                return Fail("assignApply", "failed", "Şablon satırı yok. / No template line.");
            }

            // Any non-empty value that is not a template in this model fails the whole request
            // before any view is checked.
            View templateView = template.Length > 0 ? doc.GetElement(template) as View : null;
            if (template.Length > 0 && (templateView == null || !templateView.IsTemplate))
            {
                return Fail("assignApply", "noTemplate", "Şablon modelde bulunamadı. / The template was not found in the model.");
            }

            // An empty template line clears the views' template.
            ElementId target = templateView?.Id ?? ElementId.InvalidElementId;

            List<string> rows = [];
            int done = 0;
            try
            {
                Transaction tr = null;
                // A preview opens no transaction and never reaches the write branch, so its views
                // stop at "ready".
                if (apply) { tr = new Transaction(doc, "LanmeTo: şablon ata"); tr.Start(); }
                try
                {
                    foreach (string unique in views)
                    {
                        string status = "ready", message = "";
                        View v = doc.GetElement(unique) as View;
                        // A template's own unique id counts as missing, so templates are never
                        // changed here.
                        if (v == null || v.IsTemplate)
                        {
                            status = "missing";
                        }
                        else if (v.ViewTemplateId == target)
                        {
                            status = "same";
                        }
                        else if (templateView != null && !v.IsValidViewTemplate(target))
                        {
                            // The template must fit the view's type.
                            status = "invalid";
                        }
                        else if (Owned(doc, v.Id))
                        {
                            status = "owned";
                        }
                        else if (apply)
                        {
                            using SubTransaction sub = new(doc);
                            sub.Start();
                            try
                            {
                                v.ViewTemplateId = target;
                                sub.Commit();
                                status = "done";
                                done++;
                            }
                            catch (Exception ex)
                            {
                                sub.RollBack();
                                status = "failed";
                                message = ex.Message;
                            }
                        }

                        rows.Add("{\"uniqueId\":" + Json.Str(unique) + ",\"status\":" + Json.Str(status) + ",\"message\":" + Json.Str(message) + "}");
                    }

                    tr?.Commit();
                }
                finally
                {
                    // If anything throws before the commit, disposing the started transaction
                    // rolls back every view written so far. The catch below then returns a failure
                    // without the per-view rows.
                    tr?.Dispose();
                }
            }
            catch (Exception ex)
            {
                return Fail("assignApply", "failed", ex.Message);
            }

            // Done counts written views only, so it is always 0 in a preview.
            return "{\"type\":\"assignApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview") +
                   ",\"document\":" + Json.Str(doc.Title) + ",\"done\":" + done.ToString(CultureInfo.InvariantCulture) +
                   ",\"rows\":[" + string.Join(",", rows) + "]}";
        }

        /// <summary>
        /// Tells whether the view is checked out by another user in a workshared model.
        /// </summary>
        private static bool Owned(Document doc, ElementId id)
        {
            // Without worksharing no view is checked out, so none is owned.
            if (!doc.IsWorkshared)
            {
                return false;
            }

            try
            {
                // A failed status lookup counts as not owned. The write is then tried, and any
                // error lands in "failed".
                return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Fail(string type, string reason, string message)
            => "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
    }
}
