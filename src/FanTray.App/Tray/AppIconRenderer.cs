/*
 * Draws the icon into a square bitmap of any requested size. It layers a hexagon, a dark circular
 * well, five swept blades and a hub into a DrawingVisual, then rasterises that into a frozen PBGRA
 * bitmap. Sizes of 24 or less drop the outline stroke and inner ring and use larger well, fan and
 * hub ratios. WriteIco renders every entry of Sizes, PNG-encodes each one, and writes the ICO
 * directory followed by the PNG blobs in the same order.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FanTray.App.Tray;

/// <summary>
/// Draws the FanTray brand icon (an amber propeller in a dark well inside an
/// amber hexagonal chip) in code, rendered to 32-bit pre-multiplied BGRA bitmaps.
/// </summary>
public static class AppIconRenderer
{
    /// <summary>
    /// Each entry becomes one icon frame, in this order; 256 is stored as 0 in the byte-sized
    /// directory fields.
    /// </summary>
    public static readonly int[] Sizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };

    public static BitmapSource Render(int size)
    {
        var visual = new DrawingVisual();
        var s = (double)size;
        var small = size <= 24; // tiny sizes: flat fills, no extra rings
        using (var dc = visual.RenderOpen())
        {
            var c = new Point(s / 2, s / 2);
            // With a radius of half the size, the top and bottom vertices of the pointy-top
            // hexagon touch the bitmap edges.
            var r = s * 0.5;

            // Outer hexagonal chip.
            var bg = new LinearGradientBrush(
                Color.FromRgb(0xF5, 0xBC, 0x5F), Color.FromRgb(0xC9, 0x84, 0x2B), 90);
            // The large-size outline is inset by s/128, half of the s/64 pen width; for size 128
            // the pen is 2 px wide and the hexagon radius is 64 - 1 = 63.
            dc.DrawGeometry(bg, small ? null : new Pen(new SolidColorBrush(Color.FromRgb(0xB4, 0x6F, 0x19)), Math.Max(1, s / 64)),
                Hexagon(c, r - (small ? 0 : s / 128)));

            // Dark well.
            var wellR = r * (small ? 0.74 : 0.7);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x03, 0x10, 0x1C)), null, c, wellR, wellR);
            if (!small)
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(0x03, 0x22, 0x3F)), s / 40), c,
                    wellR * 0.93, wellR * 0.93);

            // Propeller: five swept blades + hub.
            var blade = new LinearGradientBrush(
                Color.FromRgb(0xFC, 0xD3, 0x4D), Color.FromRgb(0xE1, 0x9F, 0x41), new Point(0, 0), new Point(1, 1));
            // One frozen brush is shared by all five blades; the (0,0)-(1,1) gradient maps to each
            // blade's own bounding box.
            blade.Freeze();
            var fanR = wellR * (small ? 0.92 : 0.86);
            // Rotations of 0, 72, 144, 216 and 288 degrees space the blades evenly.
            for (var i = 0; i < 5; i++)
                dc.DrawGeometry(blade, null, Blade(c, fanR, i * 72, small));

            // Blade roots start at 0.22 of fanR, inside the 0.26 or 0.30 hub radius, so drawing
            // the hub last hides them.
            var hubR = fanR * (small ? 0.30 : 0.26);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x03, 0x10, 0x1C)),
                new Pen(new SolidColorBrush(Color.FromRgb(0xE1, 0x9F, 0x41)), Math.Max(1, s / 40)), c, hubR, hubR);
        }

        // At 96 DPI one drawing unit is one pixel, so the visual's size-by-size coordinates fill
        // the bitmap exactly.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Pointy-top hexagon (vertices at 60° steps, starting at top).</summary>
    private static Geometry Hexagon(Point c, double r)
    {
        var g = new StreamGeometry();
        using (var sc = g.Open())
        {
            for (var i = 0; i < 6; i++)
            {
                // The -90 degree offset puts vertex 0 straight up, because screen Y grows
                // downward; i = 1 lands at -30 degrees.
                var a = (60 * i - 90) * Math.PI / 180;
                var p = new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
                if (i == 0)
                    sc.BeginFigure(p, true, true);
                else
                    sc.LineTo(p, true, true);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>One fan blade: a curved spoke sweeping from the hub to the tip.</summary>
    private static Geometry Blade(Point c, double r, double rotation, bool small)
    {
        Point P(double angleDeg, double radius)
        {
            // 0 degrees points up, and rotation turns the whole blade about the centre.
            var a = (angleDeg + rotation - 90) * Math.PI / 180;
            return new Point(c.X + Math.Cos(a) * radius, c.Y + Math.Sin(a) * radius);
        }

        // At small sizes the hub-edge and trailing-edge angles are scaled by 1.25, so the hub span
        // grows from 42 to 52.5 degrees.
        var w = small ? 1.25 : 1.0; // trailing-edge width
        var g = new StreamGeometry();
        using (var sc = g.Open())
        {
            // The figure is closed, so after the two curves a straight edge along the hub joins
            // the trailing end back to this start.
            sc.BeginFigure(P(-8 * w, r * 0.22), true, true);   // leading hub edge
            sc.BezierTo(P(-2, r * 0.70), P(18, r * 0.98), P(44, r * 0.96), true, true);   // up the leading edge to the tip
            sc.BezierTo(P(52, r * 0.80), P(44 * w, r * 0.45), P(34 * w, r * 0.22), true, true); // back down the trailing edge
        }
        g.Freeze();
        return g;
    }

    /// <summary>Writes a multi-resolution .ico (PNG-compressed frames).</summary>
    public static void WriteIco(string path)
    {
        // Frames are materialised first because the directory needs the frame count and every PNG
        // length before any image data is written.
        var frames = Sizes
            .Select(size =>
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(Render(size)));
                using var ms = new MemoryStream();
                enc.Save(ms);
                return (size, png: ms.ToArray());
            })
            .ToList();

        // GetFullPath gives a bare file name a directory, so GetDirectoryName is not empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        using var w = new BinaryWriter(stream);
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)frames.Count);
        // The image data starts after the 6-byte header and one 16-byte entry per frame; with nine
        // sizes that is 150.
        var offset = 6 + 16 * frames.Count;
        foreach (var (size, png) in frames)
        {
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((ushort)1);
            w.Write((ushort)32);
            // Each entry records its PNG length and absolute offset, and the offset then advances
            // past that frame.
            w.Write(png.Length);
            w.Write(offset);
            offset += png.Length;
        }
        // Blobs are written in the same order as the entries, which keeps the computed offsets
        // valid.
        foreach (var (_, png) in frames)
            w.Write(png);
    }
}
