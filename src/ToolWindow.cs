using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
///     A non-modal window that shows ONE LanmeTo tool inside Revit on a web
///     surface. One window per tool: opening a tool that is already open raises
///     its window instead of stacking copies.
/// </summary>
internal sealed class ToolWindow : Window
{
    private static readonly Dictionary<string, ToolWindow> Open = new(StringComparer.Ordinal);
    /// <summary>
    /// \z rather than $ so a trailing newline fails the check. The name goes unescaped into the
    /// surface id and the page query.
    /// </summary>
    private static readonly Regex ToolName = new("^[a-z0-9-]{1,32}\\z", RegexOptions.CultureInvariant);

    private readonly WebSurface _surface;
    private readonly string _tool;

    private ToolWindow(Bridge bridge, string tool, IntPtr owner)
    {
        _tool = tool;

        Title = "LanmeTo";
        Width = 1180;
        Height = 780;
        MinWidth = 560;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = owner != IntPtr.Zero
            ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;

        // An owned window stays above Revit and closes with it; without an
        // owner it just floats over the screen.
        if (owner != IntPtr.Zero)
            new WindowInteropHelper(this).Owner = owner;

        _surface = new WebSurface(bridge, "tool:" + tool, "/revit/arac?t=" + tool);
        Content = _surface;

        // Dropping the entry on close lets the next Show build a new window instead of activating
        // a closed one.
        Closed += (_, _) =>
        {
            _surface.Close();
            Open.Remove(_tool);
        };
    }

    public static string Show(UIApplication ui, Bridge bridge, string tool)
    {
        tool = (tool ?? "").Trim();
        if (!ToolName.IsMatch(tool))
            return "{\"type\":\"toolWindow\",\"ok\":false,\"message\":" +
                   Json.Str("Bilinmeyen araç. / Unknown tool.") + "}";

        try
        {
            if (Open.TryGetValue(tool, out var existing))
            {
                // Restore first, so raising a minimised window actually brings it into view.
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                return "{\"type\":\"toolWindow\",\"ok\":true,\"tool\":" + Json.Str(tool) + "}";
            }

            var owner = IntPtr.Zero;
            // If the handle cannot be read, the window is left unowned and is centred on the
            // screen.
            try { owner = ui.MainWindowHandle; } catch (Exception) { /* optional */ }

            var window = new ToolWindow(bridge, tool, owner);
            Open[tool] = window;
            window.Show();

            return "{\"type\":\"toolWindow\",\"ok\":true,\"tool\":" + Json.Str(tool) + "}";
        }
        catch (Exception ex)
        {
            Log.Write("ToolWindow " + tool, ex);
            return "{\"type\":\"toolWindow\",\"ok\":false,\"message\":" + Json.Str(ex.Message) + "}";
        }
    }

    /// <summary>Close every tool window.</summary>
    public static void CloseAll()
    {
        // Close raises Closed, which removes from Open. Enumerating a copy avoids changing the
        // dictionary while it is being walked.
        foreach (var window in new List<ToolWindow>(Open.Values))
        {
            try { window.Close(); }
            catch (Exception) { /* best effort */ }
        }
    }
}
