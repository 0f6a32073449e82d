/*
 * Hosts the main window. The constructor creates the AppModel, publishes it as AppModel.Current
 * and binds it as the DataContext, and the Loaded handler restores window placement and theme
 * colors. OpenFile fills the model's request list from a session file and then watches that file,
 * so outside writes reload it. Closing takes two passes: OnClosing cancels and queues
 * ShutdownApplication, which stops a running test, saves settings, may show a registration dialog,
 * and then calls Close again with ForceClose set. ButtonHandler serves several toolbar and menu
 * buttons, routing each by its sender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Westwind.Utilities;
using Westwind.Utilities.Configuration;
using FontAwesome6;
using Westwind.Wpf.Statusbar;
using WebSurge.Core;
using WebSurge.Core.Support;
using WebSurge.Licensing;
using WebSurge.Windows;
using Westwind.Wpf;
using System.Threading.Tasks;

namespace WebSurge
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Shared application state, also reachable through AppModel.Current, which the constructor
        /// points at this same instance.
        /// </summary>
        public AppModel Model { get; set; }

        public StatusbarHelper Statusbar { get;  }

        /// <summary>
        /// Created in the constructor but given no path or filter there; it raises no events until
        /// AttachWatcher configures and enables it.
        /// </summary>
        private FileSystemWatcher StressTesterSessionFileWatcher { get; }

        private RegisterDialog RegisterDialog { get; set; }

        
        public SavedRequestWindow SavedRequestWindow { get; set; }

        /// <summary>
        /// OnClosing lets a close go through only when this is true. ShutdownApplication sets it
        /// just before its own call to Close.
        /// </summary>
        private bool ForceClose = false;
        
        /// <summary>
        /// While true, watcher_Changed returns at once and writes to the session file do not reload
        /// it.
        /// </summary>
        internal bool NoWatcherRefresh;


        /// <summary>
        /// Only stores the startup file and item on the model. Restoring placement and switching
        /// tabs wait for the Loaded event.
        /// </summary>
        public MainWindow(string startupFilename, string startupItem = null)
        {
            InitializeComponent();

            MainContentTabs.SelectedItem = TabRequestPreview;
            TabRequestResults.Visibility = Visibility.Visible;

            Model = new AppModel(this);
            AppModel.Current = Model;

            Model.StartupFilename = startupFilename;
            Model.StartupItem = startupItem;
            
            DataContext = Model;

            App.SetThemeWindowOverride(this, true);

            // Needs the StatusText and StatusIcon controls, which exist only after
            // InitializeComponent has run.
            Statusbar = new StatusbarHelper(StatusText, StatusIcon);

            StressTesterSessionFileWatcher = new FileSystemWatcher();
            // Must be setup explictiy

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before FixMonitorPosition so that a saved position from a monitor no longer
            // attached is pulled back on screen.
            RestoreSettings();
            Dispatcher.Invoke(FixMonitorPosition);


            UnlockKeyUi.Startup();

            App.SplashScreen.Close(TimeSpan.FromMilliseconds(100));
            App.SplashScreen = null;

            // Set request list background override
            if (wsApp.Configuration.ApplicationTheme == Themes.Dark)
                this.SidebarContainerTabs.Background = 
                    (SolidColorBrush) new BrushConverter().ConvertFrom("#2d2d2d");
            else
                this.SidebarContainerTabs.Background =
                    (SolidColorBrush)new BrushConverter().ConvertFrom("#f5f5f5");

            // the editor has to load before any other tabs to ensure init sequence is completed before startup
            MainContentTabs.SelectedItem = TabRequestPreview;

            // Queued at ApplicationIdle, so the switch to the editor tab runs after pending layout
            // work, once the preview tab selected above has been processed.
            Dispatcher.Invoke(() =>
            {
                var tab = MainContentTabs.SelectedItem = TabRequestEditor;
                return tab;
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The first pass always cancels the close. The queued ShutdownApplication later calls
        /// Close again with ForceClose set, and only that second pass is allowed through.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // don't allow closing right now
            e.Cancel = true;

            if (ForceClose)
            {
                e.Cancel = false;                
                return;
            }

            // allow close messages to complete cleanly
            Dispatcher.InvokeAsync(ShutdownApplication, DispatcherPriority.Normal).Task.FireAndForget();
        }

        /// <summary>
        /// While a test is running, sets CancelThreads and waits 500 ms, at most four times (2
        /// seconds in all). Shutdown carries on even if the test has not stopped by then.
        /// </summary>
        private async Task ShutdownApplication()
        {                        
            if (Model.StressTester != null)
            {
                var cnt = 0;
                while (Model.IsRunning && cnt < 4) // force 2 seconds waiting max
                {
                    cnt++;
                    Model.StressTester.CancelThreads = true;
                    await Task.Delay(500);
                }
            }
            
            SaveSettings();

            // nag screen every n times
            var xCount = 4;
            // Use count picks the interval: up to 11 gives every 4th close, 12 to 20 every 3rd, 21
            // to 50 every 2nd, and above 50 every close. For example, count 25 gives xCount 2, and
            // 25 % 2 = 1, so no dialog.
            if (wsApp.InternalUseCount > 50)
                xCount = 1;
            else if (wsApp.InternalUseCount > 20)
                xCount = 2;
            else if (wsApp.InternalUseCount > 11)
                xCount = 3;

            if (wsApp.InternalUseCount % xCount == 0 && !UnlockKey.IsUnlocked)
            {
                UnlockKeyUi.RegDialog = new RegisterDialog(true)
                {
                    Owner = this
                };
                UnlockKeyUi.RegDialog.ShowDialog();
            }

            // Moves the window off screen only after SaveSettings has already stored the real
            // position, so this value is never saved.
            this.Top = -99999; // send away

            UnlockKeyUi.Shutdown();
            wsApp.Shutdown(false);
                        
            ForceClose = true;
            Close();
        }

        /// <summary>
        /// Convert.ToInt32 rounds the double sizes to the nearest integer, with halves going to the
        /// even number (100.5 becomes 100). The configuration is then written to disk.
        /// </summary>
        private void SaveSettings()
        {
            WindowSettings wnd = this.Model.Configuration.WindowSettings;
            wnd.Left = Convert.ToInt32(this.Left);
            wnd.Top = Convert.ToInt32(this.Top);
            wnd.Width = Convert.ToInt32(this.Width);
            wnd.Height = Convert.ToInt32(this.Height);

            this.Model.Configuration.Write();
        }

        /// <summary>
        /// Applies the stored bounds without checking them. FixMonitorPosition corrects them
        /// afterwards when the window is loading.
        /// </summary>
        internal void RestoreSettings()
        {
            var cfg = Model.Configuration;
            var wnd = cfg.WindowSettings;
            Left = wnd.Left;
            Top = wnd.Top;
            Width = wnd.Width;
            Height = wnd.Height;


            if (wsApp.Configuration.ApplicationTheme == Themes.Light)
            {
                MainContentGrid.Background =
                    (SolidColorBrush) new BrushConverter().ConvertFromString("#eee");
                ToolbarPanelMain.Background =
                    (SolidColorBrush) new BrushConverter().ConvertFromString("#D5DAE8");
            }
            else
                MainContentGrid.Background =
                    (SolidColorBrush) new BrushConverter().ConvertFromString("#333");
        }
        

        /// <summary>
        /// Loads a session file (shows the form)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="noActivate"></param>
        public void OpenFile(string fileName = null, bool noActivate = false, string startupItem = null)
        {
            // With no name given, the file currently on the model is reloaded. A given name
            // replaces Model.FileName.
            if (fileName == null)
            {
                if (string.IsNullOrEmpty(fileName))
                    fileName = Model.FileName;
            }
            else
                Model.FileName = fileName;

            // A missing file clears Model.FileName and returns before the request list is cleared,
            // so the previously loaded requests stay visible.
            if (!File.Exists(Model.FileName))
            {
                Model.FileName = null;
                Statusbar.ShowStatusError("The selected file does not exist: " + fileName, allowHtml: true);
                return;
            }
            
            Model.Requests.Clear();

            List<HttpRequestData> requests = null;
            
            // The extension is lowercased, so ".HTTP" also takes the importer path. Session
            // variables are emptied before the import.
            if (Path.GetExtension(Model.FileName).ToLower() == ".http")
            {
                Model.StressTester.Options.SessionVariables.Clear();
                var optionsWithoutSessionVars = Model.StressTester.Options;

                // load VS Rest Client .http file format
                var importer = new VisualStudioRestFileImporter();
                requests = importer.ImportFromFile(Model.FileName, null, optionsWithoutSessionVars);
            }
            else
            {
                requests = Model.StressTester.ParseSessionFile(Model.FileName);
            }
            
            // A null parse result is treated as an empty session.
            if (requests == null)
                requests = new List<HttpRequestData>();
            
            foreach (var http in requests)
            {
                Model.Requests.Add(http);
            }

            wsApp.Configuration.StressTester = Model.StressTester.Options;
            wsApp.Configuration.LastFileName = Model.FileName;

            // Resetting the DataContext to null and back makes every binding read the model again
            // after the list has been replaced.
            RebindDataBindings();
            DataContext = null;
            DataContext = Model;

            // Watches the name that was passed in, not Model.FileName.
            AttachWatcher(fileName);

            // The watcher reload passes true here, so the sidebar tab and selection are left alone
            // and it restores the selection itself.
            if (!noActivate)
            {
                HttpRequestData req = null;              

                // Show first request if available
                Model.Window.SidebarContainerTabs.SelectedItem = Model.Window.TabSessionRequests;
                Model.Window.TabSessionRequests.Focus();
                var requestList = Model.Window.SessionRequestList;
                if (AppModel.Current.Requests.Count > 0)
                {
                    if (!string.IsNullOrEmpty(startupItem))
                    {
                        startupItem = startupItem.ToLower();
                        // Lowercases both sides and compares against the name, the URL and the Id
                        // text, and the first match wins. For example, "Login" selects a request
                        // named "login". With no match, the first request is used.
                        req = AppModel.Current.Requests.FirstOrDefault(r => r.Name.ToLower() == startupItem 
                                                                            || r.Url.ToLower() == startupItem
                                                                            || r.Id.ToString() == startupItem);
                    }
                    if (req == null)                        
                        req = AppModel.Current.Requests[0];

                    Dispatcher.Invoke(() =>
                    {
                        requestList.ListRequests.SelectedItem = req;
                        requestList.FocusRequestListViewItem(req);
                    }, DispatcherPriority.Render);
                }
            }

            // The title depends on the file name, so it is refreshed last.
            Model.OnPropertyChanged(nameof(Model.Title));
        }

        public void RebindDataBindings()
        {
            // Reselect the context
            DataContext = null;
            DataContext = Model;
        }

        /// <summary>
        /// Disables the watcher and removes the handler before adding it again, so repeated calls
        /// never stack handlers. Only last-write changes to this one file are reported.
        /// </summary>
        public void AttachWatcher(string fileName)
        {
            StressTesterSessionFileWatcher.EnableRaisingEvents = false;
            StressTesterSessionFileWatcher.Changed -= watcher_Changed;

            StressTesterSessionFileWatcher.Filter = Path.GetFileName(fileName);
            StressTesterSessionFileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            StressTesterSessionFileWatcher.Path = Path.GetDirectoryName(fileName);
            StressTesterSessionFileWatcher.Changed += watcher_Changed;
            StressTesterSessionFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// FileSystemWatcher raises events on a worker thread, so the reload is marshalled onto the
        /// UI thread with Dispatcher.Invoke.
        /// </summary>
        void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            if (NoWatcherRefresh)
                return;

            Dispatcher.Invoke(() =>
            {
                System.Threading.Thread.Sleep(1); // give file system some time to complete file operation

                // Exceptions from the reload are swallowed. A failed reload shows no status
                // message and leaves the window as OpenFile left it.
                try
                {
                    // The selection is remembered by position before the reload, because OpenFile
                    // replaces every request object.
                    var listidx = Model.Window.SessionRequestList.ListRequests.SelectedIndex;

                    OpenFile(Model.FileName, true);

                    Dispatcher.Invoke(() =>
                    {
                        if (listidx == -1 && listidx > 0)
                            listidx = Model.Requests.Count - 1; // last

                        // Reselects only when the old index still exists. For example, index 3
                        // after a reload that yields 3 requests fails the check and nothing is
                        // selected.
                        if (listidx < Model.Requests.Count && listidx > -1)
                            Model.Window.SessionRequestList.ListRequests.SelectedItem = Model.Requests[listidx];

                        Model.Window.Statusbar.ShowStatusSuccess("Session has been updated from " + Model.FileName, allowHtml: true);

                    }, DispatcherPriority.ApplicationIdle);
                }
                catch
                {
                }


            });

        }

        /// <summary>
        /// The 150-pixel margin catches a window that starts nearly off the right or bottom edge.
        /// For example, with a width of 1920 and Left at 1800, 1800 &gt; 1770, so Left becomes 20.
        /// Sizes larger than the virtual screen shrink to its size minus 40.
        /// </summary>
        private void FixMonitorPosition()
        {
            var height = SystemParameters.VirtualScreenHeight;
            var width = SystemParameters.VirtualScreenWidth;

            if (this.Left > width - 150) this.Left = 20;
            if (this.Top > height - 150) this.Top = 20;

            if (this.Left < SystemParameters.VirtualScreenLeft)
                this.Left = SystemParameters.VirtualScreenLeft;

            if (this.Top < SystemParameters.VirtualScreenTop)
                this.Top = SystemParameters.VirtualScreenTop;

            if (this.Width > width)
                this.Width = width - 40;
            if (this.Height > height)
                this.Height = height - 40;
        }

      
        /// <summary>
        /// Click handler shared by several buttons and menu items. It routes by comparing the
        /// sender with named controls. Exit goes through Close, so OnClosing's shutdown sequence
        /// runs.
        /// </summary>
        private void ButtonHandler(object sender, RoutedEventArgs e)
        {

            if (sender == ButtonExit)
            {
                this.Close();
                return;
            }

            if (sender == MenuItemAbout)
            {
                var form = new About();
                form.Owner = this;
                form.ShowDialog();
            }

            else if (sender == ToolClearResults || sender == MenuButtonClearResults)
            {
                Model.Window.SessionResultList.ClearResults();
                Model.Window.Statusbar.ShowStatusSuccess("Results cleared.");
            }
            else if (sender == ToolReportError)
            {
                ShellUtils.GoUrl(wsApp.Urls.SupportUrl);
            }
            else if (sender == ToolShowErrorLog)
            {
                Model.Window.SaveSettings();
                wsApp.OpenFileInTextEditor(Path.Combine(wsApp.Configuration.CommonFolder, "WebSurgeErrors.log"));
            }
            else if (sender == ToolCheckNewVersion)
            {
                Statusbar.ShowStatusProgress("Checking for new version...");
                ApplicationUpdater updater = new ApplicationUpdater(typeof(MainWindow));
                // A false result means no newer version was found and a success message is shown.
                // Otherwise the status text is reset to its default.
                if (!updater.CheckForNewVersion(true, true, 3000, false))
                    Statusbar.ShowStatusSuccess("Your version of Contoso WebSurge is up to date.");
                else
                    Statusbar.ShowStatus();
            }            
            else if (sender == MenuSessionConfiguration)
            {
                SidebarContainerTabs.SelectedItem = TabSessionProperties;
                // Waits for ApplicationIdle so the properties tab has been shown before focus
                // moves to the second child of its property panel.
                Dispatcher.Invoke((Func<bool>)(() =>
                {
                    return StressTesterConfiguration.PropertyListPanel.Children[1].Focus();
                }), DispatcherPriority.ApplicationIdle);
            }
            else if (sender == MenuSessionUsers)
            {
                var window = new UsersWindow
                {
                    Owner = this
                };
                window.Show();
            }
        }

        /// <summary>
        /// Clears the captured request and active result so the preview shows the active request
        /// rather than a captured one.
        /// </summary>
        private void TabRequestPreview_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Model.CapturedRequest = null;            
            Model.ActiveResult = null;

            Previewer.WebViewHandler.UpdatePreview(Model.ActiveRequest);
        }

        private void StatusFilename_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            // Null when no file is loaded. The null-conditional keeps Trim from throwing.
            ClipboardHelper.SetText(Model.FileName?.Trim());
            Statusbar.ShowStatusSuccess("Filename copied to clipboard.");
        }

        private void BtnSavedRequestWindow_OnClick(object sender, RoutedEventArgs e)
        {
            // A captured request takes priority over the active one. Each click opens a new window
            // and replaces the reference held in SavedRequestWindow.
            var request = Model.CapturedRequest ?? Model.ActiveRequest;
            SavedRequestWindow = new SavedRequestWindow(request);
            SavedRequestWindow.Show();
        }
    }
}
