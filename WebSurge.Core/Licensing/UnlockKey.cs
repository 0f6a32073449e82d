using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSurge.Core;

namespace WebSurge.Licensing
{
    /// <summary>
    /// Registration state. No key is stored or verified locally, so the application runs as the
    /// free version; a key entered is only sent to the licence service.
    /// </summary>
    public static class UnlockKey
    {
        public static bool IsUnlocked => IsAppRegistered();

        public static bool IsAppRegistered() => false;

        public static string LicenseName => null;

        /// <summary>Why the last key was refused</summary>
        public static string ErrorMessage { get; set; }

        /// <summary>
        /// Asks the licence service at WebSurgeUser.BaseUrl about the key. Returns true only when
        /// the service accepts it; the application stays unregistered either way.
        /// </summary>
        public static async Task<bool> ValidateKeyAsync(string key)
        {
            ErrorMessage = null;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var body = new StringContent(JsonConvert.SerializeObject(new { Key = key }), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(WebSurgeUser.BaseUrl.TrimEnd('/') + "/api/license/validate", body);
                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (response.IsSuccessStatusCode && (bool?) result["IsValid"] == true)
                    return true;
                ErrorMessage = (string) result["Message"] ?? "The licence key is not valid.";
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                ErrorMessage = "The licence service can't be reached: " + ex.GetBaseException().Message;
                return false;
            }
        }
    }
}
