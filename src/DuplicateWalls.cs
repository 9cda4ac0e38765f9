/*
 * Handles exact duplicate walls in two stages, chosen by the payload's M line. Preview takes
 * clusters of wall UniqueIds from G lines. For each distinct wall it reports whether it still
 * exists, who owns it, its level and type, the WarningScan data and its inserts with their
 * positions in millimetres. Apply takes D lines, each pairing a wall to delete with the wall to
 * keep. It deletes inside one transaction, skipping rows whose wall is gone, whose keeper is gone
 * or also marked for deletion, or whose wall is owned by another user. The transaction is
 * committed only if at least one wall was deleted.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Birebir çift duvarları ayıklar.
///
/// İki kademe: önizleme (M preview) kümelerdeki her duvar için kimlik, sahiplik, kat, tür,
/// uyarılar (bkz. WarningScan) ve yerleşik eleman listesini getirir; uygulama (M apply)
/// D satırlarındaki duvarları, tutulacak eş duvar hâlâ varsa ve kendisi silinecekler arasında
/// değilse siler.
/// </summary>
internal static class DuplicateWalls
{
    /// <summary>
    /// Revit's internal length unit is the foot, and one foot is exactly 304.8 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// G lines need at least two fields after the tag and have their blank entries dropped; D lines
    /// carry the wall UniqueId and then the keeper UniqueId. Preview reads only the clusters and
    /// Apply only the rows.
    /// </summary>
    public static string Run(UIApplication ui, string payload)
    {
        var doc = ui.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
        {
            return Fail("noDocument", "Açık bir proje modeli yok. / No project model is open.");
        }

        var apply = false;
        var clusters = new List<string[]>();
        var rows = new List<(string uid, string keeper)>();

        foreach (var line in (payload ?? "").Split('\n'))
        {
            var t = line.TrimEnd('\r').Split('\t');
            if (t.Length >= 2 && t[0] == "M")
            {
                apply = t[1] == "apply";
            }
            else if (t.Length >= 3 && t[0] == "G")
            {
                clusters.Add(t.Skip(1).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray());
            }
            else if (t.Length >= 3 && t[0] == "D")
            {
                rows.Add((t[1].Trim(), t[2].Trim()));
            }
        }

        return apply ? Apply(doc, rows) : Preview(doc, clusters);
    }

    /// <summary>
    /// The walls are deduplicated across clusters and keep their first-seen order; a UniqueId that
    /// no longer resolves to a wall gets exists:false and nothing else.
    /// </summary>
    private static string Preview(Document doc, List<string[]> clusters)
    {
        if (clusters.Count == 0)
        {
            return Fail("failed", "Küme yok. / No clusters.");
        }

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"duplicateWalls\",\"ok\":true,\"mode\":\"preview\",\"document\":").Append(Json.Str(doc.Title)).Append(",\"walls\":[");
        var firstWall = true;
        foreach (var uid in clusters.SelectMany(c => c).Distinct())
        {
            if (!firstWall)
            {
                sb.Append(',');
            }
            firstWall = false;
            sb.Append("{\"uid\":").Append(Json.Str(uid));
            if (doc.GetElement(uid) is not Wall wall)
            {
                sb.Append(",\"exists\":false}");
                continue;
            }

            sb.Append(",\"exists\":true,\"id\":")
                .Append(IdValue(wall.Id).ToString(CultureInfo.InvariantCulture))
                .Append(",\"owned\":").Append(OwnedByOther(doc, wall.Id) ? "true" : "false")
                .Append(",\"level\":").Append(Json.Str(LevelName(doc, wall)))
                .Append(",\"type\":").Append(Json.Str(doc.GetElement(wall.GetTypeId())?.Name ?? ""));
            // Appends into the open wall object, which is closed after the insert list.
            WarningScan.AppendWall(doc, wall, sb);
            // Yerleşik listesi: her eleman için tür kimliği ve konumu (mm).
            sb.Append(",\"insertList\":[");
            var firstInsert = true;
            IList<ElementId> insertIds;
            // FindInserts here includes rectangular openings but leaves out shadows, embedded
            // walls and shared embedded inserts. An exception gives an empty list, so one bad wall
            // does not stop the preview.
            try
            {
                insertIds = wall.FindInserts(true, false, false, false);
            }
            catch (Exception)
            {
                insertIds = new List<ElementId>();
            }
            foreach (var insertId in insertIds)
            {
                // Ids that no longer resolve to an element are skipped.
                if (doc.GetElement(insertId) is not { } insert)
                {
                    continue;
                }
                var point = (insert.Location as LocationPoint)?.Point;
                if (!firstInsert)
                {
                    sb.Append(',');
                }
                firstInsert = false;
                // An insert is identified by its type's UniqueId, or by its .NET class name when
                // it has no type element. Its position is null unless it has a point location.
                sb.Append("{\"type\":").Append(Json.Str(doc.GetElement(insert.GetTypeId())?.UniqueId ?? insert.GetType().Name))
                    .Append(",\"p\":")
                    .Append(point is null ? "null" : "[" + Mm(point.X) + "," + Mm(point.Y) + "," + Mm(point.Z) + "]")
                    .Append('}');
            }
            sb.Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static string Apply(Document doc, List<(string uid, string keeper)> rows)
    {
        if (rows.Count == 0)
        {
            return Fail("failed", "Silinecek duvar yok. / No walls to delete.");
        }
        // Every wall named for deletion goes into this set, so a keeper that is itself scheduled
        // for deletion is refused. With rows (A keep B) and (B keep A), both rows become
        // keeperMissing and both walls stay.
        var removable = new HashSet<string>(rows.Select(r => r.uid), StringComparer.Ordinal);
        var results = new List<(string uid, string status, int removed, string message)>();
        var total = 0;

        using (var tx = new Transaction(doc, "LanmeTo: birebir çift duvarları sil"))
        {
            tx.Start();
            foreach (var (uid, keeperUid) in rows)
            {
                // A wall deleted earlier in this loop, for example as a dependent of another
                // deletion, is reported here as missing.
                if (doc.GetElement(uid) is not Wall element)
                {
                    results.Add((uid, "missing", 0, ""));
                    continue;
                }
                if (doc.GetElement(keeperUid) is not Wall || removable.Contains(keeperUid))
                {
                    // Tutulacak duvar artık yok ya da kendisi de silinecekler listesinde.
                    results.Add((uid, "keeperMissing", 0, ""));
                    continue;
                }
                if (OwnedByOther(doc, element.Id))
                {
                    results.Add((uid, "owned", 0, ""));
                    continue;
                }
                try
                {
                    // Delete returns the ids of every element it removed, including dependents
                    // such as hosted inserts, so removed can be more than 1.
                    var removed = doc.Delete(element.Id)?.Count ?? 0;
                    total += removed;
                    results.Add((uid, "deleted", removed, ""));
                }
                catch (Exception e)
                {
                    results.Add((uid, "failed", 0, e.Message));
                }
            }
            // The transaction is committed only if at least one row reached deleted; otherwise it
            // is rolled back.
            if (results.Any(s => s.status == "deleted"))
            {
                tx.Commit();
            }
            else
            {
                tx.RollBack();
            }
        }

        var sb = new StringBuilder();
        sb.Append("{\"type\":\"duplicateWalls\",\"ok\":true,\"mode\":\"apply\",\"document\":").Append(Json.Str(doc.Title))
            .Append(",\"removed\":").Append(total.ToString(CultureInfo.InvariantCulture)).Append(",\"rows\":[");
        for (var i = 0; i < results.Count; i++)
        {
            var (uid, status, removed, message) = results[i];
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"uid\":").Append(Json.Str(uid)).Append(",\"status\":\"").Append(status).Append('"')
                .Append(",\"removed\":").Append(removed.ToString(CultureInfo.InvariantCulture))
                .Append(",\"message\":").Append(Json.Str(message)).Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static bool OwnedByOther(Document doc, ElementId id)
    {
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
            return false;
        }
    }

    /// <summary>
    /// Walls without a LevelId fall back to their base constraint parameter. Without either, or on
    /// an exception, the level name is empty.
    /// </summary>
    private static string LevelName(Document doc, Wall w)
    {
        try
        {
            var levelId = w.LevelId;
            if (levelId == ElementId.InvalidElementId)
            {
                levelId = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;
            }
            return levelId == ElementId.InvalidElementId ? "" : doc.GetElement(levelId)?.Name ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// The length is rounded to one decimal and trailing zeros are dropped: 1 ft gives 304.8 and 10
    /// ft gives 3048.
    /// </summary>
    private static string Mm(double feet) => Math.Round(feet * MmPerFoot, 1).ToString("0.#", CultureInfo.InvariantCulture);

    private static long IdValue(ElementId id) => id.Value;

    /// <summary>
    /// Every failure carries type duplicateWalls, a fixed reason identifier and an escaped message.
    /// </summary>
    private static string Fail(string reason, string message)
    {
        return "{\"type\":\"duplicateWalls\",\"ok\":false,\"reason\":\"" + reason + "\",\"message\":" + Json.Str(message) + "}";
    }
}
