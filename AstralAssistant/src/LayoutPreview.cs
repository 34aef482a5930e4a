/*
 * Renders the main, mini and app-update windows with demo data to PNG files, so their layout can
 * be looked at without running the assistant. The windows are built over a preview host and never
 * shown: each window's content is laid out at the window's Width and Height (or at its content's
 * own size where the window sizes to content) and drawn over the window's background. The
 * pictures go to the folder after "--output", or else to a layout-preview folder beside the
 * executable. Nothing else is written. Returns 0 when every picture was written, else 1.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AstralAssistant;

public static class LayoutPreview
{
    public static int Run(string[] args)
    {
        var folder = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "layout-preview");
        var windows = new List<Window>();
        try
        {
            var model = new Model(Dataset.Load(), new Settings());
            var app = AssistantApp.PreviewHost(model);
            model.Demo();
            // A download in progress, so the update window shows every part.
            model.HasAppUpdate = true;
            model.AppUpdateHeadline = "新版本 示例";
            model.AppUpdatePhase = AppUpdatePhase.Downloading;
            model.AppUpdateStatus = "正在下载新版…";
            model.AppUpdateProgress = 40;
            model.AppUpdateTransfer = "8.0 / 20.0 MiB · 512 KiB/s";
            model.AppUpdateNotes = "示例更新说明：改进推荐卡片的排版。";
            windows.Add(new MainWindow(app));
            windows.Add(new MiniWindow(app));
            windows.Add(new AppUpdateWindow(app));
            Directory.CreateDirectory(folder);
            foreach (var window in windows) Render(window, Path.Combine(folder, window.GetType().Name + ".png"));
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
        finally
        {
            // The preview host is exiting, so closing really closes instead of hiding.
            foreach (var window in windows) window.Close();
        }
    }

    /// <summary>
    /// Lays out the window's content without showing the window, at the window's Width and Height;
    /// a NaN Width or Height (a window that sizes to its content) takes the content's own size.
    /// Returns the size used.
    /// </summary>
    internal static Size Layout(Window window)
    {
        var root = (UIElement)window.Content;
        root.Measure(new Size(double.IsNaN(window.Width) ? double.PositiveInfinity : window.Width,
            double.IsNaN(window.Height) ? double.PositiveInfinity : window.Height));
        var size = new Size(double.IsNaN(window.Width) ? root.DesiredSize.Width : window.Width,
            double.IsNaN(window.Height) ? root.DesiredSize.Height : window.Height);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
        return size;
    }

    private static void Render(Window window, string path)
    {
        var size = Layout(window);
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        // The content alone has no background, so the window's own is drawn under it.
        var background = new DrawingVisual();
        using (var context = background.RenderOpen())
            context.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(size));
        bitmap.Render(background);
        bitmap.Render((Visual)window.Content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
