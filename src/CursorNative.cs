/*
 * Win32 interop for the system cursors. Create turns a WPF bitmap into a 32-bit color DIB plus a
 * 1-bit mask and hands both to CreateIconIndirect, and Replace installs the result for one role.
 * WindowsCursorBackend builds on these: it starts a CursorGuard before its first change, hides the
 * pointer by putting a transparent image into every role, and shows the custom design after
 * RestoreDefaults.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

static class CursorNative
{
    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public uint X, Y;
        public nint Mask, Color;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint CreateIconIndirect(ref IconInfo icon);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetIconInfo(nint cursor, out IconInfo icon);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetSystemCursor(nint cursor, uint role);

    [DllImport("user32.dll")]
    static extern bool DestroyCursor(nint cursor);

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, ImageSize;
        public int XPels, YPels;
        public uint Used, Important;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public uint Colors;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct GdiBitmap
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, Bits;
        public nint Data;
    }
    [DllImport("gdi32.dll", SetLastError = true)]
    static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits,
        nint section, uint offset);
    [DllImport("gdi32.dll", SetLastError = true)]
    static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[] bits);
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint handle);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW", SetLastError = true)]
    static extern int GetObject(nint bitmap, int size, out GdiBitmap data);
    [DllImport("gdi32.dll", SetLastError = true)]
    static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfo info, uint usage);

    internal static bool RestoreDefaults() => SystemParametersInfo(0x0057, 0, 0, 0);

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePoint { public int X, Y; }
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out NativePoint point);
    internal static bool Position(out NativePoint point) => GetCursorPos(out point);

    [DllImport("user32.dll", EntryPoint = "LoadCursorW", SetLastError = true)]
    static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")]
    static extern nint GetDC(nint window);
    [DllImport("user32.dll")]
    static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint parameter, nint value, uint flags);

    /// <summary>
    /// These 13 roles are blanked in hidden mode, while the show path replaces only 32512 and,
    /// optionally, 32649.
    /// </summary>
    internal static readonly uint[] Roles =
    [32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650];

    internal static nint Create(BitmapSource image, double hotspotX, double hotspotY)
    {
        // Pixels are copied as premultiplied BGRA, so a fully transparent pixel has all four bytes
        // zero.
        var source = image.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? image : new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        // Header size 40 is the size of BITMAPINFOHEADER. The negative height makes the DIB
        // top-down, matching the row order of CopyPixels.
        var bitmapInfo = new BitmapInfo
        {
            Header = new BitmapInfoHeader
            {
                Size = 40, Width = width, Height = -height,
                Planes = 1, BitCount = 32
            }
        };
        var color = CreateDIBSection(nint.Zero, ref bitmapInfo, 0, out var colorBits, nint.Zero, 0);
        if (color == nint.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        nint mask = nint.Zero;
        try
        {
            Marshal.Copy(pixels, 0, colorBits, pixels.Length);
            // Mask rows are padded to a multiple of 16 bits: width 48 gives (63 / 16) × 2 = 6
            // bytes, and width 20 gives 4.
            var stride = ((width + 15) / 16) * 2;
            var maskBits = new byte[stride * height];
            // Only pixels with alpha exactly 0 get a set mask bit, most significant bit first: x =
            // 10 sets 0x20 in byte 1 of its row.
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (pixels[(y * width + x) * 4 + 3] == 0)
                        maskBits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
            mask = CreateBitmap(width, height, 1, 1, maskBits);
            if (mask == nint.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The hotspot fraction is scaled to the last pixel index and clamped, so 0 gives the
            // first pixel and 1 the last, even for out-of-range input.
            var info = new IconInfo
            {
                IsIcon = false,
                X = (uint)Math.Clamp(Math.Round(hotspotX * (width - 1)), 0, width - 1),
                Y = (uint)Math.Clamp(Math.Round(hotspotY * (height - 1)), 0, height - 1),
                Color = color, Mask = mask
            };
            var cursor = CreateIconIndirect(ref info);
            if (cursor == nint.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return cursor;
        }
        finally
        {
            // CreateIconIndirect copies both bitmaps, so they are deleted here whether the call
            // succeeded or failed.
            DeleteObject(color);
            if (mask != nint.Zero) DeleteObject(mask);
        }
    }

    internal static void Replace(uint role, BitmapSource image, double x, double y)
    {
        var cursor = Create(image, x, y);
        // On success the system takes over the cursor handle, so it is destroyed here only on
        // failure.
        if (!SetSystemCursor(cursor, role))
        {
            DestroyCursor(cursor);
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    internal static void Destroy(nint cursor) => DestroyCursor(cursor);

    internal static (uint HotspotX, uint HotspotY, bool IsIcon) Inspect(nint cursor)
    {
        if (!GetIconInfo(cursor, out var info))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // GetIconInfo hands back new bitmaps owned by the caller, so they are deleted even though
        // only the hotspot is read.
        try { return (info.X, info.Y, info.IsIcon); }
        finally
        {
            if (info.Color != nint.Zero) DeleteObject(info.Color);
            if (info.Mask != nint.Zero) DeleteObject(info.Mask);
        }
    }

    internal static bool SystemRoleIsTransparent(uint role)
    {
        // LoadCursor with no instance returns the shared cursor for the role, which is not
        // destroyed here; only the bitmaps from GetIconInfo are.
        var cursor = LoadCursor(nint.Zero, (nint)role);
        if (cursor == nint.Zero || !GetIconInfo(cursor, out var info))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        nint dc = nint.Zero;
        try
        {
            if (info.Color == nint.Zero) return false;
            if (GetObject(info.Color, Marshal.SizeOf<GdiBitmap>(), out var bitmap) == 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var header = new BitmapInfo { Header = new BitmapInfoHeader
                { Size = 40, Width = bitmap.Width, Height = -bitmap.Height, Planes = 1, BitCount = 32 } };
            var pixels = new byte[bitmap.Width * bitmap.Height * 4];
            dc = GetDC(nint.Zero);
            if (GetDIBits(dc, info.Color, 0, (uint)bitmap.Height, pixels, ref header, 0) == 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // Returns true only when every byte, alpha included, is zero, as in the hidden image
            // WindowsCursorBackend installs.
            return pixels.All(value => value == 0);
        }
        finally
        {
            if (dc != nint.Zero) ReleaseDC(nint.Zero, dc);
            if (info.Color != nint.Zero) DeleteObject(info.Color);
            if (info.Mask != nint.Zero) DeleteObject(info.Mask);
        }
    }
}

sealed class WindowsCursorBackend : ICursorBackend
{
    /// <summary>
    /// Created on the first Set and kept for the backend's lifetime. EnsureRunning starts the
    /// helper again if it has exited.
    /// </summary>
    CursorGuard? _guard;
    /// <summary>
    /// Records whether a Set ran since the last successful Restore, so Restore does nothing if
    /// nothing was changed.
    /// </summary>
    bool _touched;

    public void Set(CursorSettings settings, bool hidden)
    {
        _guard ??= new CursorGuard();
        _guard.EnsureRunning();
        _touched = true;
        if (hidden)
        {
            // A 32 × 32 image of zero bytes, fully transparent, with its hotspot at the top-left
            // corner.
            var transparent = BitmapSource.Create(32, 32, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32, null, new byte[32 * 32 * 4], 32 * 4);
            foreach (var role in CursorNative.Roles) CursorNative.Replace(role, transparent, 0, 0);
        }
        else
        {
            // Defaults come back first, so roles blanked by an earlier hidden Set are visible
            // again before the custom design goes on.
            if (!CursorNative.RestoreDefaults())
                throw new InvalidOperationException("Windows-Mauszeiger konnten nicht wiederhergestellt werden.");
            var image = CursorArtwork.Render(settings);
            CursorNative.Replace(32512, image, settings.HotspotX, settings.HotspotY);
            if (settings.ReplaceHand) CursorNative.Replace(32649, image, settings.HotspotX, settings.HotspotY);
        }
    }

    public void Restore()
    {
        if (!_touched) return;
        if (!CursorNative.RestoreDefaults())
            throw new InvalidOperationException("Windows-Mauszeiger konnten nicht wiederhergestellt werden.");
        _touched = false;
    }

    public void Dispose()
    {
        var restored = false;
        // The guard learns whether Restore succeeded. If it did not, the stop event stays unset
        // and the helper restores once this process exits.
        try { Restore(); restored = true; }
        finally { _guard?.Complete(restored); }
    }
}
