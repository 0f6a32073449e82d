/*
 * Talks to the online session service over JSON. Each public method builds a path under the
 * service's base URL, passes it with an optional body to SendAsync, and deserializes the returned
 * text into the session types declared below. Sessions travel as .websurge text inside
 * SessionDisplayListItem: SessionParser.ToSessionText writes that text on upload, and
 * SessionParser.Parse reads it back on download. SendAsync resets ErrorMessage and
 * IsAuthenticationError on every call, so they describe only the most recent call, and callers
 * should read them right after a method returns null or false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WebSurge.Core
{
    /// <summary>
    /// Saves, lists, opens, renames and deletes sessions on the online service at WebSurgeUser.BaseUrl.
    /// Calls are authorized with the signed-in user's access token.
    /// </summary>
    public class OnlineSessionParser
    {
        /// <summary>
        /// Set by SendAsync when a call fails and cleared at the start of the next call.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>True when the last call failed because the user isn't signed in or the token expired</summary>
        public bool IsAuthenticationError { get; set; }

        /// <summary>
        /// Returns null when the call fails; a null userId is sent as an empty query value.
        /// </summary>
        public async Task<SessionListResult> GetSessionsForUser(string userId)
        {
            var json = await SendAsync(HttpMethod.Get, "api/sessions?userId=" + Uri.EscapeDataString(userId ?? string.Empty));
            return json == null ? null : JsonConvert.DeserializeObject<SessionListResult>(json);
        }

        /// <summary>
        /// Fetches the session, then parses its text into requests and options; Options falls back
        /// to a new default configuration when the parser produces none.
        /// </summary>
        public async Task<OnlineSessionData> DownloadAndOpenSessionAsync(string sessionId, string userId)
        {
            var json = await SendAsync(HttpMethod.Get, "api/sessions/" + Uri.EscapeDataString(sessionId ?? string.Empty) +
                                                       "?userId=" + Uri.EscapeDataString(userId ?? string.Empty));
            // A failed call leaves ErrorMessage set and yields null instead of an
            // OnlineSessionData.
            if (json == null)
                return null;
            var item = JsonConvert.DeserializeObject<SessionDisplayListItem>(json);
            var parser = new SessionParser();
            var requests = parser.Parse(item.SessionText);
            return new OnlineSessionData
            {
                Session = item,
                Requests = requests,
                Options = parser.Options ?? new StressTesterConfiguration()
            };
        }

        /// <summary>
        /// Turns the requests and configuration into session text and posts it; the service's reply
        /// is returned as the saved item, or null on failure.
        /// </summary>
        public async Task<SessionDisplayListItem> UploadSessionAsync(List<HttpRequestData> requests,
            StressTesterConfiguration sessionConfiguration, string sessionId, string userId, string sessionName)
        {
            var item = new SessionDisplayListItem
            {
                Id = sessionId,
                UserId = userId,
                SessionName = sessionName,
                SessionText = new SessionParser().ToSessionText(requests, sessionConfiguration)
            };
            var json = await SendAsync(HttpMethod.Post, "api/sessions", item);
            return json == null ? null : JsonConvert.DeserializeObject<SessionDisplayListItem>(json);
        }

        /// <summary>Updates the name and the allowed users of a session</summary>
        public async Task<SessionDisplayListItem> UpdateSessionName(SessionDisplayListItem session)
        {
            var json = await SendAsync(HttpMethod.Put, "api/sessions/" + Uri.EscapeDataString(session.Id ?? string.Empty), session);
            return json == null ? null : JsonConvert.DeserializeObject<SessionDisplayListItem>(json);
        }

        /// <summary>
        /// True for any success status, even with an empty body, because only null marks a failure.
        /// </summary>
        public async Task<bool> DeleteSessionAsync(string sessionId)
        {
            return await SendAsync(HttpMethod.Delete, "api/sessions/" + Uri.EscapeDataString(sessionId ?? string.Empty)) != null;
        }

        /// <summary>
        /// Shared by every call. It returns the response body on a success status and null
        /// otherwise, with ErrorMessage set. A 401 sets IsAuthenticationError and gives the sign-in
        /// message; any other status is written as code, reason and body, for example a 404 gives
        /// "404 Not Found" followed by the body, trimmed. Network errors, timeouts after 30 seconds
        /// (raised as TaskCanceledException) and JSON errors also become ErrorMessage; any other
        /// exception propagates to the caller.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, object body = null)
        {
            ErrorMessage = null;
            IsAuthenticationError = false;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var message = new HttpRequestMessage(method, WebSurgeUser.BaseUrl.TrimEnd('/') + "/" + path);
                // With no signed-in user or no token, the request goes out without an
                // Authorization header, and a 401 reply then produces the sign-in message.
                var token = wsApp.Configuration.User?.AccessToken;
                if (!string.IsNullOrEmpty(token))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                    message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                using var response = await client.SendAsync(message);
                var text = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                    return text;

                IsAuthenticationError = response.StatusCode == HttpStatusCode.Unauthorized;
                ErrorMessage = IsAuthenticationError
                    ? "You're not signed in or your sign in has expired. Please sign in again."
                    : ((int) response.StatusCode + " " + response.ReasonPhrase + " " + text).Trim();
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                ErrorMessage = ex.GetBaseException().Message;
                return null;
            }
        }
    }

    /// <summary>A session of the online service</summary>
    public class SessionDisplayListItem
    {
        public string Id { get; set; }
        public string SessionName { get; set; }
        public string UserId { get; set; }

        /// <summary>Ids of the users the session is shared with, comma separated</summary>
        public string AllowedUsers { get; set; }

        public DateTime Updated { get; set; }

        /// <summary>The session in .websurge form; only sent when a session is saved or opened</summary>
        public string SessionText { get; set; }

        public override string ToString() => SessionName;
    }

    public class SessionListResult
    {
        /// <summary>The user's own sessions</summary>
        public List<SessionDisplayListItem> Sessions { get; set; } = new List<SessionDisplayListItem>();

        /// <summary>Sessions other users share with this user</summary>
        public List<SessionDisplayListItem> SharedSessions { get; set; } = new List<SessionDisplayListItem>();
    }

    /// <summary>
    /// The result of opening an online session: the service item, the requests parsed from its
    /// text, and its options.
    /// </summary>
    public class OnlineSessionData
    {
        public SessionDisplayListItem Session { get; set; }
        public List<HttpRequestData> Requests { get; set; }
        public StressTesterConfiguration Options { get; set; }
    }

    public enum SharedSessionWindowModes
    {
        Open,
        Save
    }
}
