/*
 * Holds the user name and password behind a Basic Authorization header and keeps them in step with
 * their base64 form. Setting Username or Password also raises change notification for EncodedAuth.
 * Setting EncodedAuth decodes the value and assigns both parts through their setters, so bound
 * views update either way.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace WebSurge.Windows
{
    /// <summary>
    /// User name and password of a Basic Authorization header
    /// </summary>
    public class BasicAuthenticationWindowModel : INotifyPropertyChanged
    {
        private string _username;
        private string _password;

        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(); OnPropertyChanged(nameof(EncodedAuth)); }
        }

        public string Password
        {
            get => _password;
            set { _password = value; OnPropertyChanged(); OnPropertyChanged(nameof(EncodedAuth)); }
        }

        /// <summary>
        /// base64 of "username:password", as the header sends it. Setting it takes an optional
        /// "Basic " prefix and fills Username and Password.
        /// </summary>
        public string EncodedAuth
        {
            // Null when both parts are empty; otherwise 'user' and 'pass' are encoded as
            // 'user:pass'.
            get => string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password)
                ? null
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
            set
            {
                var encoded = value?.Trim() ?? string.Empty;
                if (encoded.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    encoded = encoded.Substring(6).Trim();
                string decoded;
                // Text that isn't valid base64 decodes to empty, which leaves Username empty and
                // Password null.
                try
                {
                    decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                }
                catch (FormatException)
                {
                    decoded = string.Empty;
                }
                // Only the first colon splits, so a password may contain colons; with no colon,
                // the whole text becomes the user name.
                int idx = decoded.IndexOf(':');
                Username = idx < 0 ? decoded : decoded.Substring(0, idx);
                Password = idx < 0 ? null : decoded.Substring(idx + 1);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
