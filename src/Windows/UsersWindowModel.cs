/*
 * Wraps the tester's user list in an observable collection for the users window. The collection is
 * written back to the options on every add or remove. One command handles every button, keyed by a
 * string parameter. Done and Save close the window, and Save saves the session first. The other
 * actions change the list and then reselect a user.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using WebSurge.Core;
using WebSurge.Utilities;

namespace WebSurge.Windows;

/// <summary>
/// The custom users of the session, edited in the users window
/// </summary>
public class UsersWindowModel : INotifyPropertyChanged
{
    private UserEntry _selectedUser;

    public UsersWindowModel(UsersWindow window)
    {
        Window = window;
        AppModel = AppModel.Current;
        Users = new ObservableCollection<UserEntry>(AppModel.StressTester.Options.Users);
        // Only adds and removes trigger the write-back. Field edits change the UserEntry objects
        // that both lists share.
        Users.CollectionChanged += (s, e) => AppModel.StressTester.Options.Users = Users.ToList();

        UserListCommand = new CommandBase((parameter, command) =>
        {
            var action = parameter as string;
            var user = SelectedUser;
            if (action == "Done" || action == "Save")
            {
                if (action == "Save")
                    AppModel.Commands.File.SaveSessionCommand.Execute(null);
                Window.Close();
                return;
            }
            if (action == "NewUser")
            {
                // The Id is numbered from the count, so with two users the new one is "User 3".
                // After a deletion the number can repeat an existing Id.
                user = new UserEntry { Id = "User " + (Users.Count + 1) };
                Users.Add(user);
            }
            else if (action == "CopyUser" && user != null)
            {
                // A JSON round trip copies every serialized property into a separate object, so
                // edits to the copy leave the original unchanged.
                user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserEntry>(Newtonsoft.Json.JsonConvert.SerializeObject(user));
                user.Id += " (copy)";
                Users.Add(user);
            }
            else if (action == "DeleteUser" && user != null)
            {
                Users.Remove(user);
                // After a delete the first remaining user is selected, or null once the list is
                // empty.
                user = Users.FirstOrDefault();
            }
            else if (action == "ToggleActive" && user != null)
                user.IsActive = !user.IsActive;

            // Unknown actions, or a null selection, still refresh the bindings and reselect the
            // current user.
            Window.RefreshModelBinding();
            Window.UserList.SelectedItem = user;
        });
    }

    public UsersWindow Window { get; }

    public AppModel AppModel { get; }

    public ObservableCollection<UserEntry> Users { get; }

    public UserEntry SelectedUser
    {
        get => _selectedUser;
        set { _selectedUser = value; OnPropertyChanged(); }
    }

    public CommandBase UserListCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
