/*
 * Backs a window that lists the user's online sessions and the sessions shared with them, and
 * opens, uploads, renames or deletes them through OnlineSessionParser. The constructor queues the
 * first load on the dispatcher. The list, context menu and id textbox handlers copy the picked
 * item's Id, SessionName and AllowedUsers into the view model, and the open, update and delete
 * methods then read their target from there. Opening replaces the requests and options of
 * AppModel.Current and closes the window. Saving uploads the current requests and options, reloads
 * both lists and stores the returned session id in the options when it differs.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Net.Http;
using WebSurge.Core;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MahApps.Metro.Controls;
using ControlzEx.Theming;
using MessageBox = System.Windows.MessageBox;
using System.Web;
using System.Windows.Controls;
using WebSurge.Controls.ContextMenus;

using System.Threading.Tasks;
using Westwind.Wpf.Statusbar;
using Newtonsoft.Json;
using System.IO;

namespace WebSurge.Windows;

public partial class SharedSessionsWindow : MetroWindow
{
    /// <summary>
    /// Status bar helper of this window's own StatusbarControl, set in the constructor. Messages
    /// that must still be seen after this window closes go to the main window's status bar instead.
    /// </summary>
    private StatusbarHelper Status { get; set; }
    
    /// <summary>
    /// Set to true only by the Closed handler wired in the constructor, so code holding the window
    /// can tell it is gone.
    /// </summary>
    public bool IsClosed { get; set; }
    
    private SharedSessionViewModel Model { get; set; } = new SharedSessionViewModel();
    
    public SharedSessionsWindow(SharedSessionWindowModes mode)
    {
        InitializeComponent();
        App.SetThemeWindowOverride(this); 

         // This one view model instance is the binding source; the class changes its properties
         // and never replaces it.
         DataContext = Model;
        Model.AppModel = AppModel.Current;

        Status = StatusbarControl.Status;
        
        Closed += (s, e) => IsClosed = true;
        
        // Save mode is set only here and by ButtonSaveSessionMode_Click, which flips it.
        Model.IsSaveMode = mode == SharedSessionWindowModes.Save;
        
        // An online id already stored in the options preselects that session; with none,
        // CurrentSessionId keeps its default.
        if(!string.IsNullOrEmpty(Model.AppModel.StressTester.Options.OnlineSessionId))
        {
            Model.CurrentSessionId = Model.AppModel.StressTester.Options.OnlineSessionId;
        }
        
         
        // The lambda is queued on the dispatcher, so it runs after the constructor returns. The
        // lookup by CurrentSessionId runs only after GetSessionsAsync has refilled Model.Sessions
        // and Model.SharedSessions.
        Dispatcher.InvokeAsync(async () =>
        {
            await GetSessionsAsync();
            var s = Model.GetExistingSessionItem(Model.CurrentSessionId, true);
            if (s != null)
            {
                Model.CurrentSessionName = s.SessionName;
                Model.AllowedUsers = s.AllowedUsers;
            }

            // Falls back to the local file name without extension when no matching online session
            // supplied a name, e.g. a file named Checkout.abc gives Checkout.
            if (string.IsNullOrEmpty(Model.CurrentSessionName) && !string.IsNullOrEmpty(AppModel.Current.FileName))
            {
                Model.CurrentSessionName = Path.GetFileNameWithoutExtension(AppModel.Current.FileName);
            }
        });
    }
    
    internal async Task GetSessionsAsync()
    {
        Status.ShowStatusProgress("Loading Sessions...");
        var parser = new OnlineSessionParser();
        SessionListResult sessions = await parser.GetSessionsForUser(Model.AppModel.Configuration.User.UserId);
        // A null list means the request failed. The error goes to the main window's status bar
        // because this window is closed right away. On an authentication error the stored user is
        // reset and OpenOnlineSessionCommand is executed.
        if (sessions == null)
        {
            AppModel.Current.Window.Statusbar.ShowStatusError(parser.ErrorMessage);
            Close();
            // check for any token issues - if so open login dialog to reauthenticate
            if (parser.IsAuthenticationError)
            {
                wsApp.Configuration.User = new WebSurgeUser();
                AppModel.Current.Commands.File.OpenOnlineSessionCommand.Execute(null);
            }
            return;
        }

        // Both collections are replaced with new instances rather than updated in place.
        Model.Sessions = new ObservableCollection<SessionDisplayListItem>(sessions.Sessions);
        Model.SharedSessions = new ObservableCollection<SessionDisplayListItem>(sessions.SharedSessions);

        Status.ShowStatusSuccess("Sessions loaded.");
    }
    
    /// <summary>
    /// Loads the session named by Model.SessionId, which the selection, double click, context menu
    /// or id textbox handlers set beforehand.
    /// </summary>
    internal async Task OpenSharedSession()
    {
        if(string.IsNullOrEmpty(Model.SessionId))
        {
            Status.ShowStatusError("Please enter a Session Id to load first.");
            return;
        }

        Status.ShowStatusProgress($"Loading Session {Model.SessionId}...");

        var parser = new OnlineSessionParser();
        var sessionData = await parser.DownloadAndOpenSessionAsync(Model.SessionId, Model.AppModel.Configuration.User.UserId);
        // A null result or a null Requests list counts as failure, and the window stays open so
        // another id can be tried.
        if(sessionData == null || sessionData.Requests == null )
        {
            Status.ShowStatusError(parser.ErrorMessage);
            return;
        }

        var model = AppModel.Current;

        // The existing Requests collection is cleared and refilled rather than replaced, so
        // anything bound to it keeps its reference.
        model.Requests.Clear();
        foreach (var request in sessionData.Requests)
        {
            model.Requests.Add(request);
        }

        // The downloaded options are tagged with the id they came from. FileName is cleared so the
        // session is no longer tied to the file opened before. RebindDataBindings then refreshes
        // the main window against the new options.
        sessionData.Options.OnlineSessionId = Model.SessionId;
        model.StressTester.Options = sessionData.Options;
        model.FileName = null;
        model.Window.RebindDataBindings();

        model.Window.Statusbar.ShowStatusSuccess(
            $"Online Session {Model.SessionName ?? Model.SessionId} has been loaded...");

        // An empty download still replaces the old requests, and this error is shown after the
        // success message.
        if (model.Requests.Count < 1)
        {
            model.Window.Statusbar.ShowStatusError(
                $"Downloaded Session {Model.SessionName ?? Model.SessionId} contains no requests.");
        }

        Close();
    }
    
    public async Task SaveSharedSession()
    {
        // Everything runs inside try, so exceptions from the upload or the list reload become a
        // status error instead of escaping the async void click handler.
        try
        {
            Status.ShowStatusProgress("Saving session to server...");

            var name = Model.CurrentSessionName;
            // With no name typed, the file name without extension is used. If FileName is also
            // null or empty, the name stays null or empty.
            if(string.IsNullOrEmpty(name))
            {
                name = Path.GetFileNameWithoutExtension(AppModel.Current.FileName);
            }
            
            var parser = new OnlineSessionParser();
            // The id sent is the one stored in the options, not the id picked in the lists, so
            // selecting a list item does not change where the upload goes.
            var session = await parser.UploadSessionAsync(
                requests: Model.AppModel.Requests.ToList(), 
                sessionConfiguration: Model.AppModel.StressTester.Options, 
                sessionId: Model.AppModel.StressTester.Options.OnlineSessionId,
                userId: Model.AppModel.Configuration.User.UserId,
                sessionName: name);
            
            if (session == null)
            {
                Status.ShowStatusError("Session not uploaded: " + parser.ErrorMessage);
                return;
            }

            Model.CurrentSessionId = session.Id;
            Model.CurrentSessionName = session.SessionName;
            
            // The returned id is copied to the clipboard so it can be passed on to others.
            ClipboardHelper.SetText(session.Id);

            await GetSessionsAsync();

            Status.ShowStatusSuccess($"Session uploaded. The Session Id {session.Id} has been copied to your clipboard.");

            // Tell the main window to update it's Session Id and update command text
            // in case it changed from not being available or it was changed by another user
            Dispatcher.Invoke(() =>
            {
                // The prompt appears only when the returned id differs from the stored one, e.g.
                // on a first upload where the options held no id. Saving the local file then keeps
                // the new id with it.
                if (Model.AppModel.StressTester.Options.OnlineSessionId != session.Id)
                {
                    Model.AppModel.StressTester.Options.OnlineSessionId = session.Id;

                    if (MessageBox.Show(
                            "The Online Session Id has been updated for this WebSurge Session. " +
                            "It's recommended that you save your Session now to persist this new Session Id with your session file" +
                            "\n\nDo you want to save your WebSurge Session now?",
                            "Save Session File", MessageBoxButton.YesNo,
                            MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        Model.AppModel.Commands.File.SaveSessionCommand.Execute(null);
                    }
                }
            });

            
        }
        catch (Exception ex)
        {
            Status.ShowStatusError("Couldn't upload session: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Sends the selected id with the edited name and allowed users. It then puts the item returned
    /// by the server in place of the matching entry in each list; assigning by index raises a
    /// replace notification on the ObservableCollection.
    /// </summary>
    internal async Task UpdateSharedSessionName()
    {
        Status.ShowStatusProgress($"Updating Session '{Model.SessionName}'...");

        var updateItem = new SessionDisplayListItem
        {
            Id = Model.SessionId,
            SessionName = Model.SessionName,
            AllowedUsers = Model.AllowedUsers
        };

        var parser = new OnlineSessionParser();
        var session = await parser.UpdateSessionName(updateItem);
        if (session == null)
        {
            Status.ShowStatusError("Unable to update session: " + parser.ErrorMessage);
            return;
        }
        // A session may be in either list or in neither, so each list is searched separately and a
        // missing match is skipped.
        var sessionInList = Model.Sessions.FirstOrDefault(s => s.Id == Model.SessionId);
        if (sessionInList != null)
        {
            Model.Sessions[Model.Sessions.IndexOf(sessionInList)] = session;
        }

        sessionInList = Model.SharedSessions.FirstOrDefault(s => s.Id == Model.SessionId);
        if (sessionInList != null)
        {
            Model.SharedSessions[Model.SharedSessions.IndexOf(sessionInList)] = session;
        }

        Status.ShowStatusSuccess("Session updated successfully.");
    }

    /// <summary>
    /// The parser reports the result as a boolean. On false its ErrorMessage is shown and both
    /// lists stay unchanged.
    /// </summary>
    internal async Task DeleteSharedSession(string sessionId)
    {
        Status.ShowStatusProgress($"Deleting Session...");

        var parser = new OnlineSessionParser();
        bool result = await parser.DeleteSessionAsync(sessionId);
        if (!result)
        {
            Status.ShowStatusError("Unable to delete session: " + parser.ErrorMessage);
            return;
        }
        
        // Only Model.Sessions is changed here; Model.SharedSessions is left as it is.
        var sessionInList = Model.Sessions.FirstOrDefault(s => s.Id == Model.SessionId);
        if (sessionInList != null)
        {
            Model.Sessions.Remove(sessionInList);
        }

        Status.ShowStatusSuccess("Session deleted successfully.");
    }
    
    
    /// <summary>
    /// Picking one of the user's own sessions carries its AllowedUsers and allows renaming.
    /// ListSharedSessions_SelectionChanged does the same for shared sessions but clears
    /// AllowedUsers and blocks renaming.
    /// </summary>
    internal void ListSessions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var list = sender as System.Windows.Controls.ListView;
        var item = list?.SelectedItem as SessionDisplayListItem;
        if(item == null)
            return;
        
        Model.SessionId = item.Id;
        Model.SessionName = item.SessionName;
        Model.AllowedUsers = item.AllowedUsers;
        Model.CanEditName = true;
    }

    /// <summary>
    /// Double click sets only the id before opening; SessionName keeps what the selection handler
    /// set and appears in the status text.
    /// </summary>
    private async void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var list = sender as System.Windows.Controls.ListView;
        var item = list?.SelectedItem as SessionDisplayListItem;
        if (item == null)
            return;

        Model.SessionId = item.Id;

        await OpenSharedSession();
    }
    
    private void ListViewItem_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        var listViewItem = sender as ListViewItem;
        // The owning list is found from the item container. Comparing it with ListSharedSessions
        // decides the rules: shared items drop AllowedUsers and cannot be renamed.
        var list = ItemsControl.ItemsControlFromItemContainer(listViewItem) as ListView;
        var isSharedSession = list == ListSharedSessions;
        var item = listViewItem?.DataContext as SessionDisplayListItem;
        if (item == null)
            return;

        // The menu gets the item, this window and a flag that is true only for the own sessions
        // list. The model is filled before ShowContextMenu so the menu's actions target this item.
        var ctx = new SharedSessionListContextMenu(listViewItem, this, !isSharedSession);

        Model.SessionId = item.Id;
        Model.SessionName = item.SessionName;
        if (isSharedSession)
        {
            Model.AllowedUsers = null;
        }
        else
        {
            Model.AllowedUsers = item.AllowedUsers;
        }

        Model.CanEditName = !isSharedSession;
        
        ctx.ShowContextMenu();
    }
    
    private async void ButtonOpen_Click(object sender, RoutedEventArgs e)
    {
        await OpenSharedSession();
    }

    private async void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        await UpdateSharedSessionName();
    }

    private async void ButtonSaveCurrent_Click(object sender, RoutedEventArgs e)
    {
        await SaveSharedSession();
    }

    internal void ListSharedSessions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var list = sender as System.Windows.Controls.ListView;
        var item = list?.SelectedItem as SessionDisplayListItem;
        if (item == null)
            return;

        Model.SessionId = item.Id;
        Model.SessionName = item.SessionName;
        Model.AllowedUsers = null; // only get shared sessions 
        Model.CanEditName = false;
    }

    private void textSessionId_TextChanged(object sender, TextChangedEventArgs e)
    {
        // update the session name and allowed users from a matching existing session

        string newSessionid = textSessionId.Text;
        // The id is looked up with false as the second argument, where the constructor passes
        // true. An unknown id clears the name and users and blocks renaming; a known id fills them
        // in and allows it.
        var existing = Model.GetExistingSessionItem(newSessionid, false);
        if (existing == null)
        {
            Model.CanEditName = false;
            Model.SessionName = null;
            Model.AllowedUsers = null;
            return;
        }

        Model.SessionName = existing.SessionName;
        Model.AllowedUsers = existing.AllowedUsers;
        Model.CanEditName = true;

    }

    private void ButtonSaveSessionMode_Click(object sender, RoutedEventArgs e)
    {
        // Each click toggles between save and load mode.
        Model.IsSaveMode = !Model.IsSaveMode;
    }

    private async void ButtonRefreshSessions_Click(object sender, RoutedEventArgs e)
    {
        // Reloads both lists; if loading fails, GetSessionsAsync closes this window.
        await GetSessionsAsync();
    }
}
