/*
 * Exposes one frozen square planet bitmap, created once when the class is first used. It first
 * decodes an embedded TIFF and crops its centre square. If that throws for any reason, it renders
 * an 800×800 sphere instead. Fractal sums octaves of Noise to place continents and clouds, a fixed
 * light direction shades the globe and a glow brightens the rim. Freezing lets the bitmap be
 * shared across threads.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

internal static class WallpaperArt
{
    public static readonly BitmapSource Planet = CreatePlanet();

    private static BitmapSource CreatePlanet()
    {
        try
        {
            // If the resource is missing, the stream is null and decoding throws, which falls
            // through to the procedural render.
            using var stream = typeof(WallpaperArt).Assembly.GetManifestResourceStream(
                "WallpaperMusic.Assets.earth-nasa.tif")!;
            var frame = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad)
                .Frames[0];
            // For a 1200×800 frame, side is 800 and the crop starts at (200, 0).
            var side = Math.Min(frame.PixelWidth, frame.PixelHeight);
            var cropped = new CroppedBitmap(
                frame,
                new Int32Rect((frame.PixelWidth - side) / 2, (frame.PixelHeight - side) / 2, side, side));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
        }

        const int renderSize = 800;

        var pixels = new byte[renderSize * renderSize * 4];

        for (var y = 0; y < renderSize; y++)
        {
            for (var x = 0; x < renderSize; x++)
            {
                // Maps each pixel to the range -1..1 around the centre, e.g. x = 600 gives 0.5;
                // pixels with r ≥ 1 lie outside the disc and stay fully transparent zeros.
                var px = (x - (renderSize / 2.0)) / (renderSize / 2.0);
                var py = (y - (renderSize / 2.0)) / (renderSize / 2.0);
                var r = (px * px) + (py * py);
                if (r >= 1) continue;

                var z = Math.Sqrt(1 - r);
                // Scaling by 2.5 stretches the noise across the visible hemisphere.
                var lon = Math.Atan2(px, z) * 2.5;
                var lat = Math.Asin(py) * 2.5;
                var continents = Fractal((lon * 2.0) + 20, (lat * 2.0) + 10);
                // Clouds appear only where the fractal exceeds .47 and reach full cover at .67.
                var clouds = Math.Clamp((Fractal((lon * 4.0) + 80, (lat * 6.0) + 30) - .47) * 5, 0, 1);
                var land = continents > .51;
                // The light comes from the upper left and front; the .025 floor keeps the dark
                // side faintly visible before the power curve deepens it.
                var light = Math.Max(.025, (-.55 * px) - (.65 * py) + (.42 * z));
                light = Math.Pow(light, 1.6);
                // Caps start at |py| = .85 and are full by .95.
                var polarCaps = Math.Clamp((Math.Abs(py) - .85) * 10, 0, 1);
                var red = land ? 65.0 : 18.0;
                var green = land ? 82.0 : 45.0;
                var blue = land ? 81.0 : 75.0;
                var cloudAmount = Math.Max(clouds * .82, polarCaps);
                red = ((red * (1 - cloudAmount)) + (205 * cloudAmount)) * light;
                green = ((green * (1 - cloudAmount)) + (218 * cloudAmount)) * light;
                blue = ((blue * (1 - cloudAmount)) + (231 * cloudAmount)) * light;
                var atmosphere = Math.Pow(1 - z, 10) * Math.Max(.03, light);
                var index = ((y * renderSize) + x) * 4;
                // Only the outermost ring fades: with renderSize 800, edge reaches 1 once r ≤
                // 0.9975, giving an antialiased rim.
                var edge = Math.Clamp((1 - r) * renderSize / 2.0, 0, 1);
                // Bytes are written in B, G, R, A order for Pbgra32, and the colour channels are
                // scaled by edge as well because the format expects premultiplied alpha.
                pixels[index] = (byte)(Math.Clamp(blue + (atmosphere * 150), 0, 255) * edge);
                pixels[index + 1] = (byte)(Math.Clamp(green + (atmosphere * 115), 0, 255) * edge);
                pixels[index + 2] = (byte)(Math.Clamp(red + (atmosphere * 90), 0, 255) * edge);
                pixels[index + 3] = (byte)(edge * byte.MaxValue);
            }
        }

        var image = BitmapSource.Create(
            renderSize, renderSize, 96, 96, PixelFormats.Pbgra32, null, pixels, renderSize * 4);
        image.Freeze();
        return image;
    }
    /// <summary>
    /// Five octaves, each 2.1 times the frequency and .48 times the weight of the last; since Noise
    /// lies in 0..1, the sum stays between 0 and about .99.
    /// </summary>
    private static double Fractal(double x, double y)
    {
        var value = 0.0;
        var amplitude = .53;
        for (var i = 0; i < 5; i++)
        {
            value += Noise(x, y) * amplitude;
            x *= 2.1;
            y *= 2.1;
            amplitude *= .48;
        }
        return value;
    }

    private static double Noise(double x, double y)
    {
        // Hashes a lattice corner to 0..1; the multiplications rely on unchecked integer
        // wrap-around.
        static double Hash(int ix, int iy)
        {
            var h = ix * 374761393 + iy * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16)) / (double)uint.MaxValue;
        }
        var ix = (int)Math.Floor(x);
        var iy = (int)Math.Floor(y);
        var fx = x - ix; var fy = y - iy;
        // Smoothstep easing, e.g. 0.25 becomes 0.15625 while 0.5 stays 0.5, so the corner blend
        // has no visible creases.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        var a = Hash(ix, iy) * (1 - fx) + Hash(ix + 1, iy) * fx;
        var b = Hash(ix, iy + 1) * (1 - fx) + Hash(ix + 1, iy + 1) * fx;
        return a * (1 - fy) + b * fy;
    }
}
