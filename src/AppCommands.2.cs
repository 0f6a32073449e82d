using Westwind.Wpf.Statusbar;
using System.Linq;
using Westwind.Utilities;
using Westwind.Utilities.Configuration;
using WebSurge.Controls;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Utilities;
using WebSurge.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ControlzEx.Standard;
using WebSurge.Core;
using CommandBase = WebSurge.Utilities.CommandBase;

namespace WebSurge
{
    public class AppCommands
    {
        AppModel Model;

        public AppCommands()
        {
            Model = AppModel.Current;
            File = new FileCommands();
            Session = new SessionCommands();

            // Each call assigns one command property; the properties stay null until the
            // constructor reaches them.
            RunTest();
            StopTest();
            NavigateUrl();
            EditConfiguration();
            RegisterWebSurge();
            SwitchTheme();
            AuthenticateWindow();
            Help();
        }

        public CommandBase HelpCommand { get; set; }

        private void Help()
        {
            HelpCommand = new CommandBase(
                (parameter, command) =>
                {
                    string topicId = parameter as string;
                    if (!string.IsNullOrEmpty(topicId))
                    {
                        // Any parameter starting with "http" is opened as given; other values are
                        // treated as help topic ids and get ".htm" appended when missing, e.g.
                        // "Options" becomes "Options.htm".
                        if (topicId.StartsWith("http"))
                        {
                            ShellUtils.OpenUrl(topicId);
                            return;
                        }
                        
                        if (!topicId.EndsWith(".htm"))
                            topicId+=".htm";

                        ShellUtils.OpenUrl("https://docs.example/docs/" + topicId);
                        return;
                    }

                    // A null, non-string or empty parameter opens the help index page.
                    ShellUtils.OpenUrl("https://docs.example/docs/");
                },
                (p, c) => true);
        }

        public CommandBase NavigateUrlCommand { get; set; }

        private void NavigateUrl()
        {
            NavigateUrlCommand = new CommandBase(
                (parameter, command) =>
                {
                    string url = parameter as string;
                    // Non-string or empty parameters are ignored silently.
                    if (string.IsNullOrEmpty(url))
                        return;

                        ShellUtils.OpenUrl(url);
                },
                (p, c) => true);
        }

        public CommandBase StopTestCommand { get; set; }

        private void StopTest()
        {
            StopTestCommand = new CommandBase(
                (parameter, command) =>
                {
                    // Stopping only sets a flag that worker threads poll; the background task
                    // still finishes and processes whatever results were collected.
                    Model.StressTester.CancelThreads = true;
                    Model.IsRunning = false;
                    Model.Window.StatusTestProgress.Text = string.Empty;
                },
                (p, command) => true);

        }

        public CommandBase RunTestCommand { get; set; }

        private void RunTest()
        {
            RunTestCommand = new CommandBase((parameter, command) =>
            {
                var  configuration = wsApp.Configuration.StressTester;

                // Without a request list there is nothing to run; the tester's current error
                // message is shown instead.
                if (Model.Requests == null)
                {
                    Model.Window.Statusbar.ShowStatus();
                    System.Windows.Forms.MessageBox.Show(Model.StressTester.ErrorMessage, wsApp.Configuration.AppName,
                              System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }

                // Users are assigned and the run initialized before the progress handler is
                // attached and the background task started, so the first progress events see a
                // prepared tester.
                Model.StressTester.AssignUsers();

                Model.StressTester.InitializeTestRun();

                // Clear upon start because the scatter graph is more
                // useful if we don't clear it during the test run.
                Model.Window.SessionResultList.ClearResults();

                Model.Window.Statusbar.ShowStatusProgress("Checking sites...");

                // The handler is added on every run and nothing here removes it.
                Model.StressTester.Progress += Model.Window.TestProgressDisplay.Update;
                Model.StressTester.IsRunning = true;

                Task.Run(StartProcessing_Internal).FireAndForget();
            },
            (parameter, command) => true);
        }

        /// <summary>
        /// Runs off the UI thread via Task.Run, so every control access goes through the
        /// dispatcher. CheckAllSites blocks until the run ends; a null result means the run was
        /// aborted and ErrorMessage holds the reason.
        /// </summary>
        async Task StartProcessing_Internal()
        {
            Model.IsRunning = true;

            var webViewHandler = Model.Window.ResultsViewer.WebViewHandler;

            var cookieContainer = new System.Net.CookieContainer();
            var results = Model.StressTester.CheckAllSites(Model.Requests.ToList(),
                                                           Model.StressTester.Options.ThreadCount,
                                                           (int) Model.StressTester.Options.SecondsToRun, false);
            var dispatcher = Model.Window.Dispatcher;

            dispatcher.Invoke(() =>
            {
                if (results == null)
                {
                    Model.Window.TestProgressDisplay.Hide(false);
                    Model.Window.Statusbar.ShowStatusError("Test run aborted.");
                    System.Windows.Forms.MessageBox.Show(Model.StressTester.ErrorMessage, wsApp.Configuration.AppName,
                                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

                    // The message text is the only signal used here to offer the purchase page
                    // after a refused run.
                    if (Model.StressTester.ErrorMessage.Contains("The free version"))
                        ShellUtils.GoUrl(wsApp.Urls.PurchaseUrl);

                    return;
                }

                Model.Window.Statusbar.ShowStatusProgress("Organizing test run results...");
            });

            // Check for large result set and show heavier load progress indicator
            dispatcher.Invoke(() =>
                {
                    // Show Results Tab
                    Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestResults;
                    Model.Window.TabRequestResults.Visibility = Visibility.Visible;

                    // Show indicator but keep old text in there (or it flickers) 
                    if (Model.StressTester.Results.Count > 250000)
                    {
                        webViewHandler.UpdatePreview(new TestResultView()
                        {
                            IsBusyGenerating = true,
                        }, new List<RequestsPerSecondResult>(), null);
                        webViewHandler.UpdateRequestsPerSecond(false);
                    }
                }
                , DispatcherPriority.Background);           // must run on UI thread

            var t1 = Task.Run(() =>
            {
                var parser = new ResultsParser();
                var resultModel =
                    parser.GetResultReportModel(Model.StressTester.RequestWriter,
                                                Model.StressTester.TimeTakenForLastRunMs,
                                                Model.StressTester.ThreadsUsed);
                return resultModel;
            });

            var t2 = Task.Run(() =>
            {
                var parser = new ResultsParser();
                var requestsPerSecondResult = parser.RequestsPerSecond(Model.StressTester.RequestWriter);
                return requestsPerSecondResult;
            });


            // The summary report and the requests-per-second series are both read from the same
            // RequestWriter in parallel, and the preview needs both, so it waits for both before
            // touching the UI.
            await Task.WhenAll(t1, t2);

            var resultModel = t1.Result;
            var requestsPerSecondResult = t2.Result;

            // Background priority lets pending progress and layout messages drain before the final
            // report is rendered.
            dispatcher.Invoke(() =>
            {
                Model.StressTester.RaiseOnLoadTestCompleted(Model.StressTester.Results, resultModel);

                Model.Window.TestProgressDisplay.Hide(false);
                webViewHandler.UpdatePreview(resultModel, requestsPerSecondResult);
                Model.HasSessionResults = true;
                
                Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestResults;
                Model.Window.Statusbar.ShowStatusProgress("Populating request result list. This may take a bit...");
                Model.Window.StatusTestProgress.Text = string.Empty;
            }, DispatcherPriority.Background);

            // Some results take a while to run - this forces a full message process
            // to ensure the last messages are processed
            dispatcher.Delay(1000, () =>
            {
                // The result list is filled at ApplicationIdle after a one second delay, so the
                // report preview finishes rendering before this slower list population starts.
                Model.Window.SessionResultList.SetResults(results);

                Model.Window.Statusbar.ShowStatusSuccess("Test run completed.");


                Model.Window.SidebarContainerTabs.SelectedItem =
                    Model.Window.TabSessionResults;
                // IsRunning is cleared only here, after the list is populated, so the UI stays in
                // running state through the whole post-processing phase.
                Model.IsRunning = false;
            }, DispatcherPriority.ApplicationIdle);
        }

        private static readonly DebounceDispatcher debounce = new DebounceDispatcher();

        public CommandBase EditConfigurationCommand { get; set; }

        public FileSystemWatcher ConfigurationFileWatcher { get; set; }

        private void EditConfiguration()
        {
            EditConfigurationCommand = new CommandBase(
                (parameter, command) =>
                {
                    string file = Path.Combine(wsApp.Configuration.CommonFolder, "WebSurgeConfiguration.json");

                    // *** Set up a file watcher for the config file in case it'f externally changed
                    if (ConfigurationFileWatcher == null)
                    {
                        ConfigurationFileWatcher = new FileSystemWatcher(wsApp.Configuration.CommonFolder,
                                                                         "WebSurgeConfiguration.json");
                        ConfigurationFileWatcher.EnableRaisingEvents = true;
                        ConfigurationFileWatcher.Changed += (sender, args) =>
                            {
                                // Editors often raise several Changed events for one save; the 200
                                // ms debounce collapses them into a single reload, which runs on
                                // the window's dispatcher because it updates UI and may show a
                                // dialog.
                                debounce.Debounce(200, objPath=>
                                {
                                    // Captured before Read() so the old theme can be compared with
                                    // the reloaded one to decide whether a restart is needed.
                                    var theme = wsApp.Configuration.ApplicationTheme;

                                    var settingsChanged = wsApp.Configuration.Read();
                                    Model.Window.RestoreSettings();

                                    // Reloaded settings can affect how requests are sent, so the
                                    // existing HTTP clients and the shared interactive cookie
                                    // container are dropped and rebuilt on next use.
                                    Model.StressTester.CloseHttpClients();
                                    StressTester.InteractiveSessionCookieContainer = new System.Net.CookieContainer();

                                    if (wsApp.Configuration.ApplicationTheme != theme)
                                    {
                                        if (MessageBox.Show((Window)Model.Window, 
                                            "The Application Theme has been changed.\n\n" +
                                            "Changing the application theme requires restarting the application.\n\nWould " +
                                            "you like to restart now?",
                                            "Display Theme Changed",
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                                        {
                                            // Shutdown comes before launching the new process, so
                                            // the new instance starts while this one is still
                                            // exiting.
                                            Application.Current.Shutdown();
                                            ShellUtils.ExecuteProcess("WebSurge.exe");
                                        }
                                    }
                                }, null, DispatcherPriority.Normal, Model.Window.Dispatcher);                                
                            };
                    }

                    wsApp.OpenFileInTextEditor(file);

                },
                (p, c) => true);
        }

        public CommandBase RegisterWebSurgeCommand { get; set; }

        private void RegisterWebSurge()
        {
            RegisterWebSurgeCommand = new CommandBase(
               (parameter, command) =>
               {
                   // Shown modally with the main window as owner so it stays centered on and above
                   // it.
                   var frm = new RegistrationForm();
                   frm.Owner = Model.Window;
                   frm.ShowDialog();
               },
                (p, c) => true);
        }


        #region SwitchTheme

        public CommandBase SwitchThemeCommand { get; set; }

        void SwitchTheme()
        {
            SwitchThemeCommand = new CommandBase(
                (parameter, command) =>
                {
                    string theme = parameter as string;
                    if (theme == null)
                        return;

                    // Comparing by name means choosing the theme that is already active does
                    // nothing and shows no prompt.
                    if (wsApp.Configuration.ApplicationTheme.ToString() != theme)
                    {
                        // If the parameter does not parse as a Themes value, TryParse leaves
                        // newTheme at the enum's default and that default is still assigned.
                        Enum.TryParse(theme, out Themes newTheme);
                        wsApp.Configuration.ApplicationTheme = newTheme;
                        
                        if (MessageBox.Show((Window)Model.Window,
                                "The Application Theme has been changed to " + theme + ".\n\n" +
                                "Changing the application theme requires restarting the application. You can continue without closing, and the new theme is applied next time you start WebSurge.\n\nWould you like to restart WebSurge now?",
                                "Display Theme Change",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            // Closing the main window rather than calling Shutdown lets the
                            // window's normal closing logic run before the new instance is
                            // started.
                            Model.Window.Close();
                            ShellUtils.ExecuteProcess("WebSurge.exe");
                        }
                    }
                },
                (p, c) => true);
        }

        #endregion

        #region AuthenticateWindow

        public CommandBase AuthenticateWindowCommand { get; set; }

        void AuthenticateWindow()
        {
            AuthenticateWindowCommand = new CommandBase(
                (parameter, command) =>
                {
                    AuthenticationWindow authWindow = new AuthenticationWindow();
                    authWindow.ShowDialog();
                },
                (p, c) => true);
        }


        #endregion

        public FileCommands File { get; }

        public SessionCommands Session { get; }


    }
}
