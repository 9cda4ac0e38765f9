/*
 * Lists the view templates of the active project and of the other open, non-linked project
 * documents as JSON, then copies chosen templates from one of those documents into the active
 * project or replaces same-named ones there. Scan feeds a picker. Run parses the picker's
 * tab-separated answer and gives each picked name a status row. It copies new names in one batch
 * and hands same-named ones to Replace. Early refusals go through Fail, while per-template
 * outcomes travel as rows, and names match case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Copies view templates from another open project into this model (added inside a transaction,
/// duplicate type names resolved to the destination's own copy).
/// </summary>
internal static class TemplateTransfer
{
    /// <summary>
    /// No transaction is opened because both documents are only read. The own list holds the active
    /// model's template names, and each source pairs a document title with its templates and their
    /// view types, in Templates' culture-sorted order.
    /// </summary>
    public static string Scan(UIApplication ui)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("templateScan", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        }

        var sb = new StringBuilder("{\"type\":\"templateScan\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"own\":[");
        sb.Append(string.Join(",", Templates(doc).Select(v => Json.Str(v.Name))));

        sb.Append("],\"sources\":[");
        var first = true;
        foreach (Document other in ui.Application.Documents)
        {
            // Family documents, linked models and the active document itself are skipped, so only
            // other separately opened projects can be sources.
            if (other.IsFamilyDocument || other.Equals(doc) || other.IsLinked)
            {
                continue;
            }

            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            sb.Append("{\"title\":").Append(Json.Str(other.Title)).Append(",\"templates\":[");
            sb.Append(string.Join(",", Templates(other).Select(v => "{\"name\":" + Json.Str(v.Name) + ",\"viewType\":" + Json.Str(v.ViewType.ToString()) + "}")));
            sb.Append("]}");
        }

        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// The payload is lines of tab-separated fields: S then the source title, O then 1 to replace
    /// existing templates, and T then one template name. Short or unknown lines are ignored, and a
    /// later S or O line overrides an earlier one, so S\tOffice\nO\t1\nT\tPlan A means source
    /// Office, replace on, one pick.
    /// </summary>
    public static string Run(UIApplication ui, string? payload)
    {
        Document? doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("templateCopy", "noDocument", "Açık bir proje modeli yok. / No project model is open.");
        }

        var source = "";
        var replace = false;
        var picked = new List<string>();
        foreach (var line in (payload ?? "").Split('\n'))
        {
            var parts = line.TrimEnd('\r').Split('\t');
            if (parts.Length >= 2 && parts[0] == "S")
            {
                source = parts[1].Trim();
            }
            else if (parts.Length >= 2 && parts[0] == "O")
            {
                replace = parts[1].Trim() == "1";
            }
            else if (parts.Length >= 2 && parts[0] == "T" && parts[1].Trim().Length > 0)
            {
                picked.Add(parts[1].Trim());
            }
        }

        Document? srcDoc = null;
        foreach (Document other in ui.Application.Documents)
        {
            // The loop does not stop at a match, so when several open documents share the title,
            // the last one enumerated is used.
            if (!other.IsFamilyDocument && !other.Equals(doc) && !other.IsLinked && other.Title == source)
            {
                srcDoc = other;
            }
        }

        if (srcDoc is null)
        {
            return Fail("templateCopy", "noSource", "Kaynak belge açık değil. / The source document is not open.");
        }

        if (picked.Count == 0)
        {
            return Fail("templateCopy", "failed", "Şablon seçilmedi. / No template picked.");
        }

        // When the source has templates differing only by case, byName keeps the first in
        // Templates' order.
        var own = new HashSet<string>(Templates(doc).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        var byName = Templates(srcDoc).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var status = new List<(string Name, string Status, string Message)>();
        var ids = new List<ElementId>();
        var replacements = new List<(string Name, View Source)>();
        // Each distinct pick gets one row in pick order. A name already in the model becomes
        // pendingReplace when replacing is on and the source has it, otherwise exists. A name the
        // source lacks becomes notFound, and the rest become pending, with their ids joining one
        // batch copy.
        foreach (var name in picked.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (own.Contains(name))
            {
                if (replace && byName.TryGetValue(name, out View? replacingTemplate))
                {
                    replacements.Add((name, replacingTemplate));
                    status.Add((name, "pendingReplace", ""));
                }
                else
                {
                    status.Add((name, "exists", ""));
                }
            }
            else if (!byName.TryGetValue(name, out View? view))
            {
                status.Add((name, "notFound", ""));
            }
            else
            {
                ids.Add(view.Id);
                status.Add((name, "pending", ""));
            }
        }

        var copied = 0;
        // All pending templates share one CopyElements call and one transaction, so a single
        // failure undoes the whole batch.
        if (ids.Count > 0)
        {
            using var tx = new Transaction(doc, "LanmeTo: görünüm şablonu aktar");
            try
            {
                tx.Start();
                var cpo = new CopyPasteOptions();
                cpo.SetDuplicateTypeNamesHandler(new UseDestination());
                ICollection<ElementId> created = ElementTransformUtils.CopyElements(
                    srcDoc, ids, doc, Transform.Identity, cpo);
                // A commit that Revit rolls back leaves no created view: every pending row failed.
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit kopyayı geri aldı. / Revit rolled the copy back.");
                // A pending row counts as copied only if a created view has its name ignoring
                // case; otherwise Revit gave the copy another name, and the row becomes renamed
                // and is not counted.
                var createdNames = new HashSet<string>(created.Select(id => doc.GetElement(id)).OfType<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < status.Count; i++)
                {
                    if (status[i].Status != "pending")
                    {
                        continue;
                    }

                    var ok = createdNames.Contains(status[i].Name);
                    if (ok)
                    {
                        copied++;
                    }

                    status[i] = (status[i].Name, ok ? "copied" : "renamed", ok ? "" : "Revit yeni bir adla kopyaladı. / Revit copied it under a new name.");
                }
            }
            catch (Exception e)
            {
                // A commit that came back uncommitted has already ended the transaction, so
                // rollback runs only for exceptions raised before the commit.
                if (tx.HasStarted() && !tx.HasEnded())
                {
                    tx.RollBack();
                }

                for (var i = 0; i < status.Count; i++)
                {
                    if (status[i].Status == "pending")
                    {
                        status[i] = (status[i].Name, "failed", e.Message);
                    }
                }
            }
        }

        // Replacements run in their own transaction after the batch, so a failed batch does not
        // stop them.
        if (replacements.Count > 0)
        {
            copied += Replace(srcDoc, doc, replacements, status);
        }

        // ok stays true once the request gets this far, and failures appear only in the rows.
        // copied adds new copies to successful replacements.
        var sb = new StringBuilder("{\"type\":\"templateCopy\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"copied\":").Append(copied.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"rows\":[");
        sb.Append(string.Join(",", status.Select(s => "{\"name\":" + Json.Str(s.Name) + ",\"status\":\"" + s.Status + "\",\"message\":" + Json.Str(s.Message) + "}")));
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// An outer transaction holds one sub-transaction per row, so a failing row is undone alone
    /// while the rows that succeeded keep their changes. Each row copies the source template in and
    /// moves every non-template view and view family type off the old template onto the copy. It
    /// then deletes the old template and gives the copy its name. The method returns the number of
    /// rows replaced.
    /// </summary>
    private static int Replace(Document src, Document doc, List<(string Name, View Source)> rows, List<(string Name, string Status, string Message)> status)
    {
        var count = 0;
        using var tx = new Transaction(doc, "LanmeTo: görünüm şablonunu değiştir");
        tx.Start();
        foreach (var (name, _) in rows)
        {
            // Found by exact name; if no pendingReplace row matches, index is -1 and the row's
            // outcome is not recorded.
            var index = status.FindIndex(x => x.Name == name && x.Status == "pendingReplace");
            using var sub = new SubTransaction(doc);
            try
            {
                sub.Start();
                View old = Templates(doc).First(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                View source = rows.First(row => row.Name == name).Source;
                var cpo = new CopyPasteOptions();
                cpo.SetDuplicateTypeNamesHandler(new UseDestination());
                ICollection<ElementId> created = ElementTransformUtils.CopyElements(src, new List<ElementId> { source.Id }, doc, Transform.Identity, cpo);
                View copy = created.Select(id => doc.GetElement(id)).OfType<View>().FirstOrDefault(v => v.IsTemplate) ?? throw new InvalidOperationException("Kopya oluşmadı. / No copy was made.");
                var affected = 0;
                // affected counts retargeted views and becomes the replaced row's message, so
                // three views using the old template give message 3.
                foreach (View candidate in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    if (!candidate.IsTemplate && candidate.ViewTemplateId == old.Id)
                    {
                        candidate.ViewTemplateId = copy.Id;
                        affected++;
                    }
                }

                foreach (ViewFamilyType family in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                {
                    // A view family type that throws while its default template is read or set is
                    // skipped rather than failing the row.
                    try
                    {
                        if (family.DefaultTemplateId == old.Id)
                        {
                            family.DefaultTemplateId = copy.Id;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // The old template is deleted first so that its name is free when the copy is
                // renamed to it.
                doc.Delete(old.Id);
                copy.Name = name;
                sub.Commit();
                count++;
                if (index >= 0)
                {
                    status[index] = (name, "replaced", affected.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
                if (sub.HasStarted() && !sub.HasEnded())
                {
                    sub.RollBack();
                }

                if (index >= 0)
                {
                    status[index] = (name, "failed", e.Message);
                }
            }
        }

        // With no row replaced, the outer transaction is rolled back and the model is left
        // untouched. If the commit does not come back committed, every replaced row is turned into
        // failed and zero is returned.
        if (count > 0)
        {
            // A commit that Revit rolls back replaced nothing.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                for (var i = 0; i < status.Count; i++)
                {
                    if (status[i].Status == "replaced")
                    {
                        status[i] = (status[i].Name, "failed", "Revit değişikliği geri aldı. / Revit rolled the change back.");
                    }
                }

                count = 0;
            }
        }
        else
        {
            tx.RollBack();
        }

        return count;
    }

    /// <summary>
    /// The sequence is lazy, so each enumeration queries the document as it is at that moment.
    /// </summary>
    private static IEnumerable<View> Templates(Document d) =>
        new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.CurrentCulture);

    /// <summary>
    /// type and reason are inserted unescaped, and the callers here pass only fixed identifiers;
    /// the message goes through Json.Str.
    /// </summary>
    private static string Fail(string type, string reason, string message) =>
        "{\"type\":\"" + type + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";

    /// <summary>
    /// Both copy paths use this, and it answers every duplicate type name in a copy the same way
    /// without prompting.
    /// </summary>
    private sealed class UseDestination : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) =>
            DuplicateTypeAction.UseDestinationTypes;
    }
}
