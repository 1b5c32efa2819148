/*
 * Produces the app logo in several forms from one vector resource: a WPF image, square bitmaps at
 * any pixel size, PNG bytes, exported PNG and ICO files, and a tray icon read from an embedded
 * icon file. Raster is the shared step, Png encodes its output, and Export writes both files from
 * it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

static class BrandAssets
{
    public static ImageSource Logo => (ImageSource)Application.Current.FindResource("AppLogo")!;

    public static BitmapSource Raster(int size)
    {
        var source = (DrawingImage)Logo;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The drawing is scaled by size/64, so the artwork is treated as 64 units square: size
            // 16 gives a factor of 0.25 and size 1024 gives 16.
            context.PushTransform(new ScaleTransform(size / 64d, size / 64d));
            context.DrawDrawing(source.Drawing);
            context.Pop();
        }
        // At 96 DPI one device-independent unit is one pixel, so a size of 48 yields exactly 48 ×
        // 48 pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    static byte[] Png(int size)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Raster(size)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static void Export(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "AppLogo.png"), Png(1024));
        var sizes = new[] { 16, 24, 32, 48, 64, 128, 256 };
        var images = sizes.Select(Png).ToArray();
        using var icon = File.Create(Path.Combine(folder, "AppIcon.ico"));
        using var writer = new BinaryWriter(icon);
        // The ICO header is reserved zero, type 1 and then the image count. A 16-byte directory
        // entry follows for each image, so the first PNG starts at 6 + 7 × 16 = 118.
        writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)sizes.Length);
        var offset = 6 + sizes.Length * 16;
        for (var i = 0; i < sizes.Length; i++)
        {
            // In an ICO entry, a width or height byte of 0 stands for 256.
            writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
            writer.Write((byte)0); writer.Write((byte)0); writer.Write((ushort)1); writer.Write((ushort)32);
            writer.Write(images[i].Length); writer.Write(offset); offset += images[i].Length;
        }
        foreach (var image in images) writer.Write(image);
    }

    public static System.Drawing.Icon TrayIcon()
    {
        using var stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("WallpaperMusic.Assets.AppIcon.ico")!;
        using var icon = new System.Drawing.Icon(stream);
        return (System.Drawing.Icon)icon.Clone();
    }
}
