/*
 * Code-behind for the compact window, bound to the same Model as the main window. It opens near
 * the top right of the work area. Closing only hides it. Candidates are added from the editable
 * combo box's selection, or by confirming a recognition suggestion.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AstralAssistant {
  public partial class MiniWindow : Window {
    private readonly AssistantApp app;
    public MiniWindow(AssistantApp host) {
      app = host;
      InitializeComponent();
      DataContext = app.Model;
      WindowFrame.Configure(this, 72);
      // Runs after InitializeComponent so Width is already 360. On a work area whose right edge is
      // 1920, Left becomes 1535, and Max keeps it at 0 or more.
      Left = System.Math.Max(0, SystemParameters.WorkArea.Right - Width - 25);
      Top = SystemParameters.WorkArea.Top + 55;
      Closing += OnClosing;
    }
    /// <summary>
    /// Unlike the main window, hiding here shows no tray explanation.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e) {
      if (app.Exiting) return;
      e.Cancel = true;
      Hide();
    }
    private void OpenMain(object sender, RoutedEventArgs e) => app.ShowMain();
    private void Add(object sender, RoutedEventArgs e) {
      // Text typed without picking an item adds nothing. After a successful add, both the
      // selection and the text are cleared for the next entry.
      if (CandidateBox.SelectedItem is Chip chip) {
        app.Model.Add(chip.Id);
        CandidateBox.SelectedItem = null;
        CandidateBox.Text = "";
      }
    }
    private void Clear(object sender, RoutedEventArgs e) => app.Model.Clear();
    private async void Recognize(object sender, RoutedEventArgs e) =>
      await app.Recognition.RecognizeAsync(false);
    private void ConfirmSuggestion(object sender, RoutedEventArgs e) {
      if (!(sender is Button button) || !(button.Tag is int id)) return;
      app.Model.Add(id);
      var match = app.Model.RecognitionSuggestions.FirstOrDefault(c => c.Id == id);
      if (match != null) app.Model.RecognitionSuggestions.Remove(match);
    }
    private void Remove(object sender, RoutedEventArgs e) {
      if (sender is Button button && button.Tag is int id) app.Model.Toggle(id);
    }
  }
}
