namespace WebSurge.Windows
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using WebSurge.Core;
    using WebSurge.Annotations;

    /// <summary>
    /// Model for loading external users data
    /// </summary>
    public class UserContentModel : INotifyPropertyChanged
    {
        private HttpFormEntry _selectedHttpFormEntry;

        private bool _isEditing;

        private UserEntry _user;

        public UserEntry User
        {
            get { return _user; }
            set
            {
                // Static Equals handles null on either side. If UserEntry overrides Equals, an
                // equal but distinct instance is not stored.
                if (Equals(value, _user))
                    return;

                _user = value;
                OnPropertyChanged(nameof(User));
                // IsUserLoaded is derived from User and has no setter, so it must be raised here
                // or bindings to it go stale.
                OnPropertyChanged(nameof(IsUserLoaded));
            }
        }

        public bool IsUserLoaded 
        {
            get { return User != null; }
        }

        public HttpFormEntry SelectedHttpFormEntry
        {
            get { return _selectedHttpFormEntry; }
            set
            {
                if (Equals(value, _selectedHttpFormEntry))
                    return;

                _selectedHttpFormEntry = value;
                OnPropertyChanged(nameof(SelectedHttpFormEntry));
            }
        }

        public bool IsEditing
        {
            get { return _isEditing; }
            set
            {
                if (value == _isEditing) return;
                _isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
            }
        }

        // if this is loaded from a window holds the 'parent' window  for external access
        public UsersWindow Window { get; set; }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises change notification to indicate a property has changed.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that updated its value. This is optional
        /// and can be automatically provided when invoked from compilers that
        /// support CallerMemberName.
        /// </param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local means a handler removed on another thread between the check and
            // the call can't cause a null call.
            var handler = this.PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
