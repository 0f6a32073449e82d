/*
 * Runs the main window: it sets up the shared AppModel, restores and clamps the window's position,
 * loads session files into the request list and watches them for edits. OpenFile parses a .http
 * import or a session file into Model.Requests, rebinds the window and calls AttachWatcher;
 * watcher_Changed then reloads the same file through OpenFile whenever it is written, unless
 * NoWatcherRefresh is set. Closing is done in two passes: OnClosing cancels the first close and
 * hands off to ShutdownApplication, which stops any running test, saves the settings, may show the
 * register dialog, then sets ForceClose and closes again so that the second pass goes through.
 */
using FontAwesome6;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Westwind.Utilities;
using Westwind.Utilities.Configuration;
using Westwind.Wpf.Statusbar;
using WebSurge.Controls;
using WebSurge.Core;
using WebSurge.Core.Support;
using WebSurge.Licensing;
using WebSurge.Windows;
using ToolBar = System.Windows.Controls.ToolBar;

namespace WebSurge
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Set only at the end of ShutdownApplication; while false, every close request is
        /// cancelled and replaced by the async shutdown sequence.
        /// </summary>
        private bool ForceClose = false;

        public AppModel Model { get; set; }


        // Statusbar Helper for progress and error/success messages
        public StatusbarHelper Statusbar { get; }



        /// <summary>
        /// File system watcher that monitors changes to session files
        /// on disk and refreshes WebSurge on change.
        ///
        /// This can be turned off programatically via NoWatcherRefresh field
        /// </summary>
        private FileSystemWatcher _StressTesterSessionFileWatcher = new FileSystemWatcher();


        /// <summary>
        /// The model is built and published as AppModel.Current before it becomes the DataContext,
        /// so bindings and other code that read AppModel.Current see the same instance.
        /// </summary>
        public MainWindow(string startupFilename, string startupItem = null)
        {
            InitializeComponent();

            // work around - force focus to preview when application starts
            MainContentTabs.SelectedItem = TabRequestPreview;
            TabRequestResults.Visibility = Visibility.Visible;

            Model = new AppModel(this);
            AppModel.Current = Model;
            Model.StartupFilename = startupFilename;
            Model.StartupItem = startupItem;

            this.DataContext = Model;

            App.SetThemeWindowOverride(this, true);

            // The helper writes messages and progress into the StatusText and StatusIcon elements
            // declared in the status bar.
            Statusbar = new StatusbarHelper(StatusText, StatusIcon);

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Placement is restored first so that FixMonitorPosition can then clamp the restored
            // values to the current screens.
            RestoreSettings();

            this.Dispatcher.Invoke(FixMonitorPosition);

            UnlockKeyUi.Startup();
            ShowSignedInState();

            App.SplashScreen.Close(TimeSpan.FromMilliseconds(100));
            App.SplashScreen = null;

            if (wsApp.Configuration.ApplicationTheme == Themes.Dark)
                SidebarContainerTabs.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#2d2d2d");
            else
                SidebarContainerTabs.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#f5f5f5");

            // The preview tab is selected first, and the editor is selected only once the
            // dispatcher is idle, so both tabs have been selected in turn by the time loading
            // finishes.
            MainContentTabs.SelectedItem = TabRequestPreview;

            Dispatcher.Invoke(() =>
                MainContentTabs.SelectedItem = TabRequestEditor,
                DispatcherPriority.ApplicationIdle);

            // the theme button switches to the other theme
            ToolButtonAppTheme.CommandParameter = wsApp.Configuration.ApplicationTheme == Themes.Dark ? "Light" : "Dark";

            // the session file (and item) given on the command line
            if (!string.IsNullOrEmpty(Model.StartupFilename))
                OpenFile(Model.StartupFilename, startupItem: Model.StartupItem);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every close is cancelled up front; only the second close, made by
            // ShutdownApplication after it sets ForceClose, is let through.
            e.Cancel = true;
            if (ForceClose)
            {
                e.Cancel = false;
                return;
            }
            // The shutdown runs later on the UI thread, so OnClosing returns at once with the
            // close cancelled.
            Westwind.Utilities.AsyncUtils.FireAndForget(Dispatcher.InvokeAsync(ShutdownApplication).Task);
        }

    
        async Task ShutdownApplication()
        {
            if (Model.StressTester != null)
            {
                int i = 0;
                // Makes at most four tries, 500 ms apart, to stop running threads, so shutdown
                // waits about two seconds at most before going on whether or not the test has
                // stopped.
                while (Model.IsRunning && i < 4)
                {
                    i++;
                    Model.StressTester.CancelThreads = true;
                    await Task.Delay(500);
                }
            }

            // Settings are saved before the window is moved off screen, so the stored Top is the
            // real position and not -99999.
            SaveSettings();
            
            // Picks how often the prompt appears from the use count: above 50 uses the divisor is
            // 1, so every exit prompts; at 30 uses it is 2, so every other exit; at 15 it is 3; at
            // 11 or fewer it is 4, so only counts such as 8 or 12 prompt.
            int useCount = 4;
            if (wsApp.InternalUseCount > 50)
                useCount = 1;
            else if (wsApp.InternalUseCount > 20)
                useCount = 2;
            else if (wsApp.InternalUseCount > 11)
                useCount = 3;



            if (wsApp.InternalUseCount % useCount == 0  && !UnlockKey.IsUnlocked)
            {
                // display register dialog on shutdown if not unlocked application
                // only unlocked applications stop the prompt
                UnlockKeyUi.RegDialog = new RegisterDialog(true)
                {
                    Owner = this
                };
                UnlockKeyUi.RegDialog.ShowDialog();
            }

            // Moves the window off screen while the remaining shutdown steps run, before the final
            // close.
            this.Top = -99999;

            UnlockKeyUi.Shutdown();

            wsApp.Shutdown();

            // The flag must be set before Close, otherwise OnClosing would cancel again and start
            // another shutdown.
            this.ForceClose = true;
            Close();
        }

        /// <summary>
        /// Save user settings
        /// </summary>
        private void SaveSettings()
        {
            var settings = Model.Configuration.WindowSettings;
            // Convert.ToInt32 rounds the double coordinates to the nearest whole number, with
            // halves going to the even one, so 100.5 is stored as 100.
            settings.Left = Convert.ToInt32(this.Left);
            settings.Top = Convert.ToInt32(this.Top);
            settings.Width = Convert.ToInt32(this.Width);
            settings.Height = Convert.ToInt32(this.Height);

            Model.Configuration.Write();
        }

        /// <summary>
        /// Restore user settings
        /// </summary>
        internal void RestoreSettings()
        {
            WindowSettings settings = Model.Configuration.WindowSettings;
            
            // Values are applied as stored; RestoreSettings does no range checks, so a position
            // left on a removed monitor is only corrected later by FixMonitorPosition.
            this.Left = settings.Left;
            this.Top = settings.Top;
            this.Width = settings.Width;
            this.Height = settings.Height;

            // The light theme sets both the content and toolbar backgrounds, while the dark theme
            // sets only the content grid.
            if (wsApp.Configuration.ApplicationTheme == Themes.Light)
            {
                MainContentGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#eee");
                ToolbarPanelMain.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#D5DAE8");
            }
            else
            {
                MainContentGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#333");
            }
        }

        private WebSurge.Licensing.RegisterDialog RegisterDialog { get; set; }
        public SavedRequestWindow SavedRequestWindow { get; set; }
        /// <summary>
        /// When true, watcher_Changed returns at once, so writes to the session file do not reload
        /// the request list.
        /// </summary>
        internal bool NoWatcherRefresh = false;


        public void OpenFile(string fileName = null, bool noActivate = false, string startupItem = null)
        {
            // A passed name replaces Model.FileName; without one the current Model.FileName is
            // reloaded, which is how watcher_Changed refreshes.
            if (fileName != null)
                Model.FileName = fileName;
            else if (string.IsNullOrEmpty(fileName))
                fileName = Model.FileName;

            // A missing file clears Model.FileName and leaves the current request list untouched,
            // because the early return comes before Requests.Clear.
            if (!File.Exists(Model.FileName))
            {
                Model.FileName = null;
                Statusbar.ShowStatusError($"The selected file does not exist: {fileName}", -1);
                return;
            }

            Model.Requests.Clear();

            List<HttpRequestData> requests = null;
            // The extension is lowercased, so ".HTTP" is imported as well; the import path also
            // clears the session variables, so values from the last file are not carried over.
            if (Path.GetExtension(Model.FileName).ToLower() == ".http")
            {
                // Visual Studio REST client import
                Model.StressTester.Options.SessionVariables.Clear();

                var importer = new VisualStudioRestFileImporter();
                requests = importer.ImportFromFile(Model.FileName, null, Model.StressTester.Options);
            }
            else
            {
                requests = Model.StressTester.ParseSessionFile(Model.FileName);
            }


            // A null result becomes an empty list, so the session opens with no requests rather
            // than failing in the loop below.
            if (requests == null)
                requests = new List<HttpRequestData>();

            foreach (var req in requests)
            {
                Model.Requests.Add(req);
            }

            // The loaded options and file name are copied into the app configuration, so they are
            // written out with it later.
            wsApp.Configuration.StressTester = Model.StressTester.Options;
            wsApp.Configuration.LastFileName = Model.FileName;
            wsApp.Configuration.AddRecentFile(Model.FileName);

            // Clearing and resetting the DataContext forces every binding to re-read the model
            // after the request list has been replaced.
            RebindDataBindings();
            DataContext = null;
            DataContext = Model;

            // The watcher is re-pointed on every load, including reloads it triggered itself, so
            // it always follows the file just opened.
            AttachWatcher(fileName);

            // Reloads from the watcher pass noActivate, which keeps the current sidebar tab, focus
            // and selection instead of jumping to a request.
            if (!noActivate)
            {
                HttpRequestData request = null;

                // setup UI for viewing
                Model.Window.SidebarContainerTabs.SelectedItem = Model.Window.TabSessionRequests;
                Model.Window.TabSessionRequests.Focus();

                var requestList = Model.Window.SessionRequestList;

                if (AppModel.Current.Requests.Count > 0)
                {
                    // The startup item is matched case-insensitively against name, URL or Id; for
                    // example "Login" selects a request named "login".
                    if (!string.IsNullOrEmpty(startupItem))
                    {
                        startupItem = startupItem.ToLower();
                        request = AppModel.Current.Requests
                            .FirstOrDefault(r => r.Name.ToLower() == startupItem || r.Url.ToLower() == startupItem || r.Id.ToString() == startupItem);
                    }
                    // With no startup item or no match, the first request is selected.
                    if (request == null)
                        request = AppModel.Current.Requests[0];

                    // Selection runs at Render priority, after the list has been re-rendered with
                    // the new items.
                    Model.Window.Dispatcher.Invoke(() =>
                    {
                        requestList.ListRequests.SelectedItem = request;
                        requestList.FocusRequestListViewItem(request);
                    }, DispatcherPriority.Render);
                }

            }

            // trigger binding refresh
            Model.OnPropertyChanged(nameof(AppModel.Title));
        }


        /// <summary>
        /// Recreates the data bindings of the window
        /// </summary>
        public void RebindDataBindings()
        {            
            // recreate the bindings - required for some changes
            this.DataContext = null;
            // Setting DataContext to null and then back to the same model makes WPF re-evaluate
            // every binding, which a plain property change may not do.
            this.DataContext = Model;
        }


        public void AttachWatcher(string fileName)
        {
            // Events are switched off while the filter and path change, and the handler is removed
            // before being added again, so repeated calls leave exactly one subscription.
            _StressTesterSessionFileWatcher.EnableRaisingEvents = false;

            _StressTesterSessionFileWatcher.Changed -= watcher_Changed;
            // Only the session file itself is watched, and only for last-write changes in its
            // folder.
            _StressTesterSessionFileWatcher.Filter = Path.GetFileName(fileName);
            _StressTesterSessionFileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _StressTesterSessionFileWatcher.Path = Path.GetDirectoryName(fileName);
            _StressTesterSessionFileWatcher.Changed += watcher_Changed;
            _StressTesterSessionFileWatcher.EnableRaisingEvents = true;
        }



        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (NoWatcherRefresh)
                return;

            // FileSystemWatcher raises Changed off the UI thread, so the reload is marshalled onto
            // the dispatcher before it touches the model or controls.
            this.Dispatcher.Invoke(() =>
            {
                System.Threading.Thread.Sleep(1);
                try
                {
                    // The selected index is kept before the reload and applied again afterwards by
                    // position, since the reloaded requests are new objects.
                    var listidx = Model.Window.SessionRequestList.ListRequests.SelectedIndex;
                    OpenFile(Model.FileName, noActivate: true);

                    // Restoring the selection waits for idle, after OpenFile's rebinding has
                    // refreshed the list.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (listidx == -1 && listidx > 0)
                            listidx = Model.Requests.Count() - 1;

                        // The index is applied only if it is still in range: index 2 with five
                        // reloaded requests selects the third, but if only two remain nothing is
                        // selected.
                        if (listidx < Model.Requests.Count && listidx > -1)
                            Model.Window.SessionRequestList.ListRequests.SelectedItem = Model.Requests[listidx];

                        Model.Window.Statusbar.ShowStatusSuccess("Session has been updated from " + Model.FileName);
                    }, DispatcherPriority.ApplicationIdle);
                }
                catch (Exception ex)
                {
                    Model.Window.Statusbar.ShowStatusError("Session couldn't be updated from " + Model.FileName + ": " + ex.Message);
                }
                ;
            });
        }




        /// <summary>
        /// Picks up when the App window size was too big for the configured
        /// screen resolution then attempts to fix it.
        /// </summary>
        private void FixMonitorPosition()
        {
            // get the actual size for the vertical & horizontal resolution
            // WPF doesn't give you that number, but the macro does alas only
            // FullScreen, not on a window size basis
            var screenHeight = SystemParameters.VirtualScreenHeight;
            var screenWidth = SystemParameters.VirtualScreenWidth;

            // For example, with a virtual screen 1920 wide, a Left of 1800 is past 1770 and
            // becomes 20, and a Width of 2000 becomes 1880.
            if ((Left) > screenWidth - 150)
                Left = 20;

            if ((Top) > screenHeight - 150)
                Top = 20;

            // VirtualScreenLeft and VirtualScreenTop can be negative when a monitor sits left of
            // or above the primary, so these checks keep such positions and only pull in ones
            // beyond them.
            if (Left < SystemParameters.VirtualScreenLeft)
                Left = SystemParameters.VirtualScreenLeft;

            if (Top < SystemParameters.VirtualScreenTop)
                Top = SystemParameters.VirtualScreenTop;

            //adjust form size incase multiple monitors 
            // screen has been reconfigured
            if (Width > screenWidth)
                Width = screenWidth - 40;

            if (Height > screenHeight)
                Height = screenHeight - 40;
        }



        /// <summary>
        /// Shows the sign-in or the signed-in button, whichever matches the configured user
        /// </summary>
        public void ShowSignedInState()
        {
            bool signedIn = wsApp.Configuration.User.IsSignedIn;
            ToolButtonSignedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            ToolButtonNotSignedIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ButtonHandler(object sender, RoutedEventArgs e)
        {
            // Each branch matches the sender against a named menu item or toolbar button; most
            // return, while the clear-results, session-configuration and users branches fall
            // through without matching any later branch.
            if (sender == ButtonExit)
            {
                Close();
                return;
            }

            if (sender == MenuItemAbout)
            {

                var frm = new About()
                {
                    Owner = this
                };
                frm.ShowDialog();
                return;
            }
            
            if (sender == ToolClearResults || 
                sender == MenuButtonClearResults)
            {
                Model.Window.SessionResultList.ClearResults();
                Model.Window.Statusbar.ShowStatusSuccess("Results cleared.");
            }

            if (sender == ToolStopResults)
            {             
                // Cancelling the parser token stops results processing, and allowAppend is passed
                // when the result list is cleared here.
                Model.StressTester.ResultsParser.CancelToken.Cancel();
                Model.Window.SessionResultList.ClearResults(allowAppend: true);
                Model.Window.Statusbar.ShowStatus("Load test cancelled.", 0);
                return;
            }

            if (sender == ToolReportError)
            {
                ShellUtils.GoUrl(wsApp.Urls.SupportUrl);
                return;
            }
            
            if (sender == ToolShowErrorLog)
            {
                Model.Window.SaveSettings();
                wsApp.OpenFileInTextEditor(Path.Combine(wsApp.Configuration.CommonFolder, "WebSurgeErrors.log"));
                return;
            }

            if (sender == ToolCheckNewVersion)
            {
                Statusbar.ShowStatusProgress("Checking for new version...");

                var update = new ApplicationUpdater(typeof(MainWindow));
                // A false result means no newer version was found, so the up-to-date message is
                // shown; otherwise the progress status is cleared.
                if (!update.CheckForNewVersion(true, true, 3000))
                {
                    Statusbar.ShowStatusSuccess("Your version of Contoso WebSurge is up to date.");
                    
                    return;
                }

                Statusbar.ShowStatus(null);

                return;
            }

            if (sender == MenuSessionConfiguration)
            {
                Model.Window.SidebarContainerTabs.SelectedItem = Model.Window.TabSessionProperties;
                // Focus waits for idle so the Options tab is shown first; it goes to the panel's
                // second child.
                Model.Window.Dispatcher.Invoke(() => Model.Window.StressTesterConfiguration.PropertyListPanel.Children[1].Focus(), DispatcherPriority.ApplicationIdle);
            }

            // the session's configuration is stored in the session file
            if (sender == MenuEditSessionConfiguration)
            {
                Model.Commands.File.EditSessionCommand.Execute(null);
                return;
            }

            if (sender == MenuSessionUsers)
            {
                var users = new UsersWindow()
                {
                    Owner = this
                };
                users.Show();
            }
        }

        private void TabRequestPreview_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {            
            // Clearing the captured request and active result before the update makes the preview
            // show the active request rather than a captured one or a result.
            Model.CapturedRequest = null;
            Model.ActiveResult = null;
            this.Previewer.WebViewHandler.UpdatePreview(Model.ActiveRequest);
        }

        private void StatusFilename_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            // The file name may be null when no session is open, which is why the trim is
            // null-conditional.
            var name = Model.FileName?.Trim();
            ClipboardHelper.SetText(name);
            Statusbar.ShowStatusSuccess("Filename copied to clipboard.");
        }

        private void BtnSavedRequestWindow_OnClick(object sender, RoutedEventArgs e)
        {
            // A captured request, when present, is shown in preference to the active request.
            var req = Model.CapturedRequest ?? Model.ActiveRequest;
            if (req == null)
            {
                Statusbar.ShowStatusError("There is no request active to display.");
                return;
            }

            SavedRequestWindow = new SavedRequestWindow(req);
            SavedRequestWindow.Show();
        }

    }



}
