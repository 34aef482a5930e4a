/*
 * Code-behind for the recommendation strip shown over the top of the game while chips are being
 * chosen. It is topmost and never takes focus: WPF shows it without activating it, and the
 * WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW styles keep clicks from activating it and keep it out of
 * the task switcher. Its display affinity keeps it out of screen captures (Windows 10 2004 and
 * later; earlier versions capture it black), so the screen poll never reads its own chip names.
 * Place centres it at the top of the game's client area, and fails when the game window is missing
 * or minimised.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AstralAssistant;

public partial class TopRecommendationWindow : Window
{
    private const int ExtendedStyle = -20, NoActivate = 0x08000000, ToolWindow = 0x00000080;
    private const uint ExcludeFromCapture = 0x11;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    public TopRecommendationWindow(Model model)
    {
        InitializeComponent();
        DataContext = model;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, ExtendedStyle, GetWindowLong(handle, ExtendedStyle) | NoActivate | ToolWindow);
            SetWindowDisplayAffinity(handle, ExcludeFromCapture);
        };
    }

    /// <summary>
    /// The game's client area is in screen pixels; dividing by the DPI scale gives the DIPs that
    /// Left and Top use. Returns false, leaving the window where it was, when there is no game
    /// window to follow.
    /// </summary>
    public bool Place()
    {
        if (GameCapture.Bounds(GameCapture.FindGame()) is not { } game) return false;
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = (game.X + game.Width / 2.0) / dpi.DpiScaleX - Width / 2;
        Top = game.Y / dpi.DpiScaleY;
        return true;
    }
}
