/*
 * Finds datum-like elements that are not pinned in the active project model and pins a chosen set
 * of them. Status returns one JSON list of candidates, giving each one's kind, unique id, name and
 * whether another user owns it. Run takes unique ids as "X" lines and pins each one in its own
 * sub-transaction inside a single outer transaction, then reports a status per id. Both methods
 * return a failure object when no project document is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace LanmeTo.Revit;

/// <summary>
/// Sabitlenmemiş kot, aks, Revit linki, kapsam kutusu, adlı referans düzlemi ve bağlı CAD
/// öğelerini listele. Seçilenleri tek işlemde sabitle (Element.Pinned).
/// </summary>
internal static class PinDatums
{
    public static string Status(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) return Fail("pinStatus", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        var sb = new StringBuilder("{\"type\":\"pinStatus\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"items\":[");
        bool first = true;
        // Writes a comma before every item except the first. The kind string is appended
        // unescaped, so it must be a plain literal.
        void Add(string kind, Element e)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"kind\":\"").Append(kind).Append('"')
              .Append(",\"uid\":").Append(Json.Str(e.UniqueId))
              .Append(",\"name\":").Append(Json.Str(e.Name ?? ""))
              .Append(",\"owned\":").Append(OwnedByOther(doc, e.Id) ? "true" : "false")
              .Append('}');
        }
        // Each kind has its own collector sorted by name, so the items are grouped by kind in this
        // order. The linked CAD items at the end are not sorted.
        foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Where(e => !e.Pinned).OrderBy(e => e.Name)) Add("level", l);
        foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Where(e => !e.Pinned).OrderBy(e => e.Name)) Add("grid", g);
        foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Where(e => !e.Pinned).OrderBy(e => e.Name)) Add("link", l);
        foreach (var s in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType().Where(e => !e.Pinned).OrderBy(e => e.Name)) Add("scopeBox", s);
        foreach (var r in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Where(e => !e.Pinned && !string.IsNullOrWhiteSpace(e.Name)).OrderBy(e => e.Name)) Add("refPlane", r);
        // Modele bağlı (linked) CAD.
        foreach (var im in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Where(e => !e.Pinned && e.IsLinked)) Add("cad", im);
        sb.Append("]}");
        return sb.ToString();
    }

    public static string Run(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) return Fail("pinDatums", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        // Only "X", tab, id lines count. Blank ids are dropped and repeated ids are kept once.
        var ids = (payload ?? "").Split('\n')
            .Select(l => l.TrimEnd('\r').Split('\t')).Where(p => p.Length >= 2 && p[0] == "X")
            .Select(p => p[1].Trim()).Where(s => s.Length > 0).Distinct().ToList();
        if (ids.Count == 0) return Fail("pinDatums", "failed", "Sabitlenecek öğe yok. / Nothing to pin.");

        // Her uid kendi alt işlemiyle; bir öğenin hatası diğerlerini engellemez.
        var rows = new List<(string Uid, string Status, string Message)>();
        int pinned = 0;
        using (var t = new Transaction(doc, "LanmeTo: kot, aks ve linkleri sabitle"))
        {
            t.Start();
            foreach (var uid in ids)
            {
                var el = doc.GetElement(uid);
                // Missing, already pinned and other-user-owned elements get their own status and
                // are not changed.
                if (el == null) { rows.Add((uid, "notFound", "")); continue; }
                if (el.Pinned) { rows.Add((uid, "same", "")); continue; }
                if (OwnedByOther(doc, el.Id)) { rows.Add((uid, "owned", "")); continue; }
                using var sp = new SubTransaction(doc);
                try
                {
                    sp.Start();
                    el.Pinned = true;
                    sp.Commit();
                    pinned++;
                    rows.Add((uid, "done", ""));
                }
                catch (Exception ex)
                {
                    // The rollback is guarded because Start itself may have thrown, or Commit may
                    // already have ended the sub-transaction.
                    if (sp.HasStarted() && !sp.HasEnded()) sp.RollBack();
                    rows.Add((uid, "failed", ex.Message));
                }
            }
            // Rolling back when nothing was pinned leaves the model without an empty transaction,
            // and the rows are still returned.
            if (pinned > 0) t.Commit();
            else t.RollBack();
        }

        // ok stays true even when nothing was pinned. Outcomes per id are done, same, notFound,
        // owned or failed.
        var sb = new StringBuilder("{\"type\":\"pinDatums\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title))
          .Append(",\"pinned\":").Append(pinned.ToString(CultureInfo.InvariantCulture)).Append(",\"rows\":[");
        sb.Append(string.Join(",", rows.Select(s => "{\"uid\":" + Json.Str(s.Uid) + ",\"status\":\"" + s.Status + "\",\"message\":" + Json.Str(s.Message) + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>Öğe ortak çalışmada başka bir kullanıcıya ait mi.</summary>
    static bool OwnedByOther(Document doc, ElementId id)
    {
        // In a model that is not workshared, or when the status query throws, the element is
        // treated as not owned, so it is still listed and attempted.
        if (!doc.IsWorkshared) return false;
        try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Type and reason are inserted unescaped; only the message goes through Json.Str.
    /// </summary>
    static string Fail(string type, string reason, string message) =>
        "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
}
