/*
 * Shows the requests from a stress-test run as a filterable list and pushes the selected result
 * into the request editor, status bar and previewer of the main window. The model is built once in
 * the Loaded handler, and ClearResults calls that handler itself so the model exists even if the
 * control was never shown. SetResults stores the full result list on the model, and BindList binds
 * a filtered copy of it to the ListView. Changing the filter combo rebinds from that stored list,
 * so the full set is never lost by filtering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WebSurge.Controls.ContextMenus;
using WebSurge.Core;

namespace WebSurge.Controls;

public partial class SessionResultList : UserControl
{
    public SessionResultListModel Model { get; set; }

    private bool firstLoad = true;

    public SessionResultList()
    {
        InitializeComponent();
        Loaded += SessionResultList_Loaded;
    }

    public void BindList(List<HttpRequestData> results, string selection = "All Requests")
    {
        // ItemsSource must be detached before Items.Clear, because WPF throws when Items is
        // changed while ItemsSource is in use; on null input the list is simply left empty.
        ListResults.ItemsSource = null;

        if (results == null)
            return;

        ListResults.Items.Clear();
        Model.RequestFilterSelection = selection;

        IEnumerable<HttpRequestData> reqs = ResultsParser.FilterResults(results, selection);
  
        var filteredResults = new ObservableCollection<HttpRequestData>(reqs);

        ListResults.ItemsSource = filteredResults;

        // Both counts are kept, so the UI can show how many of the total results match the filter;
        // the property-change events below are raised explicitly so their bindings refresh.
        Model.FilteredResultListCount = filteredResults.Count;
        Model.ResultListCount = results.Count;
        if(selection != "All Requests")
            Model.RequestFilterSelection = selection;

        Model.OnPropertyChanged(nameof(SessionResultListModel.FilteredResultListCount));
        Model.OnPropertyChanged(nameof(SessionResultListModel.ResultListCount));
    }

    public void SetResults(List<HttpRequestData> results, string selection = "All Requests")
    {
        // Resetting the reference before assigning means a caller may pass the same list instance
        // again and still have it stored fresh.
        Model.ResultList = null;

        Model.ResultList = results;
        BindList(results, selection);
        Model.AppModel.HasSessionResults = true;
    }

    public void ClearResults(bool allowAppend = false)
    {
        // the Results tab may not have been shown yet, so its Loaded event hasn't built the model
        SessionResultList_Loaded(this, null);
        // Tabs showing results are switched back to the request editor and request list, so no
        // empty results view stays selected.
        Model.ResultList = new List<HttpRequestData>();
        if (Model.Window.MainContentTabs.SelectedItem == Model.Window.TabRequestResults)
            Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestEditor;
        if (Model.Window.SidebarContainerTabs.SelectedItem == Model.Window.TabSessionResults)
            Model.Window.SidebarContainerTabs.SelectedItem = Model.Window.TabSessionRequests;
        Model.AppModel.HasSessionResults = false;
        ListResults.ItemsSource = null;
    }

    public void FocusRequestListViewItem(HttpRequestData req)
    {
        // get the ListViewItem corresponding to the request in Session.Requests
        // and focus it
        var reqContainer = Model.Window.SessionRequestList.ListRequests.ItemContainerGenerator.ContainerFromItem(req);
        var listViewItem = reqContainer as ListViewItem;
        if (listViewItem != null)
            listViewItem.Focus();

    }

    private void SessionResultList_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again whenever the control is re-shown, so the guard keeps the model and
        // DataContext from being rebuilt.
        if (firstLoad)
        {
            firstLoad = false;

            Model = new SessionResultListModel(AppModel.Current.StressTester);
            DataContext = Model;
            if (Model.ResultList.Count > 0)
            {
                // Selection is deferred to ApplicationIdle so the list has generated its items
                // before the first result is selected.
                Dispatcher.InvokeAsync(() => ListResults.SelectedItem = Model.ResultList[0],
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
    }

    private void ListResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var req = ListResults.SelectedItem as HttpRequestData;
        // Selection becomes null when the list is rebound or cleared, which must not touch the
        // editor.
        if (req == null)
            return;

        req.IsResult = true;

        Model.Window.Statusbar.ShowStatusSuccess("Request selected: " + req.DisplayTitle);

        Model.Window.RequestEditor.SetRequest(req);
        Model.AppModel.ActiveRequest = req;
        Model.AppModel.CapturedRequest = null;

        Model.Window.Previewer.WebViewHandler.UpdatePreview(req, null, false);
    }


    private void ListViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var listViewItem = sender as ListViewItem;

        var menu = new RequestItemContextMenu(listViewItem);

        menu.ShowContextMenu();
    }

    private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
        // matches left Alt+R only.
        bool altDown = Keyboard.IsKeyDown(Key.LeftAlt);

        if ((e.SystemKey == Key.R && e.Key == Key.System) && altDown)
        {
            var req = ListResults.SelectedItem as HttpRequestData;
            Model.AppModel.Commands.Session.TestRequestCommand.Execute(req);
            e.Handled = true;
        }
    }

    private void ComboRequestFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Refilter the results based on the current filter selection
        BindList(Model.ResultList, Model.RequestFilterSelection);
    }
}
