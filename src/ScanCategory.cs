using Autodesk.Revit.DB;

namespace LanmeTo.Revit;

/// <summary>
/// The category keys of the model scan, which workset-move reads back. A key is a BuiltInCategory
/// name, spelled as Renumber and FamilyHarvest write it ("OST_Walls"), and for walls it may carry
/// the wall's kind after a colon ("OST_Walls:Curtain"), since curtain and stacked walls often live
/// on worksets of their own.
/// </summary>
internal static class ScanCategory
{
    public static bool TryParse(string? key, out BuiltInCategory bic, out WallKind? kind)
    {
        bic = BuiltInCategory.INVALID;
        kind = null;
        string[] parts = (key ?? "").Split(':');
        if (parts.Length > 2) return false;
        if (!IsName(parts[0]) || !Enum.TryParse(parts[0], out bic) || bic == BuiltInCategory.INVALID) return false;
        if (parts.Length == 1) return true;
        // Only walls have a kind, and Unknown is no kind the page can choose.
        if (bic != BuiltInCategory.OST_Walls || !IsName(parts[1]) || !Enum.TryParse(parts[1], out WallKind wk)
            || wk == WallKind.Unknown) return false;
        kind = wk;
        return true;
    }

    // Names only, in their exact spelling: a number would parse as any value of the enum.
    private static bool IsName(string s) => s.Length > 0 && char.IsLetter(s[0]) && s.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// <summary>Whether an element of the key's category also has the key's kind.</summary>
    public static bool Matches(Element e, WallKind? kind)
    {
        if (kind is null) return true;
        try { return e is Wall w && w.WallType?.Kind == kind; }
        catch (Exception) { return false; }
    }
}
