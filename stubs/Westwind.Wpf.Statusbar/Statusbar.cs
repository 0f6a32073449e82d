// Stand-in for Westwind.Wpf.Statusbar: shows status messages in a text block with an icon,
// and returns to the default text after a timeout.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FontAwesome6;
using FontAwesome6.Fonts;

namespace Westwind.Wpf.Statusbar
{
    public class StatusbarHelper
    {
        private readonly DispatcherTimer _timer;

        public TextBlock StatusText { get; }
        public ImageAwesome StatusImage { get; }
        public string DefaultStatusText { get; set; } = "Ready";
        public int StatusMessageTimeoutMs { get; set; } = 6000;

        public StatusbarHelper(TextBlock statusText, ImageAwesome statusImage)
        {
            StatusText = statusText;
            StatusImage = statusImage;
            _timer = new DispatcherTimer(DispatcherPriority.Background, statusText.Dispatcher);
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                ShowStatus();
            };
        }

        /// <summary>
        /// Shows the message, or the default text when message is null. A timeout of 0 or more
        /// returns to the default text after that many milliseconds (-1 uses StatusMessageTimeoutMs).
        /// </summary>
        public void ShowStatus(string message = null, int timeoutMs = 0, EFontAwesomeIcon icon = EFontAwesomeIcon.Solid_Circle,
            Brush color = null)
        {
            StatusText.Dispatcher.Invoke(() =>
            {
                _timer.Stop();
                StatusText.Text = message ?? DefaultStatusText;
                if (StatusImage != null)
                {
                    StatusImage.Icon = icon;
                    StatusImage.PrimaryColor = color ?? Brushes.Green;
                }
                if (message != null && timeoutMs != 0)
                {
                    _timer.Interval = TimeSpan.FromMilliseconds(timeoutMs < 0 ? StatusMessageTimeoutMs : timeoutMs);
                    _timer.Start();
                }
            });
        }

        public void ShowStatusSuccess(string message, int timeoutMs = -1) =>
            ShowStatus(message, timeoutMs, EFontAwesomeIcon.Regular_CheckCircle, Brushes.Green);

        public void ShowStatusError(string message, int timeoutMs = -1) =>
            ShowStatus(message, timeoutMs, EFontAwesomeIcon.Solid_ExclamationTriangle, Brushes.Firebrick);

        public void ShowStatusProgress(string message) =>
            ShowStatus(message, 0, EFontAwesomeIcon.Solid_RotateLeft, Brushes.SteelBlue);
    }

    /// <summary>
    /// A status bar with an icon and a text, and a StatusbarHelper to drive them
    /// </summary>
    public class StatusbarControl : UserControl
    {
        public StatusbarHelper Status { get; }

        public StatusbarControl()
        {
            var icon = new ImageAwesome { Icon = EFontAwesomeIcon.Solid_Circle, Height = 14, Width = 14, Margin = new Thickness(3, 0, 5, 0) };
            var text = new TextBlock { Text = "Ready", VerticalAlignment = VerticalAlignment.Center };
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
            panel.Children.Add(icon);
            panel.Children.Add(text);
            Content = panel;
            Status = new StatusbarHelper(text, icon);
        }
    }
}
