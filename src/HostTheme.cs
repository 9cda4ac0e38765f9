using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace LanmeTo.Revit;

/// <summary>
/// Host UI theme detection: UIThemeManager.CurrentTheme, except when the Revit
/// theme is set to "follow system", where the Windows per-user "apps use
/// light/dark" flag answers first.
/// </summary>
internal static class HostTheme
{
    /// <summary>"dark", "light", or null when neither source answers.</summary>
    public static string? Current()
    {
        try
        {
            // The Windows flag is read only when Revit follows the system theme; if it gives no
            // answer, Revit's own theme is used.
            if (UIThemeManager.FollowSystemColorTheme)
            {
                var os = WindowsAppTheme();
                if (os is not null) return os;
            }
            return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light";
        }
        catch (Exception ex) { Log.Write("HostTheme", ex); return null; }
    }

    private static string? WindowsAppTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an integer value counts; a missing key, missing value or other type yields
            // null. 0 means dark.
            if (key?.GetValue("AppsUseLightTheme") is int v)
                return v == 0 ? "dark" : "light";
        }
        catch (Exception) { /* registry unreadable: caller falls back to the Revit theme */ }
        return null;
    }
}
