using System.Collections.Generic;

namespace WebSurge.Core
{
    /// <summary>
    /// A custom user that load test threads send their requests as
    /// </summary>
    public class UserEntry
    {
        public string Id { get; set; }

        /// <summary>Inactive users are not assigned to load test threads</summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Extra headers, as "Name: value" lines
        /// </summary>
        public string AdditionalHeaders { get; set; }

        /// <summary>
        /// Value of the Cookie header
        /// </summary>
        public string AuthCookie { get; set; }

        /// <summary>
        /// Value of the Authorization header
        /// </summary>
        public string Authorization { get; set; }

        /// <summary>
        /// Forms that are posted for this user, such as a login form
        /// </summary>
        public List<HttpFormEntry> HttpForms { get; set; } = new List<HttpFormEntry>();

        public override string ToString() => Id;
    }

    /// <summary>
    /// Form variables that are posted to a URL
    /// </summary>
    public class HttpFormEntry
    {
        public string Url { get; set; }

        public List<HttpFormVariable> FormVariables { get; set; } = new List<HttpFormVariable>();
    }
}
