// Stand-in for MahApps.Metro: plain WPF windows, tabs and pickers with the members WebSurge uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window that shows its RightWindowCommands at the top right of its content
    /// </summary>
    public class MetroWindow : Window
    {
        public WindowCommands RightWindowCommands { get; set; }

        /// <summary>Title bar colors: a plain window has no custom title bar, so they are only kept</summary>
        public System.Windows.Media.Brush WindowTitleBrush { get; set; }
        public System.Windows.Media.Brush NonActiveWindowTitleBrush { get; set; }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (RightWindowCommands == null || newContent is not UIElement element || newContent is Grid { Tag: "MetroHost" })
                return;

            // host the commands above the content
            Content = null;
            var host = new Grid { Tag = "MetroHost" };
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition());
            RightWindowCommands.HorizontalAlignment = HorizontalAlignment.Right;
            host.Children.Add(RightWindowCommands);
            Grid.SetRow(element, 1);
            host.Children.Add(element);
            Content = host;
        }
    }

    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel)).Also(f =>
                f.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal)));
        }
    }

    internal static class FactoryExtensions
    {
        public static FrameworkElementFactory Also(this FrameworkElementFactory factory, Action<FrameworkElementFactory> action)
        {
            action(factory);
            return factory;
        }
    }

    public class MetroTabControl : TabControl
    {
    }

    public class MetroTabItem : TabItem
    {
    }

    /// <summary>
    /// A date picker whose SelectedDateTime follows its SelectedDate
    /// </summary>
    public class DateTimePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedDateTimeProperty = DependencyProperty.Register(
            nameof(SelectedDateTime), typeof(DateTime?), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((DateTimePicker) d).SelectedDate = (DateTime?) e.NewValue));

        public DateTime? SelectedDateTime
        {
            get => (DateTime?) GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            if (SelectedDateTime?.Date != SelectedDate)
                SelectedDateTime = SelectedDate;
        }
    }
}
