using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Westwind.Utilities.Configuration;

namespace WebSurge.Core
{
    /// <summary>
    /// The application's settings, kept as WebSurgeConfiguration.json in the common folder
    /// </summary>
    public class WebSurgeConfiguration : AppConfiguration
    {
        public WebSurgeConfiguration()
        {
            CommonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebSurge");
            LocalAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebSurge");
            ConfigurationFile = Path.Combine(CommonFolder, "WebSurgeConfiguration.json");
        }

        public string AppName { get; set; } = "WebSurge";

        public Themes ApplicationTheme { get; set; } = Themes.Dark;

        [JsonIgnore]
        public string CommonFolder { get; set; }

        [JsonIgnore]
        public string LocalAppFolder { get; set; }

        public string LastFileName { get; set; }
        public string LastFolderPath { get; set; }
        public string LastImportFolderPath { get; set; }

        public List<string> RecentFiles { get; set; } = new List<string>();

        /// <summary>
        /// Puts an opened or saved session file at the top of RecentFiles, once
        /// </summary>
        public void AddRecentFile(string fileName)
        {
            RecentFiles.RemoveAll(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, fileName);
        }

        /// <summary>Base URL of the online sign-in and session service</summary>
        public string OnlineServiceUrl { get; set; } = "https://websurgeapi.example/";

        /// <summary>Proxy URL for the application's own web calls</summary>
        public string Proxy { get; set; }

        /// <summary>Number of times the application was started</summary>
        public int UseCount { get; set; }

        public StressTesterConfiguration StressTester { get; set; } = new StressTesterConfiguration();

        public WebSurgeUser User { get; set; } = new WebSurgeUser();

        public WindowSettings WindowSettings { get; set; } = new WindowSettings();

        public EditorSettings Editor { get; set; } = new EditorSettings();

        public ApplicationUpdateSettings ApplicationUpdates { get; set; } = new ApplicationUpdateSettings();
    }

    public enum Themes
    {
        Dark,
        Light,
        Refresh
    }

    public class WindowSettings
    {
        public int Left { get; set; } = 100;
        public int Top { get; set; } = 100;
        public int Width { get; set; } = 1200;
        public int Height { get; set; } = 800;
        public bool DisableHardwareAccelleration { get; set; }
    }

    /// <summary>
    /// Settings of the editors in the HTML pages
    /// </summary>
    public class EditorSettings
    {
        public string HtmlTheme { get; set; } = "dark";
        public int FontSize { get; set; } = 14;
        public string Font { get; set; } = "Consolas";

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public class ApplicationUpdateSettings
    {
        public bool IgnoreWebViewVersionMismatch { get; set; }

        /// <summary>Version information of the latest release, as {"version": "x.y.z"}</summary>
        public string UpdateCheckUrl { get; set; } = wsApp.Urls.WebSiteUrl + "version.json";

        /// <summary>When the last check for a new version ran</summary>
        public DateTime LastUpdateCheck { get; set; }
    }
}
