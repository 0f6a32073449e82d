using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebSurge.Core;

namespace WebSurge.Controls
{
    /// <summary>
    /// Shows the counts of a running load test below the main content
    /// </summary>
    public class TestProgressDisplay : UserControl
    {
        public ProgressBar ProgressBar { get; } = new ProgressBar { Height = 6, Maximum = 100 };
        public TextBlock TextProgress { get; } = new TextBlock { Margin = new Thickness(5, 2, 5, 2) };

        public TestProgressDisplay()
        {
            var panel = new StackPanel();
            panel.Children.Add(ProgressBar);
            panel.Children.Add(TextProgress);
            Content = panel;
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the progress; it is called from the test's thread
        /// </summary>
        public void Update(ProgressArgs progress)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Visibility = Visibility.Visible;
                ProgressBar.Value = progress.TotalSecondsToProcess > 0
                    ? 100.0 * progress.SecondsProcessed / progress.TotalSecondsToProcess
                    : 0;
                TextProgress.Foreground = progress.RequestsFailed > 0 ? Brushes.Firebrick : Brushes.Gray;
                TextProgress.Text = $"{progress.SecondsProcessed} of {progress.TotalSecondsToProcess} seconds • " +
                                    $"{progress.RequestsProcessed:n0} requests • {progress.RequestsFailed:n0} failed";
                if (AppModel.Current?.Window?.StatusTestProgress != null)
                    AppModel.Current.Window.StatusTestProgress.Text = $"{progress.RequestsProcessed:n0} requests";
            });
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
            TextProgress.Text = string.Empty;
        }
    }
}
