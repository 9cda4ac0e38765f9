using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

#nullable disable

namespace LanmeTo.Revit;

/// <summary>
/// Sets a 3D view's section box to the current selection plus a 300 mm margin.
/// With nothing selected, turns off the section box of the active 3D view.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SectionBoxCommand : IExternalCommand
{
    public const double MarginMm = 300.0;
    public const string ViewName = "LanmeTo Kesit";

    /// <summary>An isometric box. Outline, not fills, so it reads at toolbar size.</summary>
    public const string Icon =
        "M3 5 L8 2.5 L13 5 V11 L8 13.5 L3 11 Z M3 5 L8 7.5 L13 5 M8 7.5 V13.5";

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uidoc = data.Application.ActiveUIDocument;
        var doc = uidoc?.Document;
        // Any UI language other than Turkish gets the English text.
        bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
        string T(string turkish, string english) => tr ? turkish : english;

        // Family documents are refused along with a missing document, because the command needs
        // project views.
        if (uidoc == null || doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show("LanmeTo", T("Açık bir proje modeli yok.", "No project model is open."));
            return Result.Cancelled;
        }

        try
        {
            var ids = uidoc.Selection.GetElementIds();
            if (ids.Count == 0)
            {
                // With nothing selected, the same button turns the open 3D view's section box OFF.
                if (doc.ActiveView is View3D live && !live.IsTemplate && live.IsSectionBoxActive)
                {
                    // The ownership check runs before the transaction starts, so a view held by
                    // someone else is never touched.
                    if (Owned(doc, live.Id)) return Tell(T("Bu görünüm başka bir kullanıcının elinde.", "This view is owned by another user."));
                    using var drop = new Transaction(doc, "LanmeTo: kesit kutusunu kapat");
                    drop.Start();
                    live.IsSectionBoxActive = false;
                    drop.Commit();
                    return Result.Succeeded;
                }
                return Tell(T("Önce kesit kutusunun saracağı elemanları seçin. Seçim yokken bu düğme açık 3B görünümdeki kesit kutusunu kapatır.",
                              "Select the elements the section box should enclose first. With nothing selected this button turns off the section box of the open 3D view."));
            }

            // Union of the selected elements in MODEL coordinates.
            //
            // BoundingBoxXYZ carries its own Transform, so each box's corners are transformed
            // into model space first, then unioned.
            BoundingBoxXYZ? union = null;
            foreach (var id in ids)
            {
                // Elements without a model extent, such as annotations, return null and are
                // skipped.
                var bb = doc.GetElement(id)?.get_BoundingBox(null);   // model extent, no view needed
                if (bb == null) continue;
                var xf = bb.Transform;
                // A rotated or mirrored transform can swap corners, so min and max are rebuilt per
                // axis after transforming.
                XYZ p = xf.OfPoint(bb.Min), q = xf.OfPoint(bb.Max);
                var lo = new XYZ(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Min(p.Z, q.Z));
                var hi = new XYZ(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), Math.Max(p.Z, q.Z));
                if (union == null) { union = new BoundingBoxXYZ { Min = lo, Max = hi }; continue; }
                union.Min = new XYZ(Math.Min(union.Min.X, lo.X), Math.Min(union.Min.Y, lo.Y), Math.Min(union.Min.Z, lo.Z));
                union.Max = new XYZ(Math.Max(union.Max.X, hi.X), Math.Max(union.Max.Y, hi.Y), Math.Max(union.Max.Z, hi.Z));
            }
            // Reached only when every selected element lacked a bounding box.
            if (union == null)
            {
                return Tell(T("Seçili elemanların modelde bir sınır kutusu yok (ör. yalnızca açıklama seçili).",
                              "The selected elements have no extent in the model (for example only annotations are selected)."));
            }

            // Revit's internal coordinate system is feet (one coordinate unit = 1 ft).
            double marginFt = MarginMm / 304.8;
            // The margin is added on every side, so each dimension grows by twice 0.984 ft, about
            // 600 mm in total.
            var box = new BoundingBoxXYZ
            {
                Min = union.Min - new XYZ(marginFt, marginFt, marginFt),
                Max = union.Max + new XYZ(marginFt, marginFt, marginFt),
            };

            // A template must not take the section box or get modified. Without a usable active
            // 3D view, reuse or create one by name.
            View3D? view = doc.ActiveView is View3D av && !av.IsTemplate ? av : null;

            // In a workshared model each user gets their own view, named with their username.
            string name = ViewName;
            // A detached copy is not shared, so it keeps the plain name.
            if (doc.IsWorkshared && !doc.IsDetached)
            {
                name += " - " + Clean(data.Application.Application.Username);
            }

            using var t = new Transaction(doc, "LanmeTo: seçime kesit kutusu");
            t.Start();

            if (view == null)
            {
                // Reuses a view from an earlier run, matching the name case-insensitively and
                // ignoring templates and perspective views.
                view = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && !v.IsPerspective
                                                        && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

                if (view == null)
                {
                    // Any 3D view family type.
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

                    // The transaction is rolled back before any early return, so no open
                    // transaction is left behind.
                    if (vft == null)
                    {
                        t.RollBack();
                        return Tell(T("Modelde 3B görünüm tipi yok.", "The model has no 3D view type."));
                    }

                    view = View3D.CreateIsometric(doc, vft.Id);
                    try { view.Name = name; } catch { /* name taken; Revit then keeps its auto name */ }
                }
            }

            // A view checked out by someone else cannot be modified.
            if (Owned(doc, view.Id))
            {
                // The rollback also discards a view created earlier in this same transaction.
                t.RollBack();
                return Tell(T("Bu 3B görünüm başka bir kullanıcının elinde; kendi 3B görünümünüzü açıp yeniden deneyin.",
                              "This 3D view is owned by another user; open your own 3D view and try again."));
            }

            // The box is set before it is switched on, so the view never shows a stale box.
            view.SetSectionBox(box);
            view.IsSectionBoxActive = true;
            t.Commit();

            // Viewing it is what makes it readable.
            if (doc.ActiveView!.Id != view.Id) uidoc.ActiveView = view;

            // Zooms only if the view has an open window; otherwise the null check skips the zoom.
            var ui = uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
            ui?.ZoomAndCenterRectangle(box.Min, box.Max);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The error is logged and its text goes back to Revit through message.
            Log.Write("SectionBox", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Informational stops return Cancelled, so they are not reported as failures.
    /// </summary>
    private static Result Tell(string text)
    {
        TaskDialog.Show("LanmeTo", text);
        return Result.Cancelled;
    }

    // Usernames can carry characters Revit rejects in view names; keep only safe ones.
    private static string Clean(string s) =>
        new string(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(s ?? "", c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ' '))).Trim();

    private static bool Owned(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId id)
    {
        // A model that is not workshared has no checkouts, so nothing counts as owned.
        if (!doc.IsWorkshared) return false;
        try
        {
            // Any exception from the status query counts as not owned.
            return Autodesk.Revit.DB.WorksharingUtils.GetCheckoutStatus(doc, id)
                   == Autodesk.Revit.DB.CheckoutStatus.OwnedByOtherUser;
        }
        catch { return false; }
    }
}
