/*
 * Code-behind for the main window, which routes almost every button click to the shared
 * AssistantApp host and its Model, Recognition and Animation parts. Its DataContext is the same
 * Model object the mini window uses, so candidate and suggestion lists stay in step between the
 * two windows. List buttons carry a candidate id in Tag, and handlers act only when that Tag is an
 * int. Closing is intercepted, so the window is hidden rather than destroyed until the host sets
 * Exiting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AstralAssistant {
  public partial class MainWindow : Window {
    private readonly AssistantApp app;
    public MainWindow(AssistantApp host) {
      app = host;
      InitializeComponent();
      // Bindings such as SelectedChips and RecognitionSuggestions in the XAML resolve against this
      // shared model.
      DataContext = app.Model;
      WindowFrame.Configure(this, 72);
      StartupBox.IsChecked = GameService.StartupEnabled;
      Closing += OnClosing;
    }
    /// <summary>
    /// While the host is not exiting, closing hides the window and lets the host explain the tray,
    /// so the process keeps running.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e) {
      if (app.Exiting) return;
      // Cancelling keeps this window instance alive so the host can show it again later.
      e.Cancel = true;
      Hide();
      app.ExplainTray();
    }
    private void ShowMini(object sender, RoutedEventArgs e) => app.ShowMini(true);
    private void LaunchGame(object sender, RoutedEventArgs e) => app.LaunchGame();
    private void OpenGameSetup(object sender, RoutedEventArgs e) => app.OpenGameSetup();
    private async void CheckDataUpdate(object sender, RoutedEventArgs e) =>
      await app.CheckDataUpdatesNow();
    private async void CheckModuleUpdate(object sender, RoutedEventArgs e) =>
      await app.RefreshGameModuleAsync(true);
    private async void CheckAppUpdate(object sender, RoutedEventArgs e) =>
      await app.CheckAppUpdatesNow(null);
    private async void InstallAppUpdate(object sender, RoutedEventArgs e) =>
      await app.InstallAppUpdateNow();
    private void Demo(object sender, RoutedEventArgs e) => app.Model.Demo();
    private void Clear(object sender, RoutedEventArgs e) => app.Model.Clear();
    /// <summary>
    /// Resets both the search text and the Tier value that FilterTier sets, so one click undoes
    /// either filter.
    /// </summary>
    private void ResetSearch(object sender, RoutedEventArgs e) {
      app.Model.Search = "";
      app.Model.Tier = 0;
    }
    private void RemoveCandidate(object sender, RoutedEventArgs e) {
      if (sender is Button button && button.Tag is int id) app.Model.Toggle(id);
    }
    /// <summary>
    /// After the candidate is added, only the first suggestion with the same id is removed, so it
    /// is not offered again; a duplicate entry would remain.
    /// </summary>
    private void ConfirmSuggestion(object sender, RoutedEventArgs e) {
      if (!(sender is Button button) || !(button.Tag is int id)) return;
      app.Model.Add(id);
      var match = app.Model.RecognitionSuggestions.FirstOrDefault(c => c.Id == id);
      if (match != null) app.Model.RecognitionSuggestions.Remove(match);
    }
    private async void Recognize(object sender, RoutedEventArgs e) =>
      await app.Recognition.RecognizeAsync(false);
    /// <summary>
    /// Calibrate differs from Recognize only by passing true instead of false.
    /// </summary>
    private async void Calibrate(object sender, RoutedEventArgs e) {
      await app.Recognition.RecognizeAsync(true);
    }
    private async void Import(object sender, RoutedEventArgs e) => await app.Recognition.ImportAsync();
    private void ResetRegion(object sender, RoutedEventArgs e) => app.Recognition.ResetRegion();
    private void Exit(object sender, RoutedEventArgs e) => app.ExitAssistant();
    /// <summary>
    /// Any exception is logged, and its message is shown in place of the confirmation text.
    /// </summary>
    private void RestoreAnimation(object sender, RoutedEventArgs e) {
      try {
        app.Animation.Restore();
        MessageBox.Show(this, "游戏模块已还原。直接读取候选和动画加速均已移除，游戏文件恢复到安装前状态。", "游戏模块",
          MessageBoxButton.OK, MessageBoxImage.Information);
      }
      catch (Exception ex) {
        SettingsStore.Log(ex);
        MessageBox.Show(this, ex.Message, "动画加速", MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }
    /// <summary>
    /// Goes to the same setup path as the OpenGameSetup button.
    /// </summary>
    private void InstallModule(object sender, RoutedEventArgs e) => app.OpenGameSetup();
    private void FilterTier(object sender, RoutedEventArgs e) {
      // The Tag is parsed from its string form, so a XAML Tag of "3" sets Tier to 3; a missing or
      // non-numeric Tag leaves Tier unchanged.
      if (sender is Button button && int.TryParse(button.Tag?.ToString(), out var tier))
        app.Model.Tier = tier;
    }
    private void StartupChanged(object sender, RoutedEventArgs e) {
      try { GameService.SetStartup(StartupBox.IsChecked == true); }
      catch (Exception ex) {
        SettingsStore.Log(ex);
        // If saving fails, the box is set back to the stored startup state so it does not show a
        // setting that was never applied.
        StartupBox.IsChecked = GameService.StartupEnabled;
        MessageBox.Show(this, "开机待命设置未保存，请稍后重试。", "柚子星趴助手", MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }
  }
}
