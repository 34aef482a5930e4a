/*
 * Finds the game's main window and captures it from the screen. FindGame returns the window handle
 * of the first running client, or zero. Bounds gives the window's client area in screen pixels,
 * Capture copies that area, or the normalised CaptureRegion inside it, into a bitmap, and ToPng
 * encodes a bitmap for the OCR worker. These calls use Win32 and GDI+ and run only on Windows.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AstralAssistant;

public static class GameCapture
{
    private static readonly string[] Names = { "AstralParty_CN", "AstralParty_INT", "AstralParty" };

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);

    public static IntPtr FindGame()
    {
        foreach (var name in Names)
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                var window = processes.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
                if (window != IntPtr.Zero) return window;
            }
            finally { foreach (var p in processes) p.Dispose(); }
        }
        return IntPtr.Zero;
    }

    public static bool IsForeground(IntPtr window) => window != IntPtr.Zero && GetForegroundWindow() == window;

    /// <summary>The client area in screen pixels, or null when the window is minimised or gone.</summary>
    public static Rectangle? Bounds(IntPtr window)
    {
        if (window == IntPtr.Zero || IsIconic(window) || !GetClientRect(window, out var rect)) return null;
        var origin = new NativePoint();
        if (!ClientToScreen(window, ref origin) || rect.Right <= 0 || rect.Bottom <= 0) return null;
        return new Rectangle(origin.X, origin.Y, rect.Right, rect.Bottom);
    }

    public static Bitmap Capture(IntPtr window, CaptureRegion? region = null)
    {
        var area = Bounds(window) ?? throw new InvalidOperationException("游戏窗口不可见，请先切换到游戏。");
        if (region is { Valid: true })
            area = Rectangle.Intersect(area, new Rectangle(area.X + (int)(region.X * area.Width), area.Y + (int)(region.Y * area.Height),
                (int)(region.Width * area.Width), (int)(region.Height * area.Height)));
        var image = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        return image;
    }

    public static byte[] ToPng(Bitmap image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
