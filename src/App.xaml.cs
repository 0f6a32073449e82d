/*
 * Drives application startup. The static constructor prepares a shared notification helper. The
 * instance constructor captures the command-line arguments and the launch directory, shows the
 * splash screen, hooks assembly resolution and exception handling, and starts the core. OnStartup
 * then sets up the WebView environment and checks the runtime, which may exit the process. After
 * that it applies rendering and theme settings and queues update and version checks for idle time.
 * It also splits the optional "file:item" argument, switches the current directory to the install
 * folder, loads fonts and opens the main window. The order matters: relative paths are resolved
 * before the directory changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ControlzEx.Theming;
using FontAwesome6.Fonts;
using Westwind.Wpf.Windows;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Core;
using Westwind.Utilities;
using Westwind.WebView.Wpf;
using WebSurge.Annotations;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Windows;
using WebView.Utilities;

namespace WebSurge
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private bool _noStart = false;

        /// <summary>
        /// Created once in the static constructor and shared for the process lifetime.
        /// </summary>
        public static WindowsNotifications WindowsNotifications { get; }

        /// <summary>
        /// Has all the command line arguments with all names and values
        /// First argument is always the filename of the request file
        /// </summary>
        public static string[] CommandArgs { get; set; }

        /// <summary>
        /// Store path that app was originally launched from
        /// since we force current path to app path
        /// </summary>
        public static string LaunchPath { get; set; }

        internal static SplashScreen SplashScreen { get; set; }

        static App()
        {
            // The icon comes from the folder of the app assembly, and clicking the notification
            // opens the download URL.
            WindowsNotifications = new WindowsNotifications
            {
                TitleIcon = new Icon(Path.GetDirectoryName(typeof(App).Assembly.Location) + "\\websurge.ico"),
                UrlToOpenOnClick = wsApp.Urls.DownloadUrl
            };
        }

        public App()
        {
            CommandArgs = Environment.GetCommandLineArgs();
            // Drops the executable path, so CommandArgs[0] is the first user argument, normally
            // the request file.
            CommandArgs = CommandArgs.Skip(1).ToArray();
            LaunchPath = Environment.CurrentDirectory;

            wsApp.InitialStartupDirectory = Environment.CurrentDirectory;

            WebSurgeUser.BaseUrl = "https://websurgeapi.example/";

            // show the splash screen
            SplashScreen = new SplashScreen("Assets\\websurgelogo.png");
            // autoClose is true, so WPF closes the splash screen once the application has loaded;
            // topMost is false.
            SplashScreen.Show(true, false);

            var domain = AppDomain.CurrentDomain;
            // Hooked early so that assemblies needed during startup can be found by
            // CurrentDomain_AssemblyResolve.
            domain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // pre-startup license check - before core startup - required for command execution
            _ = Task.Run(() => UnlockKey.IsUnlocked);

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            wsApp.ApplicationStart();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (_noStart)
                return;

            // May terminate the process when the WebView runtime is missing or the user chooses to
            // install it, before any theme or window work is done.
            WebViewConfiguration();

            // Switches the whole process to software rendering when configured.
            if (wsApp.Configuration.WindowSettings.DisableHardwareAccelleration)
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            ThemeCustomizations();           

            // Runs at ApplicationIdle priority, after the pending startup work, and is not
            // awaited, so the update check and version lookups do not delay the window.
            AsyncUtils.FireAndForget(Dispatcher.InvokeAsync(() =>
            {
                var upd = new ApplicationUpdater(typeof(App));
                upd.CheckForNewVersion(secondsCheckInterval: 2000);

                wsApp.WebViewRuntimeVersion = WebViewUtilities.GetWebViewRuntimeVersion();
                wsApp.WebViewSdkVersion = WebViewUtilities.GetWebViewRuntimeVersion(true);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task);
            
            string filename = null;
            string item = null;


            // Check when passed a request file in first argument
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                filename = args[1];
                // Only a colon after position 5 counts as an item separator, so a drive letter
                // colon is not split. For example, "C:\tests\site.websurge:3" gives the item "3"
                // and the file "C:\tests\site.websurge", while "C:\site.websurge" stays whole.
                if (filename.LastIndexOf(":") > 5)
                {
                    // Command arguments include an optional tab item reference at the end
                    int idx = filename.LastIndexOf(":");
                    item = filename.Substring(idx + 1);
                    filename = filename.Substring(0, idx);
                }

                // deal with relative paths
                try
                {
                    // Must run before SetCurrentDirectory below, because relative paths resolve
                    // against the launch directory. An invalid path is left as it was given.
                    filename = Path.GetFullPath(filename);
                }
                catch
                {

                }
            }


            // From here on, relative paths resolve against the install folder.
            Directory.SetCurrentDirectory(wsApp.ApplicationInstallDirectory);

            // Load FontAwesome
            string fontPath = Path.Combine(wsApp.ApplicationInstallDirectory, "Fonts") + "\\";
            FontAwesomeFonts.LoadAllStyles(fontPath);


            // Without a command-line argument, both filename and item are null.
            var window = new MainWindow(filename, item);
            window.Show();
        }

        private static void WebViewConfiguration()
        {
            // Configure the silent WebViewEnvironment to a path
            // that the app can write to since the default environment will try to
            // use the EXE's path to write to and that fails in WindowsApps if
            // the EXE is installed in the Windows Store.
            CachedWebViewEnvironment.Current.EnvironmentFolderName =
                Path.Combine(wsApp.Configuration.CommonFolder, wsApp.Constants.WebViewEnvironmentFolderName);

            // Ensure WebView is out there. Check against assembly reference
            if (! wsWebViewUtilities.IsWebViewVersionInstalledUi(true))
            {
                // Reached when the runtime check returns false with UI enabled, meaning the user
                // chose to install; the process waits briefly and then exits with code 0.
                Thread.Sleep(5000);
                Environment.Exit(0);
            }
        }

         private void ThemeCustomizations()
        {
            if (wsApp.Configuration.ApplicationTheme == Themes.Dark)
            {               
                // Sets the MahApps base theme, then merges the matching app style dictionary on
                // top; each call adds another dictionary.
                ThemeManager.Current.ChangeTheme(Current, "Dark.Blue");

                var uri = new Uri("Styles/MahDarkResources.xaml", UriKind.RelativeOrAbsolute);
                Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary() { Source = uri });
            }
            else
            {   
                ThemeManager.Current.ChangeTheme(Current, "Light.Blue");
                var uri = new Uri("Styles/MahLightResources.xaml", UriKind.RelativeOrAbsolute);
                Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary() { Source = uri });
            }

            SetTheme(wsApp.Configuration.ApplicationTheme, Current.MainWindow as MetroWindow);
            
        }

        public static void SetTheme(Themes theme = Themes.Refresh,  MetroWindow window = null)
        {
            // Refresh means "use the configured theme". Any theme other than Light gets the dark
            // theme.
            if (theme == Themes.Refresh)
                theme = wsApp.Configuration.ApplicationTheme;

            if (theme == Themes.Light)
            {
                ThemeManager.Current.ChangeTheme(Current, "Light.Blue");                
            }
            else
            {
                ThemeManager.Current.ChangeTheme(Current, "Dark.Blue");
            }

            if (window != null)
                SetThemeWindowOverride(window);
        }

        /// <summary>
        /// Brush choice follows the configured theme, not the theme passed to SetTheme. The light
        /// branch leaves BorderBrush unchanged.
        /// </summary>
        public static void SetThemeWindowOverride(MetroWindow window, bool isMainWindow = false)
        {
            if (window == null)
                return;

            if (wsApp.Configuration.ApplicationTheme == Themes.Dark)
            {
                window.WindowTitleBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#333");
                window.NonActiveWindowTitleBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#444");
                window.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#494949");
            }
            else
            {

                window.WindowTitleBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#CBD4EF");
                window.NonActiveWindowTitleBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#CBD4EF");
            }
        }


        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Satellite resource lookups are not resolved here; returning null lets the runtime
            // fall back to default resources.
            if (args.Name.Contains(".resources"))
                return null;

            // check for assemblies already loaded
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
            if (assembly != null)
                return assembly;

            // Try to load by filename - split out the filename of the full assembly name
            // and append the base path of the original assembly (ie. look in the same dir)
            string filename = args.Name.Split(',')[0] + ".dll".ToLower();
            try
            {
                // Loads from the install folder, never from the launch directory that is current
                // before OnStartup has run.
                return Assembly.LoadFrom(Path.Combine(wsApp.ApplicationInstallDirectory, filename));
            }
            catch { }

            // didn't find it try to find the file in path (Addins folder)
            string path = FindFileInPath(filename, Path.Combine(wsApp.ApplicationInstallDirectory, "Addins"));
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    return Assembly.LoadFrom(path);
                }
                catch { }
            }

            // Returning null lets the runtime raise its normal load failure.
            return null;
        }

        /// <summary>
        /// Searches depth-first for the file name, ignoring case: files in the folder come before
        /// its subfolders, and the first match wins. Returns null when the folder does not exist or
        /// nothing matches.
        /// </summary>
        string FindFileInPath(string filename, string path)
        {
            filename = filename.ToLower();

            if (!Directory.Exists(path))
                return null;

            // Try to find locally in the execution path
            foreach (var file in Directory.GetFiles(path))
            {
                string name = Path.GetFileName(file).ToLower();
                if (name == filename)
                    return file;
            }

            // try to find in sub paths
            foreach (var folder in Directory.GetDirectories(path))
            {
                var foundPath = FindFileInPath(filename, folder);
                if (!string.IsNullOrEmpty(foundPath))
                    return foundPath;
            }

            return null;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // If the app's handler returns false, the process exits with code 1. Otherwise the
            // exception is marked handled and the app keeps running.
            if (!wsApp.HandleApplicationException(e.Exception))
                Environment.Exit(1);

            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            wsApp.HandleApplicationException(e.Exception?.GetBaseException(), ApplicationErrorModes.AllUnhandled);            
            // Marks the exception as observed so it is not escalated further after it has been
            // reported.
            e.SetObserved();
        }
        
    }
}
