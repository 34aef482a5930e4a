/*
 * Forwards the window's button clicks to the shared app: Cancel stops the download, Continue
 * awaits an immediate install, and Close only closes this window.
 */
using System.Windows;

namespace AstralAssistant;

public partial class AppUpdateWindow : Window
{
    private readonly AssistantApp app;

    public AppUpdateWindow(AssistantApp app)
    {
        this.app = app;
        InitializeComponent();

        // Bindings in this window and its child elements resolve against the shared app's model.
        DataContext = app.Model;
    }

    private void CancelUpdate(object sender, RoutedEventArgs e)
    {
        app.CancelAppDownload();
    }

    private async void Continue(object sender, RoutedEventArgs e)
    {
        await app.InstallAppUpdateNow();
    }

    private void Dismiss(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
