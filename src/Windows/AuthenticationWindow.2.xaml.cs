using System;
using System.Timers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSurge.Core;
using Westwind.Utilities;
using Westwind.Wpf.Statusbar;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using WebSurge._Classes.Utilities;


namespace WebSurge.Windows;

/// <summary>
/// Interaction logic for AuthenticationWindow.xaml
/// </summary>
public partial class AuthenticationWindow : MahApps.Metro.Controls.MetroWindow
{
    public const string UserTokenWebServer = "https://store.vendor.example";

    /// <summary>
    /// Current User Token Login Process ids as we're likely to have only
    /// one login going at any given time.
    ///
    /// At login time the app initiates a timer that pings against it until
    /// the Web site connection has completed.
    /// </summary>
    private string _idToken;

    public AuthenticationWindowModel WindowModel { get; set; }
    public StatusbarHelper Status { get; set; }


    private Timer _timer;
    private DateTime _timerStarted = DateTime.Now;

    public AuthenticationWindow()
    {
        InitializeComponent();

        WindowModel = new AuthenticationWindowModel(this);
        DataContext = WindowModel;

        Owner = WindowModel.AppModel.Window;

        Status = StatusbarControl.Status;

        Closed += AuthenticationWindow_Closed;

        App.SetThemeWindowOverride(this);
    }

    private void AuthenticationWindow_Closed(object sender, EventArgs e)
    {
        _timer?.Dispose();
    }

    private void ButtonSignin_Click(object sender, RoutedEventArgs e)
    {
        WindowModel.IsBusy = true;

        // The timer polls every 3 seconds. Elapsed runs on a thread-pool thread, so UI work in the
        // handler goes through the Dispatcher.
        _timer = new Timer(3000);
        _timer.Elapsed += OnTimedEvent;
        _timer.Enabled = true;
        _timer.Start();
        _timerStarted = DateTime.Now;
        Status.ShowStatusProgress("Checking for completed sign in on the Web site...");

        // This id ties the browser sign-in to the polling requests. It is set after the timer
        // starts, but the first tick fires 3000 ms later, so the id is in place by then.
        _idToken = wsApp.GenerateUniqueId(12);

        string url = UserTokenWebServer + "/account/signin?isTokenRequest=true&tokenId=" + _idToken +
                     "&scope=WebSurge";

        ShellUtils.GoUrl(url);
        
        // Any earlier access token is dropped as soon as a new sign-in begins.
        WindowModel.AppModel.Configuration.User.AccessToken = null;
        WindowModel.OnPropertyChanged(nameof(AuthenticationWindowModel.IsSignedIn));
    }

    private async void OnTimedEvent(object source, ElapsedEventArgs e)
    {
        string url = UserTokenWebServer + "/api/account/usertokenretrieval/" + _idToken;

        // A tick that was already queued can still arrive after an earlier tick has nulled the
        // timer on success or timeout.
        if (_timer == null) return;

        // Polling gives up 5 minutes after sign-in was clicked, which is about 100 attempts at 3
        // second intervals.
        if (_timerStarted.AddMinutes(5) < DateTime.Now)
        {
            _timer.Dispose();
            _timer = null;

            // clear out the token
            WindowModel.AppModel.Configuration.User.AccessToken = null;
            WindowModel.OnPropertyChanged(nameof(AuthenticationWindowModel.IsSignedIn));

            Dispatcher.Invoke(() =>
            {
                Status.ShowStatusError("Sign in failed: Took too long to sign in. Please try again.");
                MessageBox.Show(this,
                    "We couldn't sign you in because it took too long.\nPlease try signing in again.", "Sign in Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            });

            WindowModel.IsBusy = false;
            return;
        }

        string data = null;
        try
        {
            var settings = new HttpClientRequestSettings() {Url = url, Proxy = wsApp.Configuration.Proxy};
            string json = await HttpClientUtils.DownloadStringAsync(settings);

            data = json;

            // Until the user finishes signing in, the download or parse can throw, or userToken
            // can come back empty. Either way this tick ends quietly and the next one tries again.
            dynamic response = JToken.Parse(data);
            WindowModel.UserToken = response.userToken;

            if (!string.IsNullOrEmpty(WindowModel.UserToken))
            {
                // The timer is stopped before the awaited verification, so later ticks return
                // early instead of starting a second verification.
                _timer.Dispose();
                _timer = null;

                Dispatcher.Invoke(() =>
                {
                    Status.ShowStatusProgress("Verifying access token.");
                });
                
                var authenticator = new WebAuthenticationValidator();
               
                var user = await authenticator.UserTokenVerification(WindowModel.UserToken);
                if (user?.AccessToken == null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        Status.ShowStatusError("Couldn't validate user token.");
                        MessageBox.Show(this,
                            "We couldn't sign you in because the token could not be validated or matched to a license.\n\n" +
                            authenticator.ErrorMessage, "Sign in Failed",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                    WindowModel.IsBusy = false;
                    return;
                }

                // Update user info
                var winUser = WindowModel.AppModel.Configuration.User;
                winUser.UserId = user.UserId;
                winUser.Fullname = user.Fullname;
                winUser.Initials = user.Initials;
                winUser.AccessToken = user.AccessToken;
                winUser.TokenExpiresOn = user.TokenExpiresOn;
                winUser.LicensedSku = user.LicensedSku;
                winUser.RegistrationLevel = user.RegistrationLevel;

                WindowModel.UserToken = WindowModel.UserToken;
                WindowModel.AppModel.Configuration.User.AccessToken = WindowModel.UserToken; // save the original token


                WindowModel.OnPropertyChanged(nameof(AuthenticationWindowModel.IsSignedIn));

                WindowModel.IsBusy = false;

                Dispatcher.Invoke(() =>
                {
                    Status.ShowStatusSuccess("You're now signed in.");
                    WindowUtilities.ActivateWindow(this);
                });
            }
        }
        catch
        {
            // token wasn't set yet - nothing to do
            if (_timer != null)
                Dispatcher.Invoke(() =>
                {
                    // The progress text is shown only while still busy, so it doesn't overwrite a
                    // timeout or sign-in result.
                    if (WindowModel.IsBusy)
                        Status.ShowStatusProgress("Still checking for a Web site sign in...");
                });
        }
    }


    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void ButtonSignout_Click(object sender, RoutedEventArgs e)
    {
        // The token is captured before the user is reset, so the server sign-out call still
        // receives it.
        string token = WindowModel.AppModel.Configuration.User.AccessToken;
        // clear out the token
        wsApp.Configuration.User = new WebSurgeUser();

        WindowModel.OnPropertyChanged(nameof(AuthenticationWindowModel.IsSignedIn));

        WindowModel.AppModel.Window.Statusbar.ShowStatusSuccess("Successfully signed out of Online Sessions.");

        var validator = new WebAuthenticationValidator();
        // Local state is cleared first, so the window shows signed out without waiting for the
        // server call.
        await validator.UserTokenSignout(token);
    }


    private void Link_UrlNavigation(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        var uri = e.Uri;
        ShellUtils.GoUrl(uri.ToString());
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        var url = e.Uri.ToString();
        ShellUtils.OpenUrl(url);
    }
}
