/*
 * Code-behind for a window listing user entries: once loaded, it creates the status bar helper and
 * a model used as DataContext, then pushes each list selection into the model and the detail
 * editor.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Westwind.Wpf.Statusbar;

namespace WebSurge.Windows;

public partial class UsersWindow : MetroWindow
{
    public UsersWindowModel Model { get; set; }

    public StatusbarHelper StatusBar { get; set; }

    
    public UsersWindow()
    {
        InitializeComponent();
        
        App.SetThemeWindowOverride(this,false);
        Loaded += UsersWindow_Loaded;
    }

    private void UsersWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StatusBar = new StatusbarHelper(StatusText, StatusIcon);
        
        Model = new UsersWindowModel(this);
        DataContext = Model;
        // Selecting the first item raises SelectionChanged, so the detail editor is filled as soon
        // as the window opens.
        UserList.SelectedIndex = 0;
    }


    internal void RefreshModelBinding()
    {
        // Resetting to null first makes bindings re-read the model even though the same Model
        // object is assigned again.
        DataContext = null;
        DataContext = Model;
    }

    private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The `as` cast gives null when the selection is cleared, and that null is passed to both
        // the model and the editor.
        Model.SelectedUser = UserList.SelectedItem as WebSurge.Core.UserEntry;
        UserContent.UpdateModel(Model.SelectedUser);
    }


    private void UserListItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = new UserListContextMenu(sender as ListViewItem,this);

        menu.ShowContextMenu();
    }

}
