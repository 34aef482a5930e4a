/*
 * Runs a command-line self-test of the real main and mini windows over a preview host. Their
 * content is laid out without showing them, and the test checks that the candidate and result
 * lists follow the Model: none before the demo, three each after it, and two each after one
 * candidate is removed through its button in the main window. A few bound texts and the speed
 * slider are checked too. Each Assert counts one check and throws on the first failure. The
 * outcome goes to a JSON report: pass with the assertion count, or failure with the exception
 * text. The report is written to the path after "--output", or else beside the executable, and
 * the method returns 0 on pass and 1 on failure.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace AstralAssistant;

public static class UiSelfTest
{
    public static int Run(string[] args)
    {
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "ui_verification.json");
        int checks = 0;
        void Assert(bool condition, string name) { checks++; if (!condition) throw new InvalidOperationException(name); }
        var windows = new List<Window>();
        try
        {
            var model = new Model(Dataset.Load(), new Settings());
            var app = AssistantApp.PreviewHost(model);
            var main = new MainWindow(app);
            var mini = new MiniWindow(app);
            windows.Add(main); windows.Add(mini);
            void Layout() { foreach (var window in windows) LayoutPreview.Layout(window); }
            Layout();
            var candidates = List(main, nameof(Model.SelectedChips));
            var results = List(main, nameof(Model.Results));
            var miniCandidates = List(mini, nameof(Model.SelectedChips));
            var miniResults = List(mini, nameof(Model.Results));
            Assert(Shown(candidates) == 0 && Shown(results) == 0, "No candidates or results before the demo");

            model.Demo();
            Layout();
            Assert(Shown(candidates) == 3, "Main window shows the three demo candidates");
            Assert(Shown(results) == 3, "Main window shows the three demo results");
            Assert(Shown(miniCandidates) == 3 && Shown(miniResults) == 3, "Mini window shows the demo candidates and results");
            var cardTexts = Descendants(results).OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert(cardTexts.Contains(model.Results[0].Name) && cardTexts.Contains(model.Results[0].Combined), "Result cards show name and score");
            Assert(cardTexts.Contains("01") && cardTexts.Contains("03"), "Result cards show their rank");

            // Removing goes through the real button and its click handler, as a user's click would.
            var remove = Descendants(candidates).OfType<Button>().First(b => b.Tag is int);
            var removed = (int)remove.Tag;
            remove.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Layout();
            Assert(model.SelectedChips.All(c => c.Chip.Id != removed), "Candidate button removes its chip");
            Assert(Shown(candidates) == 2 && Shown(results) == 2, "Main window follows the removal");
            Assert(Shown(miniCandidates) == 2 && Shown(miniResults) == 2, "Mini window follows the removal");

            model.AppUpdateStatus = "界面自检";
            Assert(main.AppUpdateStatusText.Text == "界面自检", "Update status text follows the model");
            Assert(main.AnimationSpeedSlider.Value == model.AnimationRate, "Speed slider shows the animation rate");
            main.AnimationSpeedSlider.Value = 3.4;
            Assert(model.AnimationRate == 3.4, "Speed slider sets the animation rate");
            Assert(Equals(main.HeroBox.SelectedItem, model.SelectedHero), "Hero picker shows the selected hero");
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions = checks, actualWpfBindings = true }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, error = exception.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            return 1;
        }
        finally
        {
            // The preview host is exiting, so closing really closes instead of hiding.
            foreach (var window in windows) window.Close();
        }
    }

    /// <summary>
    /// The one list in the window whose ItemsSource is bound to the given Model property.
    /// </summary>
    private static ItemsControl List(Window window, string path) =>
        Logical(window).OfType<ItemsControl>().Single(c => BindingOperations.GetBindingExpression(c, ItemsControl.ItemsSourceProperty)?.ParentBinding.Path.Path == path);

    /// <summary>
    /// Counts items whose container has been generated and has applied its item template.
    /// </summary>
    private static int Shown(ItemsControl list) => Enumerable.Range(0, list.Items.Count)
        .Count(i => list.ItemContainerGenerator.ContainerFromIndex(i) is DependencyObject c && VisualTreeHelper.GetChildrenCount(c) > 0);

    private static IEnumerable<DependencyObject> Logical(DependencyObject root) =>
        new[] { root }.Concat(LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().SelectMany(Logical));

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root) =>
        Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(root)).Select(i => VisualTreeHelper.GetChild(root, i))
            .SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
