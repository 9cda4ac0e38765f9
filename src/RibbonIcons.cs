using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanmeTo.Revit;

/// <summary>
/// Vector ribbon/button icons, drawn at runtime into a WPF
/// <see cref="BitmapSource"/> — no baked resources (same as the Rhino side), so
/// they stay crisp on HiDPI and follow the light palette. The ribbon accepts an
/// image source for <see cref="Autodesk.Revit.UI.PushButtonData.Image"/> and
/// <see cref="Autodesk.Revit.UI.PulldownButtonData.Image"/> directly.
/// </summary>
internal static class RibbonIcons
{
    private static readonly Color Navy = Color.FromRgb(11, 26, 56);
    private static readonly Color Paper = Color.FromRgb(249, 249, 249);
    private static readonly Color Ink = Color.FromRgb(27, 36, 51);

    private const string Mark =
        "M21.75 30.01 L29.53 37.79 L15.51 51.8 L72.57 51.8 L61.94 0 L0 0 L0 51.76 Z "
        + "M15.72 62.95 L29.53 76.75 L21.75 84.53 L0.16 62.95 L0 62.95 L0 121.87 L83.76 121.87 L101.09 62.95 Z";

    // 16px-grid stroke icons (matches the Rhino palette).
    public const string User = "M8 8 a2.6 2.6 0 1 0 0 -5.2 A2.6 2.6 0 0 0 8 8 Z M3 13.5 c0 -2.4 2.2 -4 5 -4 s5 1.6 5 4";
    public const string Gear = "M8 6 a2 2 0 1 0 0 4 a2 2 0 0 0 0 -4 Z M8 2 v1.5 M8 12.5 V14 M2 8 h1.5 M12.5 8 H14 M3.8 3.8 l1 1 M11.2 11.2 l1 1 M12.2 3.8 l-1 1 M4.8 11.2 l-1 1";
    public const string Help = "M2.5 3 h11 v7.5 H8 L5 13 v-2.5 H2.5 Z";
    public const string Globe = "M8 2 a6 6 0 1 0 0 12 A6 6 0 0 0 8 2 Z M2.4 8 h11.2 M8 2 c1.6 1.7 2.5 3.8 2.5 6 S9.6 12.3 8 14 c-1.6 -1.7 -2.5 -3.8 -2.5 -6 S6.4 3.7 8 2 Z";

    /// <summary>The Trail mark as a navy tile (main ribbon-tab icon).</summary>
    public static BitmapSource BrandMark(int size) => Render(size, dc =>
    {
        // At 32 px the corner radius is 7.
        var radius = size * 14.0 / 64.0;
        dc.DrawRoundedRectangle(new SolidColorBrush(Navy), null,
            new Rect(0, 0, size, size), radius, radius);

        var f = Geometry.Parse(Mark).Clone();
        var s = size / 64.0;
        // Mark spans about 101 by 122 units. At size 64 the 0.3282 scale gives about 33 by 40 px,
        // and the offset puts it at x 15.4–48.6 and y 12–52, centred on the tile.
        f.Transform = new MatrixTransform(0.3282 * s, 0, 0, 0.3282 * s, 15.41 * s, 12 * s);
        dc.DrawGeometry(new SolidColorBrush(Paper), null, f);
    });

    /// <summary>Ink 16px-grid stroke glyph for a flat toolbar button.</summary>
    public static BitmapSource Glyph(string path, int size) => Render(size, dc =>
    {
        var g = Geometry.Parse(path).Clone();
        var s = size / 16.0;
        g.Transform = new ScaleTransform(s, s);
        // Stroke width scales with the grid. At 32 px it is 2.8 px.
        var pen = new Pen(new SolidColorBrush(Ink), 1.4 * s)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        dc.DrawGeometry(null, pen, g);
    });

    /// <summary>
    /// A glyph tinted with a brand colour, sitting on a soft tint chip — the
    /// pulldown's menu-row icon (matches the Rhino split buttons).
    /// </summary>
    public static BitmapSource Tinted(string path, int size, Color color) => Render(size, dc =>
    {
        if (size >= 24)
        {
            // Alpha 0x26 is 38/255, about 15 %.
            var chip = Color.FromArgb(0x26, color.R, color.G, color.B); // ~15 %
            var r = size * 6.0 / 32.0;
            dc.DrawRoundedRectangle(new SolidColorBrush(chip), null,
                new Rect(0, 0, size, size), r, r);
        }

        var g = Geometry.Parse(path).Clone();
        // At 32 px, pad is 4.48 and s is 1.44. Below 24 there is no chip, so the glyph fills the
        // square.
        var pad = size >= 24 ? size * 0.14 : 0;
        var s = (size - 2 * pad) / 16.0;
        g.Transform = new MatrixTransform(s, 0, 0, s, pad, pad);
        var pen = new Pen(new SolidColorBrush(color), 1.5 * s)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        dc.DrawGeometry(null, pen, g);
    });

    private static BitmapSource Render(int size, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            draw(dc);

        // At 96 DPI one pixel equals one WPF unit, so size sets both the drawing extent and the
        // bitmap's pixel size. Pbgra32 is the format RenderTargetBitmap renders to.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Freezing makes the bitmap read-only and usable from any thread.
        bmp.Freeze();
        return bmp;
    }
}
