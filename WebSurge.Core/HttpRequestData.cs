using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSurge.Core.Utilities;

namespace WebSurge.Core
{
    /// <summary>
    /// A request of a session and, once it has run, its result
    /// </summary>
    public class HttpRequestData : INotifyPropertyChanged
    {
        private string _name;
        private string _url;
        private string _httpVerb = "GET";
        private string _requestContent;
        private string _group;
        private bool _isActive = true;
        private string _statusCode;

        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get => _name; set => Set(ref _name, value); }

        public string Url { get => _url; set => Set(ref _url, value); }

        public string HttpVerb { get => _httpVerb; set => Set(ref _httpVerb, value); }

        public string RequestContent { get => _requestContent; set => Set(ref _requestContent, value); }

        public string Group { get => _group; set => Set(ref _group, value); }

        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        public List<HttpRequestHeader> Headers { get; set; } = new List<HttpRequestHeader>();

        public string StatusCode { get => _statusCode; set => Set(ref _statusCode, value); }
        public string StatusDescription { get; set; }
        public string ResponseHeaders { get; set; }
        public string ResponseContent { get; set; }
        public string ResponseContentType { get; set; }
        public long ResponseLength { get; set; }
        public decimal TimeTakenMs { get; set; }
        public decimal TimeToFirstByteMs { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsResult { get; set; }
        public string HttpProtocolVersion { get; set; } = "1.1";

        /// <summary>
        /// When the request ran, for results
        /// </summary>
        public DateTime Timestamp { get; set; }

        [JsonIgnore]
        public string RequestContentType => GetRequestHeaderValue("Content-Type");

        [JsonIgnore]
        public string HeadersAsEditText => string.Join("\r\n", Headers.Select(h => h.Name + ": " + h.Value));

        [JsonIgnore]
        public string DisplayTitle => string.IsNullOrEmpty(Name) ? HttpVerb + " " + Url : Name;

        public HttpRequestHeader GetRequestHeader(string name) =>
            Headers.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));

        public string GetRequestHeaderValue(string name) => GetRequestHeader(name)?.Value;

        public bool HeaderExists(string name) => GetRequestHeader(name) != null;

        /// <summary>
        /// Sets a header, replacing one of the same name; a null value removes it
        /// </summary>
        public void AddHeader(string name, string value)
        {
            var header = GetRequestHeader(name);
            if (value == null)
                Headers.Remove(header);
            else if (header == null)
                Headers.Add(new HttpRequestHeader { Name = name, Value = value });
            else
                header.Value = value;
            OnPropertyChanged(nameof(HeadersAsEditText));
        }

        /// <summary>
        /// Reads a header value from the raw response headers
        /// </summary>
        public string GetResponseHeader(string name)
        {
            if (string.IsNullOrEmpty(ResponseHeaders))
                return null;
            foreach (var line in ResponseHeaders.Split('\n'))
            {
                int idx = line.IndexOf(':');
                if (idx > 0 && string.Equals(line.Substring(0, idx).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(idx + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// Replaces the headers with "Name: value" lines of text. updateEditText false doesn't
        /// raise HeadersAsEditText, for the headers box that the text is typed in.
        /// </summary>
        public void ParseHttpHeaders(string headerText, bool updateEditText = true)
        {
            Headers.Clear();
            foreach (var line in (headerText ?? string.Empty).Split('\n'))
            {
                int idx = line.IndexOf(':');
                if (idx > 0)
                    Headers.Add(new HttpRequestHeader { Name = line.Substring(0, idx).Trim(), Value = line.Substring(idx + 1).Trim() });
            }
            if (updateEditText)
                OnPropertyChanged(nameof(HeadersAsEditText));
        }

        /// <summary>
        /// The request line and headers in raw HTTP form. isPretty leaves the protocol version off
        /// the request line; useRawUrl writes the URL as entered instead of against the site's base URL;
        /// allHeaders adds the Host and Content-Length headers that are sent but not stored.
        /// </summary>
        public string ToRequestHttpHeader(bool isPretty = false, bool useRawUrl = true, bool allHeaders = false,
            string siteBaseUrl = null)
        {
            var url = Url;
            if (!useRawUrl && !string.IsNullOrEmpty(siteBaseUrl))
                url = StressTester.FixupUrl(url, siteBaseUrl);

            var sb = new StringBuilder();
            sb.Append(HttpVerb + " " + url);
            if (!isPretty)
                sb.Append(" HTTP/" + (HttpProtocolVersion ?? "1.1"));
            sb.Append("\r\n");

            if (allHeaders && Uri.TryCreate(url, UriKind.Absolute, out var uri) && !HeaderExists("Host"))
                sb.Append("Host: " + uri.Authority + "\r\n");
            foreach (var header in Headers)
                sb.Append(header.Name + ": " + header.Value + "\r\n");
            if (allHeaders && !string.IsNullOrEmpty(RequestContent) && !HeaderExists("Content-Length"))
                sb.Append("Content-Length: " + Encoding.UTF8.GetByteCount(RequestContent) + "\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Short content type names as the editors know them: json, xml, html, urlencoded, multipart...
        /// With no argument, the response content type is used.
        /// </summary>
        public string GetSimplifiedContentType(string contentType = null)
        {
            if (contentType == null)
                contentType = ResponseContentType ?? GetResponseHeader("Content-Type");
            if (string.IsNullOrEmpty(contentType))
                return "text";

            contentType = contentType.Split(';')[0].Trim().ToLower();
            if (contentType.Contains("json"))
                return "json";
            if (contentType.Contains("xml"))
                return "xml";
            if (contentType == "text/html")
                return "html";
            if (contentType == "text/css")
                return "css";
            if (contentType.Contains("javascript"))
                return "javascript";
            if (contentType == ContentTypes.UrlEncodedForm)
                return "urlencoded";
            if (contentType == ContentTypes.MultipartForm)
                return "multipart";
            if (contentType.StartsWith("image/"))
                return "image";
            if (contentType.StartsWith("text/"))
                return "text";
            return contentType;
        }

        /// <summary>
        /// Pretty-prints JSON and XML and writes url-encoded forms one variable a line;
        /// other content comes back as it is.
        /// </summary>
        public string GetFormattedContent(string content, string simplifiedType)
        {
            if (string.IsNullOrEmpty(content))
                return content;
            try
            {
                if (simplifiedType == "json")
                    return JToken.Parse(content).ToString(Formatting.Indented);
                if (simplifiedType == "xml")
                    return System.Xml.Linq.XDocument.Parse(content).ToString();
                if (simplifiedType == "urlencoded")
                    return string.Join("\r\n", FormContentParser.ParseUrlEncodedContent(content)
                        .Select(v => v.Key + "=" + v.Value));
            }
            catch
            {
                // not valid - leave the content as it is
            }
            return content;
        }

        public string GetRequestContentAsString() => RequestContent;

        public string GetResponseContentAsString() => ResponseContent;

        /// <summary>
        /// The form variables of a url-encoded or multipart request body
        /// </summary>
        public List<HttpFormVariable> GetFormVariables()
        {
            var contentType = RequestContentType;
            if (string.IsNullOrEmpty(contentType) || string.IsNullOrEmpty(RequestContent))
                return new List<HttpFormVariable>();
            if (contentType.StartsWith(ContentTypes.MultipartForm, StringComparison.OrdinalIgnoreCase))
                return FormContentParser.ParseMultipartContent(RequestContent, ContentTypes.GetContentBoundary(contentType));
            if (contentType.StartsWith(ContentTypes.UrlEncodedForm, StringComparison.OrdinalIgnoreCase))
                return FormContentParser.ParseUrlEncodedContent(RequestContent);
            return new List<HttpFormVariable>();
        }

        /// <summary>
        /// A copy of the request and its result with its own header list
        /// </summary>
        public static HttpRequestData Copy(HttpRequestData request)
        {
            var copy = (HttpRequestData) request.MemberwiseClone();
            copy.PropertyChanged = null;
            copy.Headers = request.Headers.Select(h => new HttpRequestHeader { Name = h.Name, Value = h.Value }).ToList();
            return copy;
        }

        public override string ToString() => DisplayTitle;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
            if (propertyName == nameof(Name) || propertyName == nameof(Url) || propertyName == nameof(HttpVerb))
                OnPropertyChanged(nameof(DisplayTitle));
        }
    }
}
