using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

#nullable disable

namespace LanmeTo.Revit
{
    /// <summary>"Modelde seç / Show in Model": selects the model elements behind issues, schedule rows,
    /// and data-query rows, then zooms the active view to them.
    /// Run on the Revit main thread (ExternalEvent).</summary>
    internal static class ModelSelect
    {
        // A whole-project export is tens of thousands of refs; this is a runaway-input brake,
        // not a product limit.
        private const int MaxRefs = 20000;
        // Bounding boxes are only the zoom target, not the selection - above this many we zoom the
        // first batch rather than poll everything (a 20k-ref export would be hundreds of thousands
        // of geometry queries).
        private const int MaxBoxElements = 5000;
        // Fit the primary's box with 15% headroom on every side.
        private const double Margin = 0.15;

        private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

        /// <summary>Selects the model elements behind the report's requests and zooms.
        /// Never throws - a stale/unsupported request reports back instead.</summary>
        public static string Run(UIApplication ui, string payload)
        {
            // Parse throws on a missing header, so an unrecognised payload becomes a "failed"
            // reply rather than reaching the document.
            List<string> uniqueIds;
            try { uniqueIds = Parse(payload); }
            catch (Exception ex) { Log.Write("ModelSelect parse", ex); return Fail("failed", "Seçim verisi tanınmadı. / The selection data was not recognised."); }

            var uidoc = ui.ActiveUIDocument;
            var doc = uidoc?.Document;
            // Family documents are refused like a missing document, with the "noDocument" reason.
            if (uidoc == null || doc == null || doc.IsFamilyDocument)
            {
                return Fail("noDocument", NoModel);
            }
            // The empty check runs before the size brake, so a header-only payload gets its own
            // message.
            if (uniqueIds.Count == 0)
            {
                return Fail("failed", "Seçilecek eleman yok. / There are no elements to select.");
            }
            if (uniqueIds.Count > MaxRefs)
            {
                return Fail("failed", "Seçilecek eleman çok fazla (" + uniqueIds.Count + "; en fazla " + MaxRefs + "). / Too many elements to select (" + uniqueIds.Count + "; at most " + MaxRefs + ").");
            }

            try
            {
                var ids = new List<ElementId>();
                // Keyed on the element id rather than the UniqueId, so two refs that resolve to
                // the same element select it only once.
                var seen = new HashSet<long>();
                var missing = new List<string>();
                foreach (var uid in uniqueIds)
                {
                    var element = ElementLookup.ByUniqueId(doc, uid);
                    // Unresolved refs are not an error; they go back in "missing" and the rest are
                    // still selected.
                    if (element == null) { missing.Add(uid); continue; }
                    if (seen.Add(element.Id.Value)) ids.Add(element.Id);
                }

                // This replaces the current selection even when every ref was missing, leaving
                // nothing selected.
                uidoc.Selection.SetElementIds(ids);

                var view = uidoc.ActiveView;
                // Short-circuit: with nothing selected there is no zoom target, so Zoom is not
                // called.
                bool zoomed = ids.Count > 0 && Zoom(uidoc, doc, view, ids);

                Log.Info("ModelSelect: refs=" + uniqueIds.Count + " selected=" + ids.Count + " missing=" + missing.Count + " zoomed=" + (zoomed ? "1" : "0"));
                return "{\"type\":\"modelSelect\",\"ok\":true,\"selected\":" + ids.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ",\"missing\":" + Json.Arr(missing)
                    + ",\"zoomed\":" + (zoomed ? "true" : "false")
                    + ",\"view\":" + Json.Str(view == null ? null : IssueVerify.SafeName(view))
                    + "}";
            }
            catch (Exception ex)
            {
                Log.Write("ModelSelect", ex);
                return Fail("failed", ex.Message);
            }
        }

        // ----- zoom: the host's active view only -----

        // 3D views (isometric included - it's just View3D with an orientation), plans, sections,
        // elevations, details and callouts. NOT templates, schedules, sheets, drafting views, legends,
        // panels, graphical column schedules: these own no model extent, so a
        // ZoomAndCenterRectangle on them can't do anything honest.
        internal static readonly HashSet<ViewType> ZoomTypes = new()
        {
            ViewType.ThreeD, ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan,
            ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.AreaPlan,
        };

        internal static bool Zoom(UIDocument uidoc, Document doc, View view, List<ElementId> ids)
        {
            try
            {
                if (view == null || view.IsTemplate || !ZoomTypes.Contains(view.ViewType)) return false;

                // Perspective 3D views are not zoomed.
                if (view is View3D v3 && v3.IsPerspective) return false;

                // Sentinels are overwritten by the first box; "any" guards the case where no
                // element had a box at all.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool any = false;

                // view:null - model space, no annotations: a doorTag's far-flung leader endpoint
                // would stretch the zoom rectangle until it frames nothing.
                foreach (var id in ids.Take(MaxBoxElements))
                {
                    var box = doc.GetElement(id)?.get_BoundingBox(null);
                    if (box == null) continue;
                    any = true;
                    minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y); minZ = Math.Min(minZ, box.Min.Z);
                    maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y); maxZ = Math.Max(maxZ, box.Max.Z);
                }
                if (!any) return false;

                // Headroom, with a 1 ft floor so a near-planar element still gets a usable rectangle.
                double pad = Math.Max(1.0, Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)) * Margin);
                var p1 = new XYZ(minX - pad, minY - pad, minZ - pad);
                var p2 = new XYZ(maxX + pad, maxY + pad, maxZ + pad);

                // Only the UIView of the active view is zoomed; other open tabs are left alone.
                foreach (UIView uiView in uidoc.GetOpenUIViews())
                {
                    if (uiView.ViewId != view.Id) continue;
                    uiView.ZoomAndCenterRectangle(p1, p2);
                    return true;
                }
                return false; // host not open as a view tab - selection stays, plugin notes it
            }
            catch (Exception ex)
            {
                Log.Write("ModelSelect zoom", ex);
                return false;
            }
        }

        // ----- parsing: the sidecar vocabulary, head "LANMETO-SELECT" -----

        /// <summary>v1 rows: "E&lt;TAB&gt;&lt;UniqueId&gt;". De-duped, order kept — unknown lines skipped.</summary>
        private static List<string> Parse(string payload)
        {
            // CRs are dropped so CRLF payloads split the same; the first line must carry the
            // header.
            var lines = payload.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || !lines[0].Trim().StartsWith("LANMETO-SELECT", StringComparison.Ordinal))
                throw new InvalidOperationException("Seçim verisi tanınmadı / Selection data not recognised.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>();
            foreach (var line in lines.Skip(1))
            {
                // Only the first tab field after "E" is the id; any further fields are ignored.
                if (!line.StartsWith("E\t", StringComparison.Ordinal)) continue;
                var f = line.Substring(2).Split('\t');
                var uniqueId = f[0].Trim();
                // Blank ids are dropped; de-duplication is ordinal, so ids differing only in case
                // stay separate.
                if (uniqueId.Length > 0 && seen.Add(uniqueId)) result.Add(uniqueId);
            }
            return result;
        }

        private static string Fail(string reason, string message) =>
            "{\"type\":\"modelSelect\",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
    }
}
