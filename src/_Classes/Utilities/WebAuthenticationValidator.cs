/*
 * Verifies and signs out user tokens against a remote API, building each request URL from
 * WebSurgeWebBaseUrl plus the token and sending it through the proxy in wsApp.Configuration.
 * Verification downloads a JSON auth ticket and maps it onto a WebSurgeUser, while signout only
 * checks whether the request reported errors. On failure, both return null or false and record a
 * message in ErrorMessage, preferring the server's JSON Message field over the HTTP client's own
 * error text. DownloadedAuthTicket and AuthTicketUser mirror the JSON that verification
 * deserializes.
 */
using WebSurge.Core;
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Westwind.Utilities;

namespace WebSurge._Classes.Utilities;

public class WebAuthenticationValidator
{
    public bool CheckForAuthorizationToken()
    {
        return true;
    }

    /// <summary>
    /// The trailing slash is trimmed so appending "/api/..." paths never yields a double slash.
    /// </summary>
    public string WebSurgeWebBaseUrl { get; set; } = WebSurgeUser.BaseUrl.TrimEnd('/');

    public async Task<WebSurgeUser> UserTokenVerification(string userToken)
    {

        string url = WebSurgeWebBaseUrl + "/api/authentication/usertokenverification/" + userToken;
        
        var settings = new HttpClientRequestSettings
        {
            Url = url,
            HttpVerb = "GET",
            Proxy = wsApp.Configuration.Proxy
        };
        
        var tokenInfo =
            await HttpClientUtils.DownloadJsonAsync<DownloadedAuthTicket>(settings);
        // A null ticket means the download or deserialization failed, so any response body is
        // inspected for a server message first.
        if (tokenInfo == null)
        {
            if (settings.HasResponseContent)
            {
                // Dynamic lets response.Message be resolved at runtime from the returned JSON
                // object.
                dynamic response = settings.GetResponseJson<JsonObject>();
                if (response != null)
                {
                    SetError("Token validation failed: " + response.Message);
                    return null;
                }
            }
        
            // This is reached when there is no response body or it did not parse as JSON.
            SetError("Token validation failed: " + settings.ErrorMessage);
        
            return null;
        }

        // Copies the ticket's token, expiration and user fields into a new WebSurgeUser.
        return new WebSurgeUser
        {
            UserId = tokenInfo.User.Id,
            AccessToken = tokenInfo.Token,
            Fullname = tokenInfo.User.Fullname,
            Initials = tokenInfo.User.Initials,
            RegistrationLevel = tokenInfo.User.RegistrationLevel,
            LicensedSku = tokenInfo.User.LicensedSku,
            TokenExpiresOn = tokenInfo.Expiration
        };
    }

    public bool ValidateUserToken(string userToken)
    {
        string url = WebSurgeWebBaseUrl + "/api/usertokenvalidation/" + userToken;
        
        return true;
    }

    public async Task<bool> UserTokenSignout(string userToken)
    {
        
        string url = WebSurgeWebBaseUrl + "/api/authentication/usertokensignout/" + userToken;
        
        var settings = new HttpClientRequestSettings
        {
            Url = url,
            HttpVerb = "GET",
            Proxy = wsApp.Configuration.Proxy
        };
        
        // The response body is discarded; success depends only on settings.HasErrors.
        await HttpClientUtils.DownloadStringAsync(settings);
        if (settings.HasErrors)
        {
            if (settings.HasResponseContent)
            {
                dynamic response = settings.GetResponseJson<JsonObject>();
                if (response != null)
                {
                    SetError("Signout failed: " + response.Message);
                    return false;
                }
            }
        
            SetError("Signout failed failed: " + settings.ErrorMessage);
        
            return false;
        }

        return true;
    }



    #region Error Handling

    public string ErrorMessage { get; set; }

    protected void SetError()
    {
        SetError("CLEAR");
    }

    /// <summary>
    /// Appends, so repeated failures concatenate their messages with no separator until a null or
    /// "CLEAR" message resets ErrorMessage.
    /// </summary>
    protected void SetError(string message)
    {
        if (message == null || message == "CLEAR")
        {
            ErrorMessage = string.Empty;
            return;
        }

        ErrorMessage += message;
    }

    protected void SetError(Exception ex, bool checkInner = false)
    {
        if (ex == null)
        {
            ErrorMessage = string.Empty;
            return;
        }

        var e = ex;
        if (checkInner)
            e = ex.GetBaseException();

        ErrorMessage = e.Message;
    }

    #endregion
}

class DownloadedAuthTicket
{
    public string Token { get; set; }

    /// <summary>
    /// Defaults to midnight UTC of the current day if the JSON has no expiration.
    /// </summary>
    public DateTime Expiration { get; set; } = DateTime.UtcNow.Date;


    /// <summary>
    /// Pre-created so the mapping in UserTokenVerification does not hit a null User when the JSON
    /// omits it.
    /// </summary>
    public AuthTicketUser User { get; set; } = new AuthTicketUser();
}

class AuthTicketUser
{
    public string Id { get; set; }
    public string Fullname { get; set; }
    public string Initials { get; set; }
    public UserRegistrationLevels RegistrationLevel { get; set; }
    public string LicensedSku { get; set; }

    /// <summary>
    /// Shows the user's full name when the object is turned into a string.
    /// </summary>
    public override string ToString()
    {
        return Fullname;
    }
}
