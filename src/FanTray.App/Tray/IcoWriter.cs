using System.IO;

namespace FanTray.App.Tray;

/// <summary>
/// Encodes a 32-bit pre-multiplied BGRA pixel buffer as DIB-format .ico
/// image data (XOR bitmap + AND mask).
/// </summary>
public static class IcoWriter
{
    /// <summary>
    /// Builds a single-image icon. The buffer must hold size×size top-down BGRA pixels, or this
    /// throws.
    /// </summary>
    public static byte[] Write(int size, byte[] bgraPremultiplied)
    {
        if (bgraPremultiplied.Length != size * size * 4)
            throw new ArgumentException("pixel buffer size mismatch");

        var xorSize = size * size * 4;
        // Each mask row is padded to 32 bits. A 16 px row takes 4 bytes and a 48 px row takes 8.
        var maskStride = ((size + 31) / 32) * 4;
        var maskSize = maskStride * size;
        var dibSize = 40 + xorSize + maskSize;

        // The 22 bytes are the 6-byte directory header plus one 16-byte entry.
        using var ms = new MemoryStream(22 + dibSize);
        using var w = new BinaryWriter(ms);

        // ICONDIR
        w.Write((ushort)0);          // reserved
        w.Write((ushort)1);          // type = icon
        w.Write((ushort)1);          // image count
        // ICONDIRENTRY
        w.Write((byte)(size >= 256 ? 0 : size));
        w.Write((byte)(size >= 256 ? 0 : size));
        w.Write((byte)0);            // palette
        w.Write((byte)0);            // reserved
        w.Write((ushort)1);          // planes
        w.Write((ushort)32);         // bit count
        w.Write(dibSize);            // bytes of image
        w.Write(22);                 // offset of image data

        // BITMAPINFOHEADER (40 bytes)
        w.Write(40);                 // header size
        w.Write(size);               // width
        // In an icon DIB the height covers both the XOR bitmap and the AND mask.
        w.Write(size * 2);           // height includes AND mask
        w.Write((ushort)1);          // planes
        w.Write((ushort)32);         // bits per pixel
        w.Write(0);                  // compression
        w.Write(xorSize + maskSize); // image size
        w.Write(0);                  // x ppm
        w.Write(0);                  // y ppm
        w.Write(0);                  // colors used
        w.Write(0);                  // important colors

        // XOR bitmap: bottom-up BGRA (pixel buffer is already BGRA order).
        for (var y = size - 1; y >= 0; y--)
        {
            for (var x = 0; x < size; x++)
            {
                // The source is indexed top-down, while rows are written from the last row up.
                var i = (y * size + x) * 4;
                var b = bgraPremultiplied[i];
                var g = bgraPremultiplied[i + 1];
                var r = bgraPremultiplied[i + 2];
                var a = bgraPremultiplied[i + 3];

                // Icon colour data is straight (not pre-multiplied) alpha:
                // un-premultiply the pixels, otherwise partially transparent
                // edges come out too dark.
                if (a > 0 && a < 255)
                {
                    // Rounding can push a channel past 255, so it is clamped. For example, b = 100
                    // and a = 128 give 199.
                    b = (byte)Math.Min(255, b * 255 / a);
                    g = (byte)Math.Min(255, g * 255 / a);
                    r = (byte)Math.Min(255, r * 255 / a);
                }

                w.Write(b);
                w.Write(g);
                w.Write(r);
                w.Write(a);
            }
        }
        // AND mask: all zero (alpha governs transparency).
        w.Write(new byte[maskSize]);
        // Flush before ToArray so the writer's buffered bytes reach the stream.
        w.Flush();
        return ms.ToArray();
    }
}
