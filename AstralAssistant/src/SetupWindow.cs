/*
 * Code-behind for the game setup dialog. It lists the game clients found on disk, lets the user
 * add one with a file dialog, and installs the game module into the selected client: the choice
 * is saved as the preferred client first, then the install runs off the UI thread, and its result
 * or error message is shown in the dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;

namespace AstralAssistant;

public partial class SetupWindow : Window
{
    private readonly ObservableCollection<GameInstallation> games = new();

    public SetupWindow(AssistantApp app)
    {
        InitializeComponent();
        // Centred over the main window when it is showing, else on the screen.
        if (app.MainWindow is { IsVisible: true } owner) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        GameList.ItemsSource = games;
        try { foreach (var game in GameLocationService.Discover()) games.Add(game); }
        catch (Exception ex) { SettingsStore.Log(ex); }
        // Discover lists the saved client first, so it starts selected.
        GameList.SelectedIndex = games.Count > 0 ? 0 : -1;
        SetupStatus.Text = games.Count > 0 ? "" : "没有找到游戏，请点击「浏览…」选择 AstralParty_CN.exe。";
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择游戏程序",
            Filter = "游戏程序 (AstralParty_CN.exe)|" + GameLocationService.ExecutableName,
        };
        if (dialog.ShowDialog(this) != true) return;
        var picked = GameLocationService.FromPath(dialog.FileName, "手动选择");
        if (picked is null)
        {
            SetupStatus.Text = "所选文件不是 AstralParty_CN.exe，请重新选择。";
            return;
        }
        // A client already in the list is selected rather than added twice.
        var game = games.FirstOrDefault(g => string.Equals(g.ExecutablePath, picked.ExecutablePath, StringComparison.OrdinalIgnoreCase));
        if (game is null) games.Add(game = picked);
        GameList.SelectedItem = game;
        SetupStatus.Text = "";
    }

    private async void Install(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is not GameInstallation game)
        {
            SetupStatus.Text = "请先选择游戏，或点击「浏览…」选择 AstralParty_CN.exe。";
            return;
        }
        InstallButton.IsEnabled = false;
        SetupStatus.Text = "正在接入游戏模块…";
        try
        {
            var preferences = InstallationPreferences.Load();
            preferences.GameExecutablePath = game.ExecutablePath;
            preferences.SetupCompleted = true;
            preferences.Save();
            SetupStatus.Text = await Task.Run(() => GameModuleInstaller.Install(game));
        }
        catch (Exception ex)
        {
            SettingsStore.Log(ex);
            SetupStatus.Text = ex.Message;
        }
        finally { InstallButton.IsEnabled = true; }
    }

    private void Dismiss(object sender, RoutedEventArgs e) => Close();
}
