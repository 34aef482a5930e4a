/*
 * Notify gives view models change notification named after the calling member. ChipChoice wraps a
 * Chip with a Selected flag and reports each real change both to bindings and to a callback.
 * Settings holds the user's stored choices, with a default for every field except OcrRegion.
 * WindowFrame keeps a window inside the work area of the screen it is on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace AstralAssistant {
  public abstract class Notify : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the property name, so a bare Changed() inside a setter reports
    /// that property.
    /// </summary>
    protected void Changed([CallerMemberName] string name = null) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
  }

  public sealed class ChipChoice : Notify {
    private bool selected;
    private readonly Action<ChipChoice> onChange;
    public Chip Chip { get; }
    public ChipChoice(Chip chip, Action<ChipChoice> changed) { Chip = chip; onChange = changed; }
    public string Name => Chip.Name;
    public string TierName => Chip.TierName;
    public bool Selected {
      get => selected;
      // Setting the same value returns early, so neither bindings nor the callback fire. Otherwise
      // the callback runs after the notification.
      set { if (selected == value) return; selected = value; Changed(); onChange(this); }
    }
  }

  public sealed class Settings {
    public int Hero { get; set; } = 120;
    public string Map { get; set; } = "82017";
    public string Level { get; set; } = "all";
    public List<int> Candidates { get; set; } = new List<int>();
    public bool FollowGame { get; set; } = true;
    public bool MiniTopmost { get; set; } = true;
    public bool AutoRecognize { get; set; } = true;
    public bool AnonymousUsage { get; set; } = true;
    public bool AnimationEnabled { get; set; } = true;
    public double AnimationRate { get; set; } = 2;
    /// <summary>
    /// This is the only setting with no initializer, so it stays null until it is assigned.
    /// </summary>
    public CaptureRegion OcrRegion { get; set; }
  }

  public static class WindowFrame {
    /// <summary>
    /// Caps the window's size to the work area less margin DIPs on each side, and moves the window
    /// back inside the work area whenever it is placed or moved partly outside it. WPF limits a
    /// maximised window to the cap as well, so the cap is lifted as the maximise command
    /// (SC_MAXIMIZE) arrives, before Windows sizes the window, and put back in the normal state;
    /// moves meanwhile leave it lifted.
    /// </summary>
    public static void Configure(Window window, double margin) {
      window.SourceInitialized += (_, _) => {
        Fit(window, margin);
        HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook((IntPtr _, int message, IntPtr command, IntPtr _, ref bool _) => {
          if (message == 0x0112 && (command.ToInt64() & 0xFFF0) == 0xF030) window.MaxWidth = window.MaxHeight = double.PositiveInfinity;
          return IntPtr.Zero;
        });
      };
      window.Loaded += (_, _) => Fit(window, margin);
      window.LocationChanged += (_, _) => { if (!double.IsPositiveInfinity(window.MaxWidth)) Fit(window, margin); };
      window.StateChanged += (_, _) => Fit(window, margin);
    }

    private static void Fit(Window window, double margin) {
      var handle = new WindowInteropHelper(window).Handle;
      // Without a handle, as in a layout preview, the window is on no screen yet.
      if (handle == IntPtr.Zero) return;
      // The work area is in pixels; dividing by the window's DPI scale gives DIPs.
      Drawing.Rectangle area = WinForms.Screen.FromHandle(handle).WorkingArea;
      var dpi = VisualTreeHelper.GetDpi(window);
      double left = area.Left / dpi.DpiScaleX, top = area.Top / dpi.DpiScaleY;
      double width = area.Width / dpi.DpiScaleX, height = area.Height / dpi.DpiScaleY;
      if (window.WindowState == WindowState.Maximized) window.MaxWidth = window.MaxHeight = double.PositiveInfinity;
      else if (window.WindowState == WindowState.Normal) {
        window.MaxWidth = Math.Max(0, width - 2 * margin);
        window.MaxHeight = Math.Max(0, height - 2 * margin);
      }
      // A minimised or maximised window is left where Windows put it, and a NaN position means
      // Windows has not placed it yet.
      if (window.WindowState != WindowState.Normal || double.IsNaN(window.Left) || double.IsNaN(window.Top)) return;
      double actualWidth = Math.Min(window.ActualWidth, window.MaxWidth), actualHeight = Math.Min(window.ActualHeight, window.MaxHeight);
      double x = Math.Max(left, Math.Min(window.Left, left + width - actualWidth));
      double y = Math.Max(top, Math.Min(window.Top, top + height - actualHeight));
      // Moves under one DIP are skipped, so rounding to whole pixels cannot keep re-raising
      // LocationChanged.
      if (Math.Abs(window.Left - x) >= 1) window.Left = x;
      if (Math.Abs(window.Top - y) >= 1) window.Top = y;
    }
  }
}
