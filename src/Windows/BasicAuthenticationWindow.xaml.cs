/*
 * Dialog for entering Basic Authentication credentials, started empty, from a username and
 * password, or from an encoded value. Username and password go through the bound model, but the
 * password box is filled and read in code because WPF's PasswordBox.Password cannot be data-bound.
 * One click handler serves all buttons and sets DialogResult, so the caller reads the model after
 * the dialog closes.
 */
using System.Windows;
using MahApps.Metro.Controls;
using Westwind.Utilities;

namespace WebSurge.Windows
{
    /// <summary>
    /// Interaction logic for BasicAuthenticationWindow.xaml
    /// </summary>
    public partial class BasicAuthenticationWindow : MetroWindow
    {

        public BasicAuthenticationWindowModel Model { get; set; }

        public BasicAuthenticationWindow()
        {
            InitializeComponent();

            Model = new BasicAuthenticationWindowModel();
            DataContext = Model;

            App.SetThemeWindowOverride(this);
        }

        public BasicAuthenticationWindow(string userName, string password)
        {
            InitializeComponent();

            Model = new BasicAuthenticationWindowModel()
            {
                Username = userName,
                Password = password
            };
            DataContext = Model;

            App.SetThemeWindowOverride(this);
            
            // The password box is not bound, so it is filled from the model here and copied back
            // on every change in TextPassword_OnPasswordChanged.
            TextPassword.Password = Model.Password;
        }
        
        
        public BasicAuthenticationWindow(string encodedUsernamePassword)
        {
            InitializeComponent();

            Model = new BasicAuthenticationWindowModel()
            {
                EncodedAuth = encodedUsernamePassword
            };
            DataContext = Model;

            App.SetThemeWindowOverride(this);

            TextPassword.Password = Model.Password;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // A result that is already set means the dialog is closing, so repeated clicks are
            // ignored.
            if (DialogResult.HasValue)
                return;

            if (sender == ButtonCancel)
                DialogResult = false;
            else if (sender == ButtonClear)
            {
                // Clear still returns true, with null credentials, so the caller can tell removing
                // credentials apart from Cancel, which returns false.
                DialogResult = true;
                Model.Username = null;
                Model.Password = null;
            }
            else
                DialogResult = true;

            Close();
        }
        private void TextPassword_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            Model.Password = TextPassword.Password;
        }
    }
}
