/*
 * Holds the bindable state of the sign-in window: the retrieved user token, a busy flag and a
 * signed-in flag. IsSignedIn is computed from the app configuration's access token and never
 * raises its own change event, so the window calls OnPropertyChanged for it after each token
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Westwind.Utilities;
using WebSurge.Core;
using WebSurge.Licensing;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace WebSurge.Windows
{
    public class AuthenticationWindowModel : INotifyPropertyChanged
    {

        /// <summary>
        /// This constructor leaves Window null; the sign-in window uses the overload that takes the
        /// window.
        /// </summary>
        public AuthenticationWindowModel()
        {
            AppModel = AppModel.Current;
        }


        public AppModel AppModel { get; set; }

        public AuthenticationWindow Window { get; set; }

        private string _userToken;
        private bool _isBusy;

        public string UserToken
        {
            get { return _userToken; }
            set
            {
                // Equal values return early so bindings are not notified for no-op assignments;
                // IsBusy below follows the same rule.
                if (value == _userToken) return;
                _userToken = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Reads the global configuration directly, so changing the access token anywhere requires
        /// a manual notification for this name to refresh bindings.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(wsApp.Configuration.User.AccessToken);

        /// <summary>
        /// Name of the configured user; its change is raised together with IsSignedIn's
        /// </summary>
        public string Fullname => wsApp.Configuration.User.Fullname;

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (value == _isBusy) return;
                _isBusy = value;
                OnPropertyChanged();
            }
        }

        public AuthenticationWindowModel(AuthenticationWindow window)
        {
            AppModel = AppModel.Current;
            Window = window;
       
        }


        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == nameof(IsSignedIn))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Fullname)));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the value is unchanged under the type's
            // default equality comparer.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
