/*
 * Builds a new context menu for a list item whose DataContext is a request and opens it at that
 * item. Each entry is bound to a session command, with that request as the command parameter.
 */
using System.Windows.Controls;
using WebSurge.Core;

namespace WebSurge.Controls;

/// <summary>
/// Context menu of a request or result in a list: run, edit, toggle active and copy
/// </summary>
public class RequestItemContextMenu
{
    private readonly ListViewItem _item;

    public RequestItemContextMenu(ListViewItem item)
    {
        _item = item;
    }

    public void ShowContextMenu()
    {
        if (_item?.DataContext is not HttpRequestData request)
            return;

        var commands = AppModel.Current.Commands.Session;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "_Run Request (alt-r)", Command = commands.TestRequestCommand, CommandParameter = request });
        menu.Items.Add(new MenuItem { Header = "_Edit Request", Command = commands.EditRequestCommand, CommandParameter = request });
        // Toggling active is offered only for requests that are not results.
        if (!request.IsResult)
            menu.Items.Add(new MenuItem { Header = "Toggle _Active", Command = commands.ToggleActiveCommand, CommandParameter = request });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "_Copy Request", Command = commands.CopyRequestToClipboardCommand, CommandParameter = request });
        menu.Items.Add(new MenuItem { Header = "_Paste Requests", Command = commands.ImportRequestsFromClipboardCommand });

        // Assigning the menu to the item and then opening it directly shows it on that item right
        // away.
        _item.ContextMenu = menu;
        menu.PlacementTarget = _item;
        menu.IsOpen = true;
    }
}
