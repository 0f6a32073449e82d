/*
 * Signs the user in through the browser and then polls a web store until it hands back a user
 * token for this session. A sign-in click creates a random id, opens the store's sign-in page with
 * that id and starts a three-second timer. Each tick asks the retrieval endpoint for a token under
 * that id until one arrives or five minutes pass. A returned token is verified, and the verified
 * user's details are copied into the app configuration. Timer ticks run on a pool thread, so all
 * status and message box work goes through Dispatcher.Invoke. Closing the window disposes the
 * timer, and sign-out resets the stored user and tells the server.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using WebSurge._Classes.Utilities;
using Westwind.Utilities;
using Timer = System.Timers.Timer;
using WebSurge.Core;

namespace WebSurge.Windows
{
    /// <summary>
    /// Interaction logic for AuthenticationWindow.xaml
    /// </summary>
    public partial class AuthenticationWindow 
    {

        public AuthenticationWindowModel WindowModel { get; set; }

        public Westwind.Wpf.Statusbar.StatusbarHelper Status { get; set; }

        /// <summary>
        /// The token id used to check for in the retrieval service
        /// </summary>
        private string _idToken;

        /// <summary>
        /// A timer monitoring sign on for a web login
        /// to verify whether auth succeeded on the server
        /// and if it succeeded receiving the token
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Reset on every sign-in click, so the five-minute limit counts from the latest attempt.
        /// </summary>
        private DateTime _timerStarted = DateTime.Now;
        public static string UserTokenWebServer => WebSurgeUser.BaseUrl.TrimEnd('/');

        public AuthenticationWindow()
        {
            InitializeComponent();
            WindowModel =  new AuthenticationWindowModel(this);
            DataContext = WindowModel;

            Owner = WindowModel.AppModel.Window;

            Status = StatusbarControl.Status;

            Closed += AuthenticationWindow_Closed;

            App.SetThemeWindowOverride(this);
        }

       
        private void AuthenticationWindow_Closed(object sender, EventArgs e)
        {
            _timer?.Dispose();
            // the title bar follows a sign-in or sign-out made here
            WindowModel.AppModel.Window.ShowSignedInState();
        }

        private void ButtonSignin_Click(object sender, RoutedEventArgs e)
        {
            WindowModel.IsBusy = true;

            // System.Timers.Timer repeats by default, so polling continues every 3000 ms until one
            // of the paths below disposes it and sets the field to null.
            _timer = new Timer(3000);
            _timer.Elapsed += OnTimedEvent;
            _timer.Enabled = true;
            _timer.Start();
            _timerStarted = DateTime.Now;

            Status.ShowStatusProgress("Checking for completed sign in on the Web site...");

            // This id ties the browser sign-in to the later retrieval call, so the same value goes
            // into the sign-in URL and into every polling URL.
            _idToken = wsApp.GenerateUniqueId(12);
            string url = $"{UserTokenWebServer}/account/signin?isTokenRequest=true&tokenId={_idToken}&scope=WebSurge";
            ShellUtils.GoUrl(url);

            // Clearing the token makes IsSignedIn false while the browser sign-in is pending, and
            // the manual notification updates the bound UI because IsSignedIn is computed.
            WindowModel.AppModel.Configuration.User.AccessToken = null;
            WindowModel.OnPropertyChanged(nameof(WindowModel.IsSignedIn));
        }

        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            string url = $"{UserTokenWebServer}/api/account/usertokenretrieval/{_idToken}";

            // A tick that was already queued can still run after another path has disposed and
            // cleared the timer, so a null field ends it without any work.
            if (_timer == null)
                return;

            // timeout after 5 minutes
            if (_timerStarted.AddMinutes(5)  < DateTime.Now)
            {
                _timer.Dispose();
                _timer = null;
                WindowModel.AppModel.Configuration.User.AccessToken = null;
                WindowModel.OnPropertyChanged(nameof(WindowModel.IsSignedIn));
                Dispatcher.Invoke(() =>
                {
                    Status.ShowStatusError("Sign in failed: Took too long to sign in. Please try again.", 10000);
                    MessageBox.Show(this, "We couldn't sign you in because it took too long.\nPlease try signing in again.",
                        "Sign in Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                WindowModel.IsBusy = false;

                return;
            }
            
            string json = null;
            try
            {
                var request = new HttpClientRequestSettings
                {
                    Url = url,
                    Proxy = wsApp.Configuration.Proxy
                };
                
                json = await HttpClientUtils.DownloadStringAsync(request);        

                // An empty or missing userToken leaves the timer running, so the next tick simply
                // polls again.
                dynamic result = JToken.Parse(json);
                WindowModel.UserToken = result.userToken;

                if (!string.IsNullOrEmpty(WindowModel.UserToken))
                {
                    // Polling stops before the verification await, so ticks that fire during
                    // verification return at the null check.
                    _timer.Dispose();
                    _timer = null;

                    Dispatcher.Invoke(() =>
                    {
                        Status.ShowStatusProgress("Verifying access token.");
                    });
     
                    var validator = new WebAuthenticationValidator();
                    var user = await validator.UserTokenVerification(WindowModel.UserToken);

                    // With the timer already stopped, a failed verification ends the attempt, and
                    // the user has to click sign-in again.
                    if (user?.AccessToken == null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            Status.ShowStatusError("Couldn't validate user token.", 10000);

                            MessageBox.Show(this, 
                                $"We couldn't sign you in because the token could not be validated or matched to a license.\n\n" +
                                validator.ErrorMessage,
                                "Sign in Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                        });

                        WindowModel.IsBusy = false;
                        return;
                    }

                    // The verified user's identity, expiry and license fields are copied onto the
                    // configuration user one by one.
                    var configUser = WindowModel.AppModel.Configuration.User;
                    configUser.UserId = user.UserId;
                    configUser.Fullname = user.Fullname;
                    configUser.Initials = user.Initials;
                    configUser.AccessToken = user.AccessToken;
                    configUser.TokenExpiresOn = user.TokenExpiresOn;
                    configUser.LicensedSku = user.LicensedSku;
                    configUser.RegistrationLevel = user.RegistrationLevel;

                    WindowModel.AppModel.Configuration.User.AccessToken = WindowModel.UserToken;
                    WindowModel.OnPropertyChanged(nameof(WindowModel.IsSignedIn));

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
                // Download or parse errors are expected while the store has no token for the id
                // yet, so they only refresh the progress text; once the timer is cleared an
                // exception produces no message.
                if (_timer != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (WindowModel.IsBusy)
                            Status.ShowStatusProgress("Still checking for a Web site sign in...");
                    });
                }
            }

        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private async void ButtonSignout_Click(object sender, RoutedEventArgs e)
        {
            // The token is read before the user object is replaced, because the server sign-out
            // below still needs it.
            var accessToken = WindowModel.AppModel.Configuration.User.AccessToken;

            // The local state is reset and success is reported before the server sign-out call
            // finishes.
            wsApp.Configuration.User = new WebSurgeUser();
            WindowModel.OnPropertyChanged(nameof(WindowModel.IsSignedIn));

            WindowModel.AppModel.Window.Statusbar.ShowStatusSuccess("Successfully signed out of Online Sessions.");

            var validator = new WebAuthenticationValidator();
            await validator.UserTokenSignout(accessToken);
        }


        private void Link_UrlNavigation(object sender, RequestNavigateEventArgs e)
        {
            ShellUtils.GoUrl(e.Uri.ToString());
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ShellUtils.OpenUrl(e.Uri.ToString());
        }

        private void CopyUserId_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Copies the UserId of the configured user, which the sign-in path sets from the
            // verified user.
            ClipboardHelper.SetText(WindowModel.AppModel.Configuration.User.UserId);
            Status.ShowStatusSuccess("User Id copied to clipboard.");
        }
    }
}
