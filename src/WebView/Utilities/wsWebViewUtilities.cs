/*
 * Checks whether an installed WebView2 runtime exists and is at least as new as the WebView2 SDK
 * assembly the app references, and can ask the user what to do when it is not. The single method
 * first tries to read and parse the runtime version and compare build numbers, returning true
 * early on success. A missing runtime and an old runtime then lead to different dialog texts.
 * Choosing Yes starts the bundled installer elevated, or opens the download page if it cannot
 * start, and returns false so the caller can shut down.
 */
using System;
using Westwind.Utilities;
using WebSurge.Core;
using System.IO;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WebSurge.Windows;

namespace WebView.Utilities;

public class wsWebViewUtilities
{

    /// <summary>
    /// Returns true when the runtime passes the check, when the version check is switched off in
    /// configuration, or when the user picks No and continues. Returns false when the check fails
    /// and no UI is requested, or when the user picks Yes.
    /// </summary>
    public static bool IsWebViewVersionInstalledUi(bool showDownloadUi = false)
    {
        string currVersion = null;
        Version assemblyWebView2CoreVersion = null;
        Version webviewRuntimeVersion = null;
        string msg;
        string title;
        try
        {
            currVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // Keeps only the leading part up to a space, so that the version string can be parsed
            // by Version.
            currVersion = StringUtils.ExtractString(currVersion, "", " ", false, true)?.Trim();
            // Throws when no runtime string was found; the catch then leaves currVersion empty,
            // which selects the "not installed" dialog text below.
            webviewRuntimeVersion = new Version(currVersion);

            // we don't allow older versions that are behind the Microsoft.Web.WebView2.Core SDK.
            if (!wsApp.Configuration.ApplicationUpdates.IgnoreWebViewVersionMismatch)
            {
                assemblyWebView2CoreVersion = typeof(CoreWebView2Environment).Assembly.GetName().Version;

                // Only Build numbers are compared. For example, runtime build 2210 against SDK
                // build 2088 gives 2210 >= 2088, so the check passes. A lower runtime build falls
                // through to the out-of-date dialog.
                if (Math.Abs(webviewRuntimeVersion.Build) * 100 >= Math.Abs(assemblyWebView2CoreVersion.Build) * 100)
                    return true;
            }
            else
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            wsApp.Log($"WebView Version lookup failed. {currVersion} {assemblyWebView2CoreVersion}", ex.GetBaseException());
        }

        if (!showDownloadUi)
            return false;

        // Runtime is not installed or its too old
        MessageBoxResult result = MessageBoxResult.None;

        if (string.IsNullOrEmpty(currVersion))
        {
            title = "WebView Runtime is not installed";
            msg = "The WebView Runtime is not installed.\r\n" +
                            "In order to use Brightfield WebSurge you need to install the latest Microsoft WebView runtime.\r\n\r\n" +
                            "We'll shut down after you made a selection. Please restart Brightfield WebView when done.\r\n\r\n" +
                            "Do you want to install the Edge WebView Runtime now?";

        }
        else
        {
            title = "WebView Runtime is out of Date";
            msg =
                $"The WebView Runtime is older than the WebView component:\r\n\r\n" +
                $"Installed Runtime Build: {webviewRuntimeVersion.Build}\r\n" +
                $"Required Runtime Build: {assemblyWebView2CoreVersion.Build}\r\n\r\n" +
                $"Do you want to want to update your installation now or continue with the outdated version?\r\n\r\n" +
                $"     Note: you can override this behavior by setting this configuration value to `true`:\r\n\r\n" +
                $"     System.IgnoreWebViewVersionMismatch=true\r\n";
        }

        // The message box runs on a thread-pool thread, and the calling thread polls the shared
        // result every 100 ms until a button is chosen.
        _ = Task.Run(() =>
        {
            result = MessageBox.Show(msg, title,
                MessageBoxButton.YesNo, MessageBoxImage.Information);
        });

        while (result == MessageBoxResult.None)
            Thread.Sleep(100);

        if (result == MessageBoxResult.Yes)
        {
            string exe = Path.Combine(wsApp.ApplicationInstallDirectory,
                "BinSupport\\MicrosoftEdgeWebview2Setup.exe");

            try
            {
                // The path is quoted so that install folders with spaces work, and the RunAs verb
                // asks Windows to run the installer elevated.
                ShellUtils.ExecuteCommandLine("\"" + exe + "\"", null, 0, "RunAs");
                // Gives the installer a few seconds to start before the process exits.
                Dispatcher.CurrentDispatcher.Delay(3000, () =>
                {
                    Environment.Exit(0);
                });

            }
            catch (Exception ex)
            {
                wsApp.Log("Failed to run WebViewRuntime Installer:  " + exe, ex);
                // Falls back to the download page when the bundled installer cannot be launched.
                ShellUtils.OpenUrl(wsApp.Urls.WebViewInstallerUrl);
            }

            return false;
        }

        return true;
    }


}
