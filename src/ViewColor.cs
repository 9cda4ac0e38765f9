using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

using Color = Autodesk.Revit.DB.Color;

/// <summary>
///     Colours elements in the ACTIVE view only — a view filter visualisation.
///     Nothing is modelled; the view's graphic overrides are set and a solid fill
///     is chosen so the colour reads as a surface, not a wireframe.
/// </summary>
internal static class ViewColor
{
    private const int MaxRefs = 20000;
    private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>
    ///     Element → overrides it had BEFORE this add-in first coloured it, kept
    ///     across calls so "Remove colours" can put the view back exactly as it
    ///     was rather than blindly resetting every override.
    /// </summary>
    private static readonly Dictionary<string, OverrideGraphicSettings> Before = new();

    public static string Run(UIApplication ui, string payload)
    {
        List<Item> items;
        string mode;
        // Any parse exception, including from a null payload, becomes a "failed" reply before the
        // document is touched.
        try { items = Parse(payload, out mode); }
        catch (Exception ex)
        {
            Log.Write("ViewColor parse", ex);
            return Fail("failed", "Renk verisi tanınmadı. / The colour data was not recognised.");
        }

        var uiDoc = ui.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (uiDoc == null || doc == null || doc.IsFamilyDocument)
            return Fail("noDocument", NoModel);

        var view = uiDoc.ActiveView;
        // Sheets, schedules and templates are refused, as is any view that rejects graphic
        // overrides.
        if (view == null || view.IsTemplate || view is ViewSheet || view is ViewSchedule ||
            !view.AreGraphicsOverridesAllowed())
        {
            return Fail("badView", "Açık görünüş renklendirilemiyor; bir plan, kesit, görünüş ya da 3B görünüş açın. / The open view cannot be coloured; open a plan, section, elevation or 3D view.");
        }
        if (items.Count == 0)
            return Fail("failed", "Renklendirilecek eleman yok. / There are no elements to colour.");
        if (items.Count > MaxRefs)
            return Fail("failed", "Eleman çok fazla (" + items.Count + "; en fazla " + MaxRefs + "). / Too many elements (" + items.Count + "; at most " + MaxRefs + ").");

        // Only in a worksharing file, and only refuse on KNOWN ownership by
        // another user.
        if (doc.IsWorkshared)
        {
            try
            {
                // Only a known other-user owner stops the call. If the status check throws, it is
                // logged and colouring goes ahead.
                if (WorksharingUtils.GetCheckoutStatus(doc, view.Id) == CheckoutStatus.OwnedByOtherUser)
                    return Fail("owned", "Bu görünüş başka bir kullanıcıda; renkler yazılamaz. / This view is owned by another user; colours cannot be written.");
            }
            catch (Exception ex) { Log.Write("ViewColor checkout", ex); }
        }

        var fill = SolidFill(doc);
        var missing = new List<string>();
        int done = 0, restored = 0;
        // Restored entries leave Before only once the transaction is committed; a rollback keeps them.
        var restoredKeys = new List<string>();
        // Keys carry document path, title and view id, so the same element id in another view or
        // file keeps its own saved state. Example: "A.rvt|A|312|" + "4512".
        var keyPrefix = doc.PathName + "|" + doc.Title + "|" + view.Id.Value.ToString(CultureInfo.InvariantCulture) + "|";

        // The name differs per mode so the undo list shows which action ran.
        using var tx = new Transaction(doc, mode == "clear" ? "LanmeTo: renkleri temizle" : "LanmeTo: renklendir");
        try
        {
            tx.Start();
            foreach (var item in items)
            {
                // Unfound ids are reported back in "missing" and never abort the batch.
                var element = ElementLookup.ByUniqueId(doc, item.UniqueId);
                if (element == null) { missing.Add(item.UniqueId); continue; }

                var key = keyPrefix + element.Id.Value.ToString(CultureInfo.InvariantCulture);

                if (mode == "clear")
                {
                    if (Before.TryGetValue(key, out var prior))
                    {
                        view.SetElementOverrides(element.Id, prior);
                        // The entry is dropped after the commit, so clearing the same element again
                        // falls to the reset branch.
                        restoredKeys.Add(key);
                        restored++;
                    }
                    else
                    {
                        // Never coloured by us this session => reset its overrides.
                        view.SetElementOverrides(element.Id, new OverrideGraphicSettings());
                    }
                    done++;
                    continue;
                }

                // In apply mode, an item without a valid colour is skipped. It is counted neither
                // in done nor in missing.
                if (item.Color == null) continue;

                Color color = item.Color;
                // Only the first colouring takes a snapshot, so recolouring keeps the true
                // original. The copy constructor stops later edits from reaching the stored
                // settings.
                if (!Before.ContainsKey(key))
                    Before[key] = new OverrideGraphicSettings(view.GetElementOverrides(element.Id));

                // This starts from empty settings, so other overrides the element had are replaced
                // while it is coloured. Clearing brings them back from Before.
                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                overrides.SetCutLineColor(color);
                // Without a solid pattern only line colours change, and the reply reports "solid":
                // false.
                if (fill != null)
                {
                    overrides.SetSurfaceForegroundPatternId(fill.Id);
                    overrides.SetSurfaceForegroundPatternColor(color);
                    overrides.SetCutForegroundPatternId(fill.Id);
                    overrides.SetCutForegroundPatternColor(color);
                }

                view.SetElementOverrides(element.Id, overrides);
                done++;
            }

            if (tx.Commit() != TransactionStatus.Committed) return Fail("failed", "Revit değişikliği geri aldı. / Revit rolled the change back.");
            foreach (var k in restoredKeys) Before.Remove(k);
        }
        catch (Exception ex)
        {
            // Rolling back undoes every override set in this call, so the view is never left half
            // coloured.
            if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            Log.Write("ViewColor", ex);
            return Fail("failed", ex.Message);
        }

        Log.Info("ViewColor: mode=" + mode + " items=" + items.Count + " done=" + done + " restored=" + restored + " missing=" + missing.Count);

        return "{\"type\":\"viewColor\",\"ok\":true,\"mode\":" + Json.Str(mode)
            + ",\"done\":" + done.ToString(CultureInfo.InvariantCulture)
            + ",\"restored\":" + restored.ToString(CultureInfo.InvariantCulture)
            + ",\"solid\":" + (fill != null ? "true" : "false")
            + ",\"missing\":" + Json.Arr(missing)
            + ",\"view\":" + Json.Str(IssueVerify.SafeName(view)) + "}";
    }

    /// <summary>A solid fill pattern, so overrides show as a tint rather than lines.</summary>
    private static FillPatternElement SolidFill(Document doc)
    {
        try
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true);
        }
        catch (Exception ex)
        {
            Log.Write("ViewColor solid", ex);
            return null;
        }
    }

    private sealed class Item
    {
        public string UniqueId = "";
        public Color Color;
    }

    private static List<Item> Parse(string payload, out string mode)
    {
        // The format is a first line starting "LANMETO-COLOR", then tab-separated lines.
        // "M\tclear" sets the mode; the last M line wins, and any value other than clear means
        // apply. "E\tuid\tr\tg\tb" adds an element, e.g. "E\tuid\t255\t0\t0" for red.
        var lines = payload.Replace("\r", "").Split('\n');
        if (lines.Length == 0 || !lines[0].Trim().StartsWith("LANMETO-COLOR", StringComparison.Ordinal))
            throw new InvalidOperationException("Renk verisi tanınmadı / Colour data not recognised.");

        mode = "apply";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<Item>();
        foreach (var raw in lines.Skip(1))
        {
            var p = raw.Split('\t');
            if (p[0] == "M" && p.Length > 1) mode = p[1].Trim() == "clear" ? "clear" : "apply";
            if (p[0] != "E" || p.Length < 2) continue;

            var uid = p[1].Trim();
            // Blank ids are skipped. For duplicates only the first line counts, colour included.
            if (uid.Length == 0 || !seen.Add(uid)) continue;

            var item = new Item { UniqueId = uid };
            // Each component must parse as a byte (0 to 255). Otherwise the element is still
            // listed without a colour, so a clear can still reach it.
            if (p.Length >= 5
                && byte.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
                && byte.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)
                && byte.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
            {
                item.Color = new Color(r, g, b);
            }
            items.Add(item);
        }
        return items;
    }

    private static string Fail(string reason, string message) =>
        "{\"type\":\"viewColor\",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
}
