/*
 * Builds a context menu for one list item whose DataContext is a session entry, then attaches the
 * menu to the item and opens it. Each menu entry runs an async window method through a
 * CommandBase. The rename and delete entries are added only for the user's own sessions.
 */
using System.Windows.Controls;
using WebSurge.Core;
using WebSurge.Utilities;

namespace WebSurge.Windows;

/// <summary>
/// Context menu of an online session: open it, or rename and delete one of the user's own sessions
/// </summary>
public class SharedSessionListContextMenu
{
    private readonly ListViewItem _item;
    private readonly SharedSessionsWindow _window;
    private readonly bool _isOwnSession;

    public SharedSessionListContextMenu(ListViewItem item, SharedSessionsWindow window, bool isOwnSession)
    {
        _item = item;
        _window = window;
        _isOwnSession = isOwnSession;
    }

    public void ShowContextMenu()
    {
        // An item that is null or holds no session entry gets no menu.
        if (_item?.DataContext is not SessionDisplayListItem session)
            return;

        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "_Open Session", Command = new CommandBase(async (p, c) => await _window.OpenSharedSession()) });
        if (_isOwnSession)
        {
            menu.Items.Add(new MenuItem { Header = "_Update Name and Users", Command = new CommandBase(async (p, c) => await _window.UpdateSharedSessionName()) });
            menu.Items.Add(new Separator());
            // Delete passes the id captured when the menu was built, while open and rename pass no
            // argument.
            menu.Items.Add(new MenuItem { Header = "_Delete Session", Command = new CommandBase(async (p, c) => await _window.DeleteSharedSession(session.Id)) });
        }
        // The menu is assigned to the item and opened immediately, placed relative to that item.
        _item.ContextMenu = menu;
        menu.PlacementTarget = _item;
        menu.IsOpen = true;
    }
}
