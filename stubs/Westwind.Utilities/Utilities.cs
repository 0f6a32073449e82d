// Stand-in for Westwind.Utilities: the string, shell, reflection, JSON and HTTP helpers WebSurge calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Westwind.Utilities
{
    public static class StringUtils
    {
        /// <summary>"SiteBaseUrl" becomes "Site Base Url"</summary>
        public static string FromCamelCase(string camelCase)
        {
            if (string.IsNullOrEmpty(camelCase))
                return camelCase;
            return Regex.Replace(camelCase, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", " $1$2").Trim();
        }

        /// <summary>
        /// The text between the start and end delimiters. An empty start delimiter starts at the
        /// beginning; allowMissingEndDelimiter returns the rest of the text when the end isn't found.
        /// </summary>
        public static string ExtractString(string source, string beginDelim, string endDelim, bool caseSensitive = false,
            bool allowMissingEndDelimiter = false, bool returnDelimiters = false)
        {
            // In the library, ExtractString is an extension method on string; here it must be
            // called as StringUtils.ExtractString.
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int start = string.IsNullOrEmpty(beginDelim) ? 0 : source.IndexOf(beginDelim, comparison);
            if (start < 0)
                return string.Empty;
            int contentStart = start + (beginDelim?.Length ?? 0);
            int end = source.IndexOf(endDelim, contentStart, comparison);
            if (end < 0)
                return allowMissingEndDelimiter ? source.Substring(returnDelimiters ? start : contentStart) : string.Empty;
            return returnDelimiters
                ? source.Substring(start, end + endDelim.Length - start)
                : source.Substring(contentStart, end - contentStart);
        }

        /// <summary>Index of the nth occurrence of value counted from the end (1 is the last), or -1</summary>
        public static int LastIndexOfNth(this string text, string value, int nth = 1,
            StringComparison comparison = StringComparison.CurrentCulture)
        {
            int idx = text?.Length ?? 0;
            for (int i = 0; i < nth; i++)
            {
                if (idx <= 0)
                    return -1;
                idx = text.LastIndexOf(value, idx - 1, comparison);
                if (idx < 0)
                    return -1;
            }
            return idx;
        }

        public static string[] GetLines(string text) =>
            text == null ? Array.Empty<string>() : text.Replace("\r\n", "\n").Split('\n');
    }

    public static class AsyncUtils
    {
        /// <summary>Runs the task without awaiting it; its exceptions are observed and dropped.</summary>
        public static void FireAndForget(this Task task)
        {
            task?.ContinueWith(t => Debug.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public static class ShellUtils
    {
        public static void OpenUrl(string url) => GoUrl(url);

        public static void GoUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static void ExecuteProcess(string executable, string arguments = null)
        {
            Process.Start(new ProcessStartInfo(executable, arguments ?? string.Empty) { UseShellExecute = true });
        }

        /// <summary>Runs a command line; waits timeoutMs for it to exit when more than 0. A verb such as RunAs is passed to the shell.</summary>
        public static void ExecuteCommandLine(string fullCommandLine, string workingFolder = null, int timeoutMs = 0, string verb = null)
        {
            var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + fullCommandLine)
            {
                UseShellExecute = true,
                WorkingDirectory = workingFolder ?? string.Empty,
                Verb = verb ?? string.Empty
            });
            if (timeoutMs > 0)
                process?.WaitForExit(timeoutMs);
        }

        public static void OpenFileInExplorer(string fileName)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + fileName + "\"") { UseShellExecute = true });
        }
    }

    public static class ReflectionUtils
    {
        public static object GetProperty(object instance, string propertyName) =>
            instance?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance);

        /// <summary>The enum's members as name and display name (the camel case name split into words, or the name itself).</summary>
        public static List<KeyValuePair<string, string>> GetEnumList(Type enumType, bool valueAsFieldValueNumber = false)
        {
            return Enum.GetNames(enumType)
                .Select(name => new KeyValuePair<string, string>(
                    valueAsFieldValueNumber ? Convert.ToInt32(Enum.Parse(enumType, name)).ToString() : name,
                    StringUtils.FromCamelCase(name)))
                .ToList();
        }
    }

    public static class JsonSerializationUtils
    {
        public static string Serialize(object value, bool throwExceptions = false, bool formatJsonOutput = false, bool camelCase = false)
        {
            try
            {
                var settings = new JsonSerializerSettings
                {
                    Formatting = formatJsonOutput ? Formatting.Indented : Formatting.None,
                    ContractResolver = camelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver()
                };
                return JsonConvert.SerializeObject(value, settings);
            }
            catch
            {
                if (throwExceptions)
                    throw;
                return null;
            }
        }

        public static T Deserialize<T>(string json, bool throwExceptions = false)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
                if (throwExceptions)
                    throw;
                return default;
            }
        }
    }

    public static class HtmlUtils
    {
        /// <summary>Decodes a data: URL ("data:image/png;base64,...") into its bytes and content type.</summary>
        public static (byte[] Content, string ContentType) EmbeddedBase64ToBinary(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl))
                return (null, null);
            int idx = dataUrl.IndexOf(";base64,", StringComparison.Ordinal);
            if (idx < 0)
                return (Convert.FromBase64String(dataUrl.Trim()), null);
            var contentType = dataUrl.Substring(0, idx);
            if (contentType.StartsWith("data:"))
                contentType = contentType.Substring(5);
            return (Convert.FromBase64String(dataUrl.Substring(idx + 8).Trim()), contentType);
        }
    }

    public static class DataUtils
    {
        public static string GenerateUniqueId(int length = 10) =>
            Guid.NewGuid().ToString("N").Substring(0, Math.Min(length, 32));
    }

    /// <summary>
    /// Request settings and, after the call, the response of an HttpClientUtils request
    /// </summary>
    public class HttpClientRequestSettings
    {
        public string Url { get; set; }
        public string HttpVerb { get; set; } = "GET";
        public string Proxy { get; set; }
        public object RequestContent { get; set; }
        public string RequestContentType { get; set; } = "application/json";
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public int TimeoutMs { get; set; } = 15000;

        public HttpStatusCode ResponseStatusCode { get; set; }
        public string ResponseContent { get; set; }
        public bool HasErrors { get; set; }
        public string ErrorMessage { get; set; }
        public bool HasResponseContent => !string.IsNullOrEmpty(ResponseContent);

        public T GetResponseJson<T>() => JsonSerializationUtils.Deserialize<T>(ResponseContent);
    }

    public static class HttpClientUtils
    {
        public static async Task<string> DownloadStringAsync(HttpClientRequestSettings settings)
        {
            settings.HasErrors = false;
            settings.ErrorMessage = null;
            try
            {
                var handler = new HttpClientHandler();
                if (!string.IsNullOrEmpty(settings.Proxy))
                    handler.Proxy = new WebProxy(settings.Proxy);
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(settings.TimeoutMs) };
                using var message = new HttpRequestMessage(new HttpMethod(settings.HttpVerb ?? "GET"), settings.Url);
                foreach (var header in settings.Headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (settings.RequestContent != null)
                {
                    var body = settings.RequestContent as string ?? JsonConvert.SerializeObject(settings.RequestContent);
                    message.Content = new StringContent(body, Encoding.UTF8, settings.RequestContentType);
                }

                using var response = await client.SendAsync(message);
                settings.ResponseStatusCode = response.StatusCode;
                settings.ResponseContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    settings.HasErrors = true;
                    settings.ErrorMessage = (int) response.StatusCode + " " + response.ReasonPhrase;
                    return null;
                }
                return settings.ResponseContent;
            }
            catch (Exception ex)
            {
                settings.HasErrors = true;
                settings.ErrorMessage = ex.GetBaseException().Message;
                return null;
            }
        }

        public static async Task<T> DownloadJsonAsync<T>(HttpClientRequestSettings settings)
        {
            var json = await DownloadStringAsync(settings);
            return json == null ? default : JsonSerializationUtils.Deserialize<T>(json);
        }
    }
}
