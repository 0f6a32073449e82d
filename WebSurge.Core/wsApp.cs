using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WebSurge.Core
{
    /// <summary>
    /// Application wide state: configuration, version, paths and error logging
    /// </summary>
    public static class wsApp
    {
        public static WebSurgeConfiguration Configuration { get; set; } = new WebSurgeConfiguration();

        public static class Constants
        {
            public const string WebViewEnvironmentFolderName = "WebView_Environment";
        }

        public static class Urls
        {
            public const string WebSiteUrl = "https://websurge.example/";
            public const string SupportUrl = WebSiteUrl + "support";
            public const string RegistrationUrl = WebSiteUrl + "registration";
            public const string PurchaseUrl = WebSiteUrl + "purchase";
            public const string DownloadUrl = WebSiteUrl + "download";
            public const string WebViewInstallerUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
            /// <summary>Html/CaptureDisplay.html, on the host that the capture window maps to the Html folder</summary>
            public const string CaptureDefaultPage = "https://websurge.app/CaptureDisplay.html";
        }

        /// <summary>Folder of the application's files, where its Html pages ship</summary>
        public static string ApplicationInstallDirectory { get; set; } = AppContext.BaseDirectory;

        /// <summary>Working folder at startup, the folder the program was launched from</summary>
        public static string InitialStartupDirectory { get; set; }

        public static string WebViewRuntimeVersion { get; set; }
        public static string WebViewSdkVersion { get; set; }

        /// <summary>Number of times the application was started</summary>
        public static int InternalUseCount => Configuration.UseCount;

        /// <summary>
        /// Reads the configuration and counts the start
        /// </summary>
        public static void ApplicationStart()
        {
            Directory.CreateDirectory(Configuration.CommonFolder);
            Configuration.Read();
            WebSurgeUser.BaseUrl = Configuration.OnlineServiceUrl;
            Configuration.UseCount++;
            Configuration.Write();
        }

        public static void Shutdown()
        {
            Configuration.Write();
        }

        public static string GetVersionForDisplay()
        {
            var version = typeof(wsApp).Assembly.GetName().Version;
            return version.Major + "." + version.Minor + (version.Build > 0 ? "." + version.Build : string.Empty);
        }

        public static string GetVersionDate()
        {
            var file = typeof(wsApp).Assembly.Location;
            return string.IsNullOrEmpty(file) ? null : File.GetLastWriteTime(file).ToString("MMM dd, yyyy");
        }

        public static string GenerateUniqueId(int length = 10) => Westwind.Utilities.DataUtils.GenerateUniqueId(length);

        /// <summary>
        /// Appends the message and the exception to WebSurgeErrors.log in the common folder
        /// </summary>
        public static void Log(string message, Exception ex = null)
        {
            var text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message;
            if (ex != null)
                text += "\r\n" + ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message + "\r\n" + ex.StackTrace;
            try
            {
                Directory.CreateDirectory(Configuration.CommonFolder);
                File.AppendAllText(Path.Combine(Configuration.CommonFolder, "WebSurgeErrors.log"), text + "\r\n\r\n");
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Logs an unhandled exception. Returns true when the application can keep running,
        /// false for an exception that it can't recover from.
        /// </summary>
        public static bool HandleApplicationException(Exception ex, ApplicationErrorModes mode = ApplicationErrorModes.Dispatcher)
        {
            if (ex == null)
                return true;
            Log((mode == ApplicationErrorModes.AllUnhandled ? "Unobserved task exception: " : "Unhandled exception: ") + ex.Message, ex);
            return !(ex is OutOfMemoryException || ex is StackOverflowException || ex is AccessViolationException);
        }

        public static void OpenFileInTextEditor(string file)
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }

    public enum ApplicationErrorModes
    {
        Dispatcher,
        AllUnhandled
    }
}
