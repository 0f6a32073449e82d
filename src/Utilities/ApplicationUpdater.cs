using System;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json.Linq;
using WebSurge.Core;
using Westwind.Utilities;

namespace WebSurge
{
    /// <summary>
    /// Checks the web site's version.json ({"version": "x.y.z"}) for a newer version
    /// and offers to open the download page
    /// </summary>
    public class ApplicationUpdater
    {
        private readonly Type _versionType;

        public ApplicationUpdater(Type versionType)
        {
            _versionType = versionType;
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Returns true when a newer version is available. Without force, the check runs at most
        /// once every secondsCheckInterval seconds. showNoUpdateMessage is left to the caller.
        /// </summary>
        public bool CheckForNewVersion(bool force = false, bool showNoUpdateMessage = false, int timeoutMs = 5000,
            int secondsCheckInterval = 86400)
        {
            var updates = wsApp.Configuration.ApplicationUpdates;
            if (!force && DateTime.UtcNow < updates.LastUpdateCheck.AddSeconds(secondsCheckInterval))
                return false;
            updates.LastUpdateCheck = DateTime.UtcNow;

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                var json = client.GetStringAsync(updates.UpdateCheckUrl).GetAwaiter().GetResult();
                var available = Version.Parse((string) JObject.Parse(json)["version"]);
                if (available <= _versionType.Assembly.GetName().Version)
                    return false;

                if (MessageBox.Show($"Version {available} is available.\n\nWould you like to download it now?",
                        wsApp.Configuration.AppName, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    ShellUtils.GoUrl(wsApp.Urls.DownloadUrl);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException ||
                                       ex is FormatException || ex is ArgumentException || ex is Newtonsoft.Json.JsonException)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
