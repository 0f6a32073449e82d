/*
 * Holds the bindable state for a view that lists local and shared sessions, tracking the current
 * session's id and name, allowed users, and the edit and save flags. Each setter skips unchanged
 * values and raises PropertyChanged so bound controls refresh. GetExistingSessionItem searches
 * Sessions before SharedSessions. UpdateSessionTitle sends a rename through OnlineSessionParser.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WebSurge.Core;
using Westwind.Utilities;

namespace WebSurge.Windows;

public class SharedSessionViewModel : INotifyPropertyChanged
{
    private string _sessionId;
    private bool _canEditName;
    private string _sessionName;
    private string _currentSessionName;
    private string _allowedUsers;
    private bool _isSaveMode;

    public  AppModel AppModel { get; set; }

    public string SessionId
    {
        get => _sessionId;
        set
        {
            // Comparing before assigning means a repeated assignment of the same value raises no
            // change notification.
            if (value == _sessionId) return;
            _sessionId = value;
            OnPropertyChanged(nameof(SessionId));
        }
    }

    public string SessionName
    {
        get => _sessionName;
        set
        {
            if (value == _sessionName) return;
            _sessionName = value;
            OnPropertyChanged(nameof(SessionName));
        }
    }

    public string AllowedUsers
    {
        get => _allowedUsers;
        // SetField receives "AllowedUsers" as the property name through CallerMemberName.
        set => SetField(ref _allowedUsers, value);
    }

    public string CurrentSessionId
    {
        get => _currentSessionId;
        set
        {
            if (value == _currentSessionId) return;
            _currentSessionId = value;
            OnPropertyChanged(nameof(CurrentSessionId));
        }
    }

    public string CurrentSessionName
    {
        get => _currentSessionName;
        set
        {
            if (value == _currentSessionName) return;
            _currentSessionName = value;
            OnPropertyChanged(nameof(CurrentSessionName));
        }
    }


    public bool CanEditName
    {
        get => _canEditName;
        set
        {
            if (value == _canEditName) return;
            _canEditName = value;
            OnPropertyChanged(nameof(CanEditName));
        }
    }


    public bool IsSaveMode
    {
        get => _isSaveMode;
        set
        {
            if (value == _isSaveMode) return;
            _isSaveMode = value;
            OnPropertyChanged(nameof(IsSaveMode));
        }
    }


    public ObservableCollection<SessionDisplayListItem> Sessions
    {
        get => _sessions;
        set
        {
            // ObservableCollection uses reference equality, so assigning a different instance with
            // the same items still notifies. Item changes are reported by the collection itself.
            if (Equals(value, _sessions)) return;
            _sessions = value;
            OnPropertyChanged(nameof(Sessions));
        }
    }

    public ObservableCollection<SessionDisplayListItem> SharedSessions
    {
        get => _sharedSessions;
        set
        {
            if (Equals(value, _sharedSessions)) return;
            _sharedSessions = value;
            OnPropertyChanged(nameof(SharedSessions));
        }
    }

    /// <summary>
    /// Builds a temporary item with only Id and SessionName set and awaits the update. Matching
    /// entries in Sessions or SharedSessions are not renamed here.
    /// </summary>
    public async Task UpdateSessionTitle(string id, string sessionName)
    {

        var onlineParser = new OnlineSessionParser();
        await onlineParser.UpdateSessionName(
            new SessionDisplayListItem() { Id = id, SessionName = sessionName });

    }




    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Returns false without notifying when the value is unchanged, so callers can tell whether
        // anything changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Both collections start empty rather than null, so GetExistingSessionItem can search them
    /// before anything is loaded.
    /// </summary>
    private ObservableCollection<SessionDisplayListItem> _sessions = new ObservableCollection<SessionDisplayListItem>();
    private ObservableCollection<SessionDisplayListItem> _sharedSessions = new ObservableCollection<SessionDisplayListItem>();


    public SessionDisplayListItem GetExistingSessionItem(string sessionId, bool noSharedSessions = false)
    {
        // A null or empty id returns null at once instead of matching an item whose Id is also
        // empty.
        if (string.IsNullOrEmpty(sessionId)) return null;

        var sessionItem = Sessions.FirstOrDefault(s => s.Id == sessionId);
        // If an id appears in both lists, the Sessions entry wins. With noSharedSessions true, an
        // id found only in SharedSessions yields null.
        if (sessionItem == null && !noSharedSessions)        
            sessionItem = SharedSessions.FirstOrDefault(s => s.Id == sessionId);

        return sessionItem;
    }

    /// <summary>
    /// Starts with a generated unique id and bypasses the setter, so no notification fires for this
    /// initial value.
    /// </summary>
    private string _currentSessionId = DataUtils.GenerateUniqueId();

}
