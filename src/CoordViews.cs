/*
 * Builds coordination 3D views in the active Revit project, one view per requested workset, link
 * or NWC row. Scan reports the user worksets, link instances, non-template views and whether a 3D
 * view type exists, as JSON, for the caller to pick from. Run reads a tab-separated payload and
 * checks each row against those same collections. In preview mode it only reports what would
 * happen. In apply mode it creates or updates the views inside one transaction, with a
 * subtransaction per row, so a failing row is undone alone while the successful ones are kept.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Koordinasyon görünümleri: seçilen çalışma seti / bağlantı / NWC için 3B görünüş oluşturur
/// ya da günceller. İki kademe: önizleme (M preview) ve uygulama (M apply); satırlar
/// V \t tür \t kimlik \t ad biçiminde gelir.
/// </summary>
internal static class CoordViews
{
    /// <summary>
    /// Modelin çalışma setleri, bağlantıları, görünüşleri ve 3B görünüş türü olup olmadığı.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        // A missing UI document, a missing document or a family document all lead to the same
        // noDocument failure.
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("coordViewsScan", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        }

        var sb = new StringBuilder("{\"type\":\"coordViewsScan\",\"ok\":true,\"document\":");
        // The workshared flag is sent so the caller can tell an empty workset list apart from a
        // model that has no worksets at all.
        sb.Append(Json.Str(doc.Title)).Append(",\"workshared\":").Append(doc.IsWorkshared ? "true" : "false");
        sb.Append(",\"worksets\":[");
        if (doc.IsWorkshared)
        {
            // Only user worksets are listed, sorted by name with the current culture; their
            // integer id is the value Run later expects in ws rows.
            sb.Append(string.Join(",", new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                .ToWorksets().OrderBy(w => w.Name, StringComparer.CurrentCulture).Select(w =>
                    "{\"id\":" + w.Id.IntegerValue.ToString(CultureInfo.InvariantCulture) + ",\"name\":" + Json.Str(w.Name) + "}")));
        }

        sb.Append("],\"links\":[");
        // Links are identified by UniqueId, which is the value Run looks up for link rows.
        sb.Append(string.Join(",", new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Select(l => "{\"uid\":" + Json.Str(l.UniqueId) + ",\"name\":" + Json.Str(LinkName(doc, l)) + "}")));
        // Run refuses to do anything without a 3D view type, so the caller learns this up front.
        sb.Append("],\"has3d\":").Append(ThreeDType(doc) is not null ? "true" : "false");
        sb.Append(",\"views\":[");
        // Template views are skipped here and in Run, so names shown to the caller match the names
        // Run checks against.
        sb.Append(string.Join(",", new FilteredElementCollector(doc).OfClass(typeof(View))
            .Cast<View>().Where(v => !v.IsTemplate)
            .Select(v => "{\"name\":" + Json.Str(v.Name) + ",\"is3d\":" + (v is View3D ? "true" : "false") + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    public static string Run(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("coordViews", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        }

        var apply = false;
        var items = new List<(string k, string id, string name)>();

        // A null payload is read as empty. Lines may end in CRLF or LF. An M line sets the mode,
        // and the last one wins; only the exact word apply turns on apply mode. For example,
        // V\tws\t1234\tWS-Arch becomes the item (ws, 1234, WS-Arch). Extra fields are ignored, and
        // shorter V lines are dropped.
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var t = line.TrimEnd('\r').Split('\t');
            if (t.Length >= 2 && t[0] == "M")
            {
                apply = t[1] == "apply";
            }
            else if (t.Length >= 4 && t[0] == "V")
            {
                items.Add((t[1].Trim(), t[2].Trim(), t[3].Trim()));
            }
        }

        if (items.Count == 0)
        {
            return Fail("coordViews", "failed", "Satır yok. / No rows.");
        }

        var type3d = ThreeDType(doc);
        if (type3d is null)
        {
            return Fail("coordViews", "failed", "Modelde 3B görünüş türü yok. / The model has no 3D view type.");
        }

        // Collected once before the loop; a non-workshared model gets an empty list, so the
        // workset visibility steps below do nothing.
        var worksets = doc.IsWorkshared
            ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList()
            : new List<Workset>();
        var linkIds = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance)).ToElementIds().ToList();
        var allViews = new FilteredElementCollector(doc).OfClass(typeof(View))
            .Cast<View>().Where(v => !v.IsTemplate).ToList();

        // Each row is (view name, status, message); the statuses are invalid, blocked, notFound,
        // owned, create/update in preview, and created/updated/failed in apply.
        var rows = new List<(string, string, string)>();
        var done = 0;
        // Preview never opens a transaction, so nothing in the model can change in that mode.
        Transaction? tx = null;
        if (apply)
        {
            tx = new Transaction(doc, "LanmeTo: koordinasyon görünümleri");
            tx.Start();
        }
        try
        {
            foreach (var (k, id, name) in items)
            {
                // The checks run in this order, and each row stops at its first failing check:
                // name, clash with a non-3D view, missing target, then checkout by another user.
                if (name.Length == 0 || !NamingUtils.IsValidName(name))
                {
                    rows.Add((name, "invalid", ""));
                    continue;
                }

                // Name matching ignores case, so an existing 3D view called Arch is reused for a
                // row named ARCH.
                var existing = allViews.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                // A non-3D view already holding the name blocks the row instead of being replaced.
                if (existing is not null && existing is not View3D)
                {
                    rows.Add((name, "blocked", ""));
                    continue;
                }
                // Workset ids are compared as invariant-culture integer strings, the same form
                // Scan writes.
                if (k == "ws" && !worksets.Any(w => w.Id.IntegerValue.ToString(CultureInfo.InvariantCulture) == id))
                {
                    rows.Add((name, "notFound", ""));
                    continue;
                }
                // For link rows the id is a UniqueId, so this string lookup finds the instance
                // directly.
                if (k == "link" && doc.GetElement(id) is not RevitLinkInstance)
                {
                    rows.Add((name, "notFound", ""));
                    continue;
                }
                // A view checked out by another user cannot be edited, so the row is reported as
                // owned and not attempted.
                if (existing is not null && Owned(doc, existing.Id))
                {
                    rows.Add((name, "owned", ""));
                    continue;
                }
                if (!apply)
                {
                    rows.Add((name, existing is not null ? "update" : "create", ""));
                    continue;
                }

                // Each row gets its own subtransaction, so a failure rolls back only that row's
                // changes.
                using var sub = new SubTransaction(doc);
                try
                {
                    sub.Start();
                    var view = existing as View3D;
                    if (view is null)
                    {
                        view = View3D.CreateIsometric(doc, type3d.Id);
                        view.Name = name;
                    }
                    // Any view template is detached, so the visibility settings changed below
                    // belong to the view itself.
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    // The view is first reset to show every workset and every hidden link.
                    // Updating an old view then gives the same result as creating a new one. A
                    // kind other than ws, link or nwc leaves everything visible.
                    foreach (var ws in worksets)
                    {
                        view.SetWorksetVisibility(ws.Id, WorksetVisibility.Visible);
                    }

                    // Only link instances currently hidden in this view are collected, and
                    // UnhideElements is called only when there is at least one.
                    var hiddenIds = linkIds.Where(id2 => doc.GetElement(id2)?.IsHidden(view) ?? false).ToList();
                    if (hiddenIds.Count > 0)
                    {
                        view.UnhideElements(hiddenIds);
                    }

                    if (k == "ws")
                    {
                        // Every workset except the chosen one is hidden; with worksets 101, 102
                        // and 103 and id 102, worksets 101 and 103 end up hidden.
                        foreach (var ws in worksets)
                        {
                            var wid = ws.Id.IntegerValue;
                            // The comparison uses the same string form as the check above.
                            if (wid.ToString(CultureInfo.InvariantCulture) != id)
                            {
                                view.SetWorksetVisibility(ws.Id, WorksetVisibility.Hidden);
                            }
                        }
                    }
                    else if (k == "link")
                    {
                        // Yalnız seçili bağlantı görünür kalır; diğer bağlantı örnekleri gizlenir.
                        var hideIds = linkIds.Where(id2 =>
                            doc.GetElement(id2)?.UniqueId != id &&
                            (doc.GetElement(id2)?.CanBeHidden(view) ?? false)).ToList();
                        if (hideIds.Count > 0)
                        {
                            view.HideElements(hideIds);
                        }
                    }
                    else if (k == "nwc")
                    {
                        // Oda ve alan kategorileri gizlenir.
                        foreach (var bic in new[] { BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Areas })
                        {
                            var category = Category.GetCategory(doc, bic);
                            if (category is not null && view.CanCategoryBeHidden(category.Id))
                            {
                                view.SetCategoryHidden(category.Id, true);
                            }
                        }
                    }

                    sub.Commit();
                    // A new view is added once its row has kept it, so that a later row with the
                    // same name updates it rather than creating a second one.
                    if (existing is null) allViews.Add(view);
                    done++;
                    rows.Add((name, existing is not null ? "updated" : "created", ""));
                }
                catch (Exception e)
                {
                    // The subtransaction is rolled back only if it started and has not yet been
                    // committed or rolled back.
                    if (sub.HasStarted() && !sub.HasEnded())
                    {
                        sub.RollBack();
                    }
                    rows.Add((name, "failed", e.Message));
                }
            }

            // This runs only in apply mode; done counts the rows whose subtransaction committed.
            if (tx is not null)
            {
                if (done > 0)
                {
                    // A commit that Revit rolls back keeps no view: those rows failed.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        rows = rows.Select(r => r.Item2 is "created" or "updated" ? (r.Item1, "failed", "Revit değişikliği geri aldı. / Revit rolled the change back.") : r).ToList();
                        done = 0;
                    }
                }
                else
                {
                    // With no successful row the whole transaction is rolled back, so nothing is
                    // committed.
                    tx.RollBack();
                }
            }
        }
        finally
        {
            // Disposing in finally releases the transaction even when an exception escapes the
            // loop.
            tx?.Dispose();
        }

        // Done is 0 in preview, and also after a commit that Revit rolled back.
        var sb = new StringBuilder("{\"type\":\"coordViews\",\"ok\":true,\"mode\":\"").Append(apply ? "apply" : "preview")
            .Append("\",\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"done\":").Append(done.ToString(CultureInfo.InvariantCulture)).Append(",\"rows\":[");
        sb.Append(string.Join(",", rows.Select(s =>
            "{\"name\":" + Json.Str(s.Item1) + ",\"status\":\"" + s.Item2 + "\",\"message\":" + Json.Str(s.Item3) + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Takes the first 3D view family type the collector returns; null means the model has none.
    /// </summary>
    private static ViewFamilyType? ThreeDType(Document doc)
    {
        return new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
    }

    /// <summary>
    /// Bağlantının görünen adı: bağlantı türünün adı (yoksa örneğin adı); sondaki ".rvt" atılır.
    /// </summary>
    private static string LinkName(Document doc, RevitLinkInstance l)
    {
        try
        {
            // Prefers the link type's name and falls back to the instance name. For example,
            // Structure.rvt is shown as Structure, matched without regard to case.
            var name = doc.GetElement(l.GetTypeId())?.Name ?? l.Name ?? "";
            return name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        }
        catch (Exception)
        {
            // Any API exception gives an empty name rather than breaking the Scan output.
            return "";
        }
    }

    /// <summary>
    /// Görünüş başka bir kullanıcının sahipliğindeyse true.
    /// </summary>
    private static bool Owned(Document doc, ElementId id)
    {
        // In a model that is not workshared nothing can be owned by someone else.
        if (!doc.IsWorkshared)
        {
            return false;
        }
        try
        {
            return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser;
        }
        catch (Exception)
        {
            // If the checkout status cannot be read, the view is treated as not owned.
            return false;
        }
    }

    /// <summary>
    /// Callers in this file pass fixed identifiers for type and reason; only the message goes
    /// through Json.Str.
    /// </summary>
    private static string Fail(string type, string reason, string message)
    {
        return "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
    }
}
