using System.Windows;
using MahApps.Metro.Controls;

namespace WebSurge.Windows;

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

        Model = new BasicAuthenticationWindowModel
        {
            Username = userName,
            Password = password
        };

        DataContext = Model;
        
        App.SetThemeWindowOverride(this);
        // PasswordBox.Password can't be data bound, so the starting value is pushed in here.
        // TextPassword_OnPasswordChanged copies edits back to the model.
        TextPassword.Password = Model.Password;
    }

    public BasicAuthenticationWindow(string encodedUsernamePassword)
    {
        InitializeComponent();

        Model = new BasicAuthenticationWindowModel
        {
            EncodedAuth = encodedUsernamePassword
        };

        DataContext = Model;

        App.SetThemeWindowOverride(this);
        // The model's Password is read after EncodedAuth is assigned, so the box shows whatever
        // the model holds for it.
        TextPassword.Password = Model.Password;
    }

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        // A result that is already set means the dialog is closing, so further clicks are ignored.
        if (DialogResult != null)
            return;

        if (sender == ButtonCancel)
            DialogResult = false;
        else if (sender == ButtonClear)
        {
            // Clear counts as accepted, but it returns both credentials as null.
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
