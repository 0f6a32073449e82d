using System;
using Newtonsoft.Json;

namespace WebSurge.Core
{
    /// <summary>
    /// The signed in user of the online service, kept in the configuration
    /// </summary>
    public class WebSurgeUser
    {
        /// <summary>Base URL of the online service's API</summary>
        public static string BaseUrl { get; set; } = "https://websurgeapi.example/";

        public string UserId { get; set; }
        public string AccessToken { get; set; }
        public string Fullname { get; set; }
        public string Initials { get; set; }
        public UserRegistrationLevels RegistrationLevel { get; set; }
        public string LicensedSku { get; set; }
        public DateTime TokenExpiresOn { get; set; }

        [JsonIgnore]
        public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken) &&
                                  (TokenExpiresOn == DateTime.MinValue || TokenExpiresOn > DateTime.UtcNow);
    }

    public enum UserRegistrationLevels
    {
        Free,
        Registered
    }
}
