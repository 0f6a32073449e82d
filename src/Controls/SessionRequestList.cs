/*
 * Shows the session's requests in a ListView bound to AppModel.Requests, with group headers, a
 * title per item that is dimmed when inactive, and a context menu per item. Selecting an item
 * makes it AppModel's active request and loads it into the editor and the previewer. Enter or a
 * double click runs it through the session's TestRequestCommand. SessionRequestListModel reapplies
 * grouping by Group on the list's default collection view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WebSurge.Core;

namespace WebSurge.Controls;

/// <summary>
/// The requests of the session, grouped by their Group; selecting one edits and previews it
/// </summary>
public class SessionRequestList : UserControl
{
    public SessionRequestListModel Model { get; }

    public ListView ListRequests { get; } = new ListView();

    public SessionRequestList()
    {
        Model = new SessionRequestListModel(this);
        Content = ListRequests;

        var groupStyle = new GroupStyle { HeaderTemplate = new DataTemplate() };
        var header = new FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        groupStyle.HeaderTemplate.VisualTree = header;
        ListRequests.GroupStyle.Add(groupStyle);

        var itemTemplate = new DataTemplate();
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(HttpRequestData.DisplayTitle)));
        text.SetBinding(OpacityProperty, new Binding(nameof(HttpRequestData.IsActive))
        {
            Converter = new ActiveOpacityConverter()
        });
        itemTemplate.VisualTree = text;
        ListRequests.ItemTemplate = itemTemplate;

        var itemStyle = new Style(typeof(ListViewItem));
        // Each ContextMenuOpening builds a new RequestItemContextMenu for the item being opened,
        // so the menu reflects the request's current state.
        itemStyle.Setters.Add(new EventSetter(ContextMenuOpeningEvent, new ContextMenuEventHandler((s, e) =>
            new RequestItemContextMenu(s as ListViewItem).ShowContextMenu())));
        ListRequests.ItemContainerStyle = itemStyle;

        ListRequests.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(AppModel.Requests)));
        ListRequests.SelectionChanged += (s, e) =>
        {
            // A cleared selection leaves the active request and the editor as they are.
            if (ListRequests.SelectedItem is not HttpRequestData request)
                return;
            var app = AppModel.Current;
            app.ActiveRequest = request;
            app.Window.RequestEditor.SetRequest(request);
            app.Window.Previewer.WebViewHandler?.UpdatePreview(request, null, true);
        };
        ListRequests.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter && ListRequests.SelectedItem is HttpRequestData request)
                AppModel.Current.Commands.Session.TestRequestCommand.Execute(request);
        };
        ListRequests.MouseDoubleClick += (s, e) =>
        {
            if (ListRequests.SelectedItem is HttpRequestData request)
                AppModel.Current.Commands.Session.TestRequestCommand.Execute(request);
        };
    }

    /// <summary>Scrolls to the request's item and gives it the focus</summary>
    public void FocusRequestListViewItem(HttpRequestData request)
    {
        // Scrolling first lets the list create the item's container; ContainerFromItem gives null
        // when there is none, and then nothing is focused.
        ListRequests.ScrollIntoView(request);
        (ListRequests.ItemContainerGenerator.ContainerFromItem(request) as ListViewItem)?.Focus();
    }

    private class ActiveOpacityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives full opacity; false, null or any other value gives 0.45.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is true ? 1.0 : 0.45;

        /// <summary>
        /// The binding works one way only: opacity never writes back to IsActive.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            Binding.DoNothing;
    }
}

public class SessionRequestListModel
{
    public SessionRequestList Control { get; }

    public SessionRequestListModel(SessionRequestList control)
    {
        Control = control;
    }

    /// <summary>
    /// Groups the list by the requests' Group again, after a group was changed
    /// </summary>
    public void GroupRefresh()
    {
        // Grouping is set on the default view of the ItemsSource, whose groups feed the bold
        // headers that show each group's Name; a null source has no view.
        var view = CollectionViewSource.GetDefaultView(Control.ListRequests.ItemsSource);
        if (view == null)
            return;
        // Clearing before adding keeps a single grouping level, and Refresh moves requests whose
        // Group changed into their new groups.
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HttpRequestData.Group)));
        view.Refresh();
    }
}
