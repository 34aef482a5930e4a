/*
 * Notify gives view models change notification named after the calling member. ChipChoice wraps a
 * Chip with a Selected flag and reports each real change both to bindings and to a callback.
 * Settings holds the user's stored choices, with a default for every field except OcrRegion.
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
}
