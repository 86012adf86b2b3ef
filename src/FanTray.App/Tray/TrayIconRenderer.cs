using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FanTray.Core.Tray;

namespace FanTray.App.Tray;

/// <summary>Desenha o conteúdo do ícone da bandeja no tamanho real da bandeja e o converte para
/// ícone do Windows.</summary>
public static class TrayIconRenderer
{
    /// <summary>Tamanho do ícone da bandeja para o DPI do sistema.</summary>
    public static int CurrentSize()
        => (16d * GetDpiForSystem() / 96d) switch { <= 17d => 16, <= 21d => 20, <= 26d => 24, _ => 32 };

    public static BitmapSource Render(TrayIconContent content, int size, bool dim = false)
    {
         var visual = new System.Windows.Media.DrawingVisual();
        // Aliased glyphs in display formatting snap to the pixel grid, so text stays crisp at
        // 16–32 px instead of blurring.
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Aliased);
        TextOptions.SetTextFormattingMode(visual, TextFormattingMode.Display);
        RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
        var brush = Brush(content.Color, dim ? 0.35 : 1.0);

        using (var dc = visual.RenderOpen())
        {
            if (content.Shape != TrayIconShape.Circle)
            {
                DrawFittedText(dc, content.Text, brush, size);
            }
            else
            {
                // Bolinha ocupa o ícone.
                var radius = size * 0.42;
                // At 16 px the radius is 6.72, a diameter of about 13.4, which leaves a margin
                // inside the icon.
                dc.DrawEllipse(brush, null, new Point(size / 2.0, size / 2.0), radius, radius);
            }

            if (content.IndicatorColor is { } indicator)
            {
                // At 16 px the diameter is max(3, 3.2) = 3.2 and the pen is 1. At 32 px they are
                // 6.4 and 2. The centre is inset by the radius, so the dot sits in the
                // bottom-right corner.
                var d = Math.Max(3, size / 5d);
                dc.DrawEllipse(Brush(indicator, 1.0), new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, Math.Max(1, size / 16d)),
                    new Point(size - d / 2.0, size - d / 2.0), d / 2.0, d / 2.0);
            }
        }

        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly size ×
        // size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForSystem();

    /// <summary>ICO de <b>uma</b> resolução montado a partir dos pixels do render.</summary>
    public static System.Drawing.Icon ToIcon(BitmapSource bitmap)
    {
        var dim = bitmap.PixelWidth;                  // ícones aqui são quadrados (CurrentSize: 16/20/24/32)
        var pixels = new byte[dim * dim * 4];
        // The stride is dim × 4 because Render always produces Pbgra32, which uses 4 bytes per
        // pixel.
        bitmap.CopyPixels(pixels, dim * 4, 0);
        return new System.Drawing.Icon(new MemoryStream(IcoWriter.Write(dim, pixels)));
    }

    /// <summary>Salva o render como PNG.</summary>
    public static void SavePng(System.Windows.Media.Imaging.BitmapSource bitmap, string path)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var file = System.IO.File.Create(path);
        encoder.Save(file);
    }

    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Condensed);

    private static void DrawFittedText(System.Windows.Media.DrawingContext dc, string text, Brush brush, int size)
    {
        // Reduz a fonte em passos de meio ponto até o texto caber na largura e na altura do ícone,
        // e centraliza em coordenadas inteiras.
        for (var fontSize = size * 0.95; fontSize > 4; fontSize -= 0.5)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Bold, fontSize, brush, 1.0);
            var glyphWidth = ft.WidthIncludingTrailingWhitespace;
            var capHeight = ft.Extent;
            if (glyphWidth <= size && capHeight <= size - 1)
            {
                var x = (size - glyphWidth) / 2.0;
                // The ink is treated as resting on the baseline, so its top sits Baseline − Extent
                // below the origin. Subtracting that offset centres the ink box vertically.
                var y = (size - capHeight) / 2.0 - (ft.Baseline - ft.Extent);
                // Rounding to whole pixels keeps the aliased glyphs from shifting half a pixel.
                dc.DrawText(ft, new System.Windows.Point(Math.Round(x), Math.Round(y)));
                return;
            }
        }
    }

    private static SolidColorBrush Brush(string hex, double opacity)
    {
        // Invalid colour text throws here. The brush is frozen so it is immutable and can be
        // shared.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }
}
