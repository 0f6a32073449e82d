/*
 * Wires up the main window's commands, each built once in the constructor as a CommandBase whose
 * can-execute check always returns true. The run command checks that requests are loaded, resets
 * the tester and result list, and starts StartProcessing_Internal on a worker thread so the UI
 * stays responsive. That method runs the load test, builds the report and requests-per-second data
 * in two parallel tasks, and sends every UI update through the window's dispatcher. StopTest
 * shares the Model's StressTester and its ResultsParser cancel token with this flow. The
 * configuration command watches the settings file and reloads settings, HTTP clients and the
 * cookie container whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Utilities;
using WebSurge.Windows;
using Westwind.Utilities;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
// ReSharper disable UnusedParameter.Local

namespace WebSurge
{
    /// <summary>
    /// App Commands associated with this Window - all CommandBase style commands
    /// </summary>
    public class AppCommands
    {
        /// <summary>
        /// The current viewmodel for the apps
        /// </summary>
        AppModel Model;

        
        public FileCommands File { get; }

        public SessionCommands Session { get; }

        /// <summary>
        /// AppModel.Current must already be set, because every command lambda reads state through
        /// the Model captured here.
        /// </summary>
        public AppCommands()
        {
            // Model is captured once, so the commands keep using this instance even if
            // AppModel.Current is later replaced.
            Model = AppModel.Current;

            // Initialize Subcommands
            File = new FileCommands();
            Session = new SessionCommands();
            
            // Initialize Commands
            RunTest();
            StopTest();
            
            NavigateUrl();
            EditConfiguration();

            RegisterWebSurge();
            SwitchTheme();
            AuthenticateWindow();
            
            Help();
        }


        /// <summary>
        /// Command to open Help Topics. Param specifies the topic name. Defaults to root node
        /// </summary>
        public CommandBase HelpCommand { get; set; }

        
        private void Help()
        {
            // A parameter starting with "http" opens as is; any other non-empty topic gets ".htm"
            // appended if needed and opens under the docs root. For example "Sessions" becomes
            // "Sessions.htm". A null, empty or non-string parameter opens the docs root.
            HelpCommand = new CommandBase((parameter, command) =>
                {
                    var topic = parameter as string;
                    if (!string.IsNullOrEmpty(topic))
                    {
                        if (topic.StartsWith("http"))
                        {
                            ShellUtils.OpenUrl(topic);
                            return;
                        }
                        
                        if (!topic.EndsWith(".htm"))
                            topic += ".htm";

                        ShellUtils.OpenUrl("https://docs.example/docs/" + topic);
                    }
                    else
                    {
                        ShellUtils.OpenUrl("https://docs.example/docs/");
                    }
                }, 
                (p, c) => true);
        }
        
        public CommandBase NavigateUrlCommand { get; set; }

        private void NavigateUrl()
        {
            // A null, empty or non-string parameter does nothing.
            NavigateUrlCommand = new CommandBase((parameter, command) =>
                {
                    var url = parameter as string;
                    if (string.IsNullOrEmpty(url))
                        return;

                    ShellUtils.OpenUrl(url);
                }, (p, c) => true);
        }

        /// <summary>
        /// Allows canceling a running session
        /// </summary>
        public CommandBase StopTestCommand { get; set; }

        private void StopTest()
        {
            // Stopping sets the tester's CancelThreads flag and also cancels the results parser
            // token, so a run that is already aggregating results skips its final UI update.
            StopTestCommand = new CommandBase((parameter, command) =>
                {
                    Model.StressTester.CancelThreads = true;
                    Model.IsRunning = false;
                    Model.Window.StatusTestProgress.Text = string.Empty;
                    Model.StressTester.ResultsParser.CancelToken.Cancel();
                },
                (p, c) => true);
        }

        /// <summary>
        /// The main test run command
        /// </summary>
        public CommandBase RunTestCommand { get; set; }

        private void RunTest()
        {
            RunTestCommand = new CommandBase(
                (parameter, command) =>
                {
                    var config = wsApp.Configuration.StressTester;

                    // With no requests loaded, the tester's ErrorMessage is shown and the run
                    // never starts.
                    if (Model.Requests == null)
                    {
                        Model.Window.Statusbar.ShowStatus();
                        System.Windows.Forms.MessageBox.Show(Model.StressTester.ErrorMessage,
                            wsApp.Configuration.AppName,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // don't force re-assigning of user variables
                    Model.StressTester.AssignUsers();
                    // Users are assigned and the tester is reset before the old results are
                    // cleared and progress is hooked up for this run.
                    Model.StressTester.InitializeTestRun();

                    Model.Window.SessionResultList.ClearResults();

                    Model.Window.Statusbar.ShowStatusProgress("Checking sites...");

                    // hook up events, once however many runs there are
                    Model.StressTester.Progress -= Model.Window.TestProgressDisplay.Update;
                    Model.StressTester.Progress += Model.Window.TestProgressDisplay.Update;

                    Model.StressTester.IsRunning = true;

                    // The command returns at once; StartProcessing_Internal runs on a thread-pool
                    // thread and must reach any UI element through the dispatcher.
                    AsyncUtils.FireAndForget(
                        Task.Run(StartProcessing_Internal));
                },
                (p, c) => true);
        }

        private async Task StartProcessing_Internal()
        {
            Model.IsRunning = true;

            var webViewHandler = Model.Window.ResultsViewer.WebViewHandler;

            // CheckAllSites blocks this worker thread for the whole run and returns null when the
            // run fails.
            var results =
                Model.StressTester.CheckAllSites(Model.Requests.ToList(), Model.StressTester.Options.ThreadCount,
                    Model.StressTester.Options.SecondsToRun);

            var dispatcher = Model.Window.Dispatcher;

            // if we get null there's been an error
            dispatcher.Invoke(() =>
            {
                if (results == null)
                {
                    Model.Window.TestProgressDisplay.Hide();
                    Model.Window.Statusbar.ShowStatusError("Test run aborted.");
                    System.Windows.Forms.MessageBox.Show(Model.StressTester.ErrorMessage,
                        wsApp.Configuration.AppName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    
                    // If the error text contains "The free version", the purchase page opens after
                    // the message box is closed.
                    if (Model.StressTester.ErrorMessage.Contains("The free version"))
                        ShellUtils.GoUrl(wsApp.Urls.PurchaseUrl);

                    return;
                }

                Model.Window.Statusbar.ShowStatusProgress("Organizing test run results...");
            });
            if (results == null)
            {
                Model.IsRunning = false;
                return;
            }
            dispatcher.Invoke(() =>
            {
                Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestResults;
                Model.Window.TabRequestResults.Visibility = Visibility.Visible;

                // For more than 250,000 results, the preview shows a busy placeholder with an
                // empty requests-per-second list while the slower aggregation runs.
                if (Model.StressTester.Results.Count > 250_000)
                {
                    webViewHandler.UpdatePreview(new TestResultView()
                    {
                        IsBusyGenerating = true
                    }, new List<RequestsPerSecondResult>());
                    webViewHandler.UpdateRequestsPerSecond();
                }
            },DispatcherPriority.Background);

            // A new token is created for the aggregation phase, so a stop requested from now on is
            // seen by the check after both tasks finish.
            Model.StressTester.ResultsParser.CancelToken = new CancellationTokenSource();

            
            // aggregate results
            
            Model.IsResultRunning = true;

            
            // Kick off concurrent tasks for aggregating the results
            var t1 = Task.Run(() =>
            {
                // The report model and the requests-per-second data both read the same
                // RequestWriter and run concurrently; WhenAll waits for both before their results
                // are used.
                return Model.StressTester.ResultsParser.GetResultReportModel(Model.StressTester.RequestWriter,
                    Model.StressTester.TimeTakenForLastRunMs, Model.StressTester.ThreadsUsed);
            });
            var t2 = Task.Run(() =>
            {
                return Model.StressTester.ResultsParser.RequestsPerSecond(Model.StressTester.RequestWriter);
            });

            await Task.WhenAll(t1, t2);

            
            Model.IsResultRunning = false;

            // On cancellation the preview and result list are left as they are; IsResultRunning
            // has already been reset above.
            if (Model.StressTester.ResultsParser.CancelToken.IsCancellationRequested)
                return;

            var resultModel = t1.Result;
            var requestsPerSecondResult = t2.Result;

            dispatcher.Invoke(() =>
            {
                // This runs at Background priority, after the tab switch queued earlier, so the
                // completion event fires before the preview shows the new data.
                Model.StressTester.RaiseOnLoadTestCompleted(Model.StressTester.Results, resultModel);

                Model.Window.TestProgressDisplay.Hide();
                webViewHandler.UpdatePreview(resultModel, requestsPerSecondResult);
                Model.HasSessionResults = true;

                // Results should be shown now
                Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestResults;

                Model.Window.Statusbar.ShowStatusProgress("Populating request result list. This may take a bit...");
                Model.Window.StatusTestProgress.Text = string.Empty;
            }, DispatcherPriority.Background);

            
            
            // The result list is filled one second later at ApplicationIdle priority, after the
            // preview has had a chance to render. IsRunning stays true until the list is
            // populated.
            dispatcher.Delay(1000, () =>
            {
                Model.Window.SessionResultList.SetResults(results);
                Model.Window.Statusbar.ShowStatusSuccess("Test run completed.");

                Model.Window.SidebarContainerTabs.SelectedItem = Model.Window.TabSessionResults;

                Model.IsRunning = false;
            },DispatcherPriority.ApplicationIdle);
        }
        

        
        /// <summary>
        /// Opens the (json) configuration file for editing
        /// </summary>
        public CommandBase EditConfigurationCommand { get; set; }

        /// <summary>
        /// The watcher is created on the first use of the edit command and reused afterwards, so
        /// Changed is subscribed only once.
        /// </summary>
        public FileSystemWatcher ConfigurationFileWatcher { get; set; }
        private static readonly DebounceDispatcher debounce = new DebounceDispatcher();

        private void EditConfiguration()
        {
            EditConfigurationCommand = new CommandBase((parameter, command) =>
                {
                    // Only this one file in the common folder is edited and watched.
                    var path = Path.Combine(wsApp.Configuration.CommonFolder, "WebSurgeConfiguration.json");

                    // when any configuration file changes force a refresh
                    if (ConfigurationFileWatcher == null)
                    {
                        ConfigurationFileWatcher = new FileSystemWatcher(wsApp.Configuration.CommonFolder,
                            "WebSurgeConfiguration.json");
                        ConfigurationFileWatcher.EnableRaisingEvents = true;
                        // Changed fires on a thread-pool thread; the debounce marshals the reload
                        // onto the window's dispatcher. Saves that raise several events within 200
                        // ms collapse into one reload.
                        ConfigurationFileWatcher.Changed += (sender, e) =>
                        {
                            // debounce multiple notifications for the same file
                            debounce.Debounce(200,
                                (objPath) =>
                                {
                                    // The theme in effect before the re-read is kept so a change
                                    // made in the file can be detected.
                                    var previousTheme = wsApp.Configuration.ApplicationTheme;

                                    wsApp.Configuration.Read();
                                    // The re-read settings are applied to the window before the
                                    // HTTP clients and the cookie container are reset.
                                    Model.Window.RestoreSettings();

                                    // reset the HttpClients: Connection headers and caching could have changed
                                    Model.StressTester.CloseHttpClients();

                                    // always clear up interactive session cookie container on settings change
                                    StressTester.InteractiveSessionCookieContainer = new();  // clear out settings

                                    // The restart prompt appears only when the theme value in the
                                    // file actually changed. Answering Yes shuts the application
                                    // down and then launches WebSurge.exe.
                                    if (wsApp.Configuration.ApplicationTheme != previousTheme &&
                                        System.Windows.MessageBox.Show(Model.Window,
                                        "The Application Theme has been changed.\n\n" +
                                        "Changing the application theme requires restarting the application.\n\n" +
                                        "Would you like to restart now?", "Display Theme Changed", MessageBoxButton.YesNo,
                                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                                    {
                                        System.Windows.Application.Current.Shutdown();
                                        ShellUtils.ExecuteProcess("WebSurge.exe");
                                    }
                                    
                                }, null,
                                DispatcherPriority.Normal, Model.Window.Dispatcher);
                        };
                    }

                    // open the config file in default .json editor
                    wsApp.OpenFileInTextEditor(path);
                },
                (p, c) => true);

        }

        /// <summary>
        /// Shows the Registration Dialog
        /// </summary>
        public CommandBase RegisterWebSurgeCommand { get; set; }

        void RegisterWebSurge()
        {
            // The dialog is modal and owned by the main window, so it stays on top of it until
            // closed.
            RegisterWebSurgeCommand = new CommandBase((parameter, command) =>
                {
                    var form = new RegistrationForm
                    {
                        Owner = Model.Window
                    };
                    form.ShowDialog();
                },
                (p, c) => true);
        }

        
        public CommandBase SwitchThemeCommand { get; set; }

        private void SwitchTheme()
        {

            SwitchThemeCommand = new CommandBase((parameter, command) =>
                {
                    // A null or non-string parameter is ignored.
                    var theme = parameter as string;
                    if (theme == null) return;

                    // The comparison uses the enum's name, so the parameter must match that name
                    // exactly or it counts as a change.
                    if (wsApp.Configuration.ApplicationTheme.ToString() != theme)
                    {
                        // If the text does not parse, newTheme keeps the enum's default value and
                        // that value is stored.
                        Enum.TryParse(theme, out Themes newTheme);
                        wsApp.Configuration.ApplicationTheme = newTheme;
                        // The new theme is saved in the configuration whatever the answer. Yes
                        // closes the main window and starts a new WebSurge.exe process; No keeps
                        // the current look until the next start.
                        if (System.Windows.MessageBox.Show(Model.Window,
                            $"The Application Theme has been changed to {theme}.\n\n" +
                            "Changing the application theme requires restarting the application. " +
                            "You can continue without closing, and the new theme is applied next time you start WebSurge.\n\n" +
                            "Would you like to restart WebSurge now?", "Display Theme Change", 
                            MessageBoxButton.YesNo, 
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            Model.Window.Close();
                            ShellUtils.ExecuteProcess("WebSurge.exe");
                        }
                    }
                },
                    (p, c) => true);
        }

        /// <summary>
        /// Authenticates the Session
        /// </summary>
        public CommandBase AuthenticateWindowCommand { get; set; }

        void AuthenticateWindow()
        {
            AuthenticateWindowCommand = new CommandBase((parameter, command) =>
                {
                    // The authentication dialog is shown modally with no owner set.
                    var window = new AuthenticationWindow();
                    window.ShowDialog();
                },
                (p, c) => true);
        }


    }
}
