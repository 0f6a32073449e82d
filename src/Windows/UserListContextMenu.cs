/*
 * Builds and shows a right-click menu for one entry in the users list. ShowContextMenu rebuilds
 * the items on each call, and every item is bound to the window model's UserListCommand with a
 * string parameter naming the action. Show then opens the menu, attaches it to the list item and
 * focuses the first entry. ClearMenu empties the items first so repeated opens don't stack
 * duplicates.
 */
using System.Windows.Controls;
using WebSurge.Core;

namespace WebSurge.Windows;

public class UserListContextMenu
{
    private ListViewItem ListViewItem { get; set; }
    public UsersWindow Window { get; }

    public UsersWindowModel Model { get; }
    private ContextMenu ContextMenu = new ContextMenu();

    public UserListContextMenu(ListViewItem listViewItem, UsersWindow window)
    {
        ListViewItem = listViewItem;
        Window = window;
        Model = window.Model;
    }

    public void ClearMenu()
    {
        if (ContextMenu == null)
        {
            ContextMenu = new ContextMenu();
            ContextMenu.Closed += ContextMenu_Closed;
        }
        else
            ContextMenu?.Items.Clear();
    }

    private void ContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
    {
        ContextMenu.IsOpen = false;
        ClearMenu();
    }

    public void Show()
    {
        if (ContextMenu != null)
        {
            ContextMenu.Focus();
            ContextMenu.IsOpen = true;
            ListViewItem.ContextMenu = ContextMenu;

            // The first item must be a MenuItem for this cast and focus to work; ShowContextMenu
            // adds one before any separator.
            var firstItem = ContextMenu.Items[0] as MenuItem;
            firstItem.Focus();
        }
    }

    /// <summary>
    /// Shows the user list context menu with functions that work
    /// on a single user.
    /// </summary>
    public void ShowContextMenu()
    {
        var menu = ContextMenu;

        var app = AppModel.Current;
        var cmd = app.Commands;
        
        // Nothing is shown unless the list item's DataContext is a UserEntry. The commands receive
        // only the action string, not this user.
        var user = ListViewItem?.DataContext as UserEntry;
        if (user == null)
            return;

        ClearMenu();
        
        // Command parameters such as "ToggleActive" and "DeleteUser" are the keys UserListCommand
        // receives. The key hints in the headers are only display text.
        var menuItem = new MenuItem()
        {
            Header = "Toggle _Active Status (alt-i)",
            Command = Model.UserListCommand,
            CommandParameter = "ToggleActive"
        };
        menu.Items.Add(menuItem);
        menu.Items.Add(new Separator());
         menuItem = new MenuItem()
        {
            Header = "_New User (alt-n)",
            Command = Model.UserListCommand,
            CommandParameter = "NewUser"
        };
        menu.Items.Add(menuItem);
        menuItem = new MenuItem()
        {
            Header = "_Copy User",
            Command = Model.UserListCommand,
            CommandParameter = "CopyUser",
        };
        menu.Items.Add(menuItem);

        menu.Items.Add(new Separator());

         menuItem = new MenuItem()
        {
            Header = "_Delete User (del)",
            Command = Model.UserListCommand,
            CommandParameter = "DeleteUser"
        };
        menu.Items.Add(menuItem);

        Show();
    }
}
