using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace WebSurge.Core
{
    /// <summary>
    /// The options of a session and its load tests. They are saved with the session file.
    /// </summary>
    public class StressTesterConfiguration
    {
        /// <summary>
        /// Number of threads that send requests at the same time during a load test.
        /// </summary>
        public int ThreadCount { get; set; } = 2;

        /// <summary>
        /// Number of seconds that a load test runs.
        /// </summary>
        public int SecondsToRun { get; set; } = 10;

        /// <summary>
        /// Milliseconds a thread waits between two requests. 0 sends them back to back.
        /// </summary>
        public int DelayTimeMs { get; set; }

        /// <summary>
        /// Milliseconds to wait for a response before the request fails.
        /// </summary>
        public int RequestTimeoutMs { get; set; } = 15000;

        /// <summary>
        /// Base URL that relative request URLs (such as /api/orders) are sent to. Also
        /// replaces the site part of absolute URLs when set. Setting it records it at the top
        /// of RecentSiteBaseUrlList, in a new list that the dropdown reads again.
        /// </summary>
        public string SiteBaseUrl
        {
            get => _siteBaseUrl;
            set
            {
                _siteBaseUrl = value;
                if (!string.IsNullOrEmpty(value))
                    RecentSiteBaseUrlList = RecentSiteBaseUrlList.Where(url => url != value).Prepend(value).ToList();
            }
        }
        private string _siteBaseUrl;

        /// <summary>
        /// Recently used site base URLs. A file's list replaces the one that its SiteBaseUrl started.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> RecentSiteBaseUrlList { get; set; } = new List<string>();

        /// <summary>
        /// HTTP protocol version that requests are sent with (1.1 or 2.0).
        /// </summary>
        public string HttpProtocolVersion { get; set; } = "1.1";

        /// <summary>
        /// When true, no progress events are raised during a load test.
        /// </summary>
        public bool NoProgressEvents { get; set; }

        /// <summary>
        /// Session variables, one name=value a line. Each {{name}} in a request's URL,
        /// headers or content is replaced with its value when the request is sent.
        /// </summary>
        public Dictionary<string, string> SessionVariables { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// When true, each load test thread sends its requests as one of the custom users,
        /// with that user's headers, cookie and authorization.
        /// </summary>
        public bool UseCustomUsers { get; set; }

        /// <summary>
        /// The custom users that load test threads are assigned to.
        /// </summary>
        public List<UserEntry> Users { get; set; } = new List<UserEntry>();

        /// <summary>
        /// Id of the online session that this session is saved to.
        /// </summary>
        public string OnlineSessionId { get; set; }

        /// <summary>
        /// Password of the session, kept with its options.
        /// </summary>
        public string Password { get; set; }
    }
}
