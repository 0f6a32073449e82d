/*
 * Converts between a list of request objects and session text, where each request is a raw HTTP
 * block, blocks are split by a separator line, and an optional JSON options section sits at the
 * end. Parse normalizes line endings and cuts off the options section, deserializing it into
 * Options. It then splits the rest at separator lines and reads each block with ParseRequest,
 * turning the Websurge-Request-* headers back into Name, Group and IsActive. ToSessionText works
 * the other way: it adds those headers to a copy of each request and writes the copy with
 * AppendRequest, followed by the separator. The options JSON goes between the two markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace WebSurge.Core
{
    /// <summary>
    /// Reads and writes .websurge session files: each request in raw HTTP form, requests
    /// separated by a separator line, and the session options as JSON after a marker line.
    /// </summary>
    public class SessionParser
    {
        /// <summary>
        /// Parse splits only where this text follows a newline, so a separator must begin its own
        /// line to end a block.
        /// </summary>
        public const string RequestSeparator = "------------------------------------------------------------------";
        public const string OptionsStartMarker = "----- Start WebSurge Options -----";
        /// <summary>
        /// Parse reads everything between the start marker and this marker as JSON. When this
        /// marker is absent, it reads to the end of the text.
        /// </summary>
        public const string OptionsEndMarker = "// ----- End WebSurge Options -----";

        /// <summary>Headers that hold the request's own settings in the file</summary>
        private const string NameHeader = "Websurge-Request-Name";
        /// <summary>
        /// These headers exist only in the file: Parse removes them from the parsed request's
        /// headers, and ToSessionText adds them only to a copy.
        /// </summary>
        private const string GroupHeader = "Websurge-Request-Group";
        private const string InactiveHeader = "Websurge-Request-Inactive";

        /// <summary>
        /// The options read by the last Parse, or null when the file had none
        /// </summary>
        public StressTesterConfiguration Options { get; set; }

        /// <summary>
        /// The whole file is read at once, and read errors are not caught here.
        /// </summary>
        public List<HttpRequestData> ParseFile(string fileName) => Parse(File.ReadAllText(fileName));

        public List<HttpRequestData> Parse(string text)
        {
            // Reset so that a file without options leaves Options null instead of keeping the
            // previous parse's options.
            Options = null;
            // With only \n left, a CRLF file still matches the "\n" + separator split. Null text
            // becomes one empty block, so the result is an empty list.
            text = (text ?? string.Empty).Replace("\r\n", "\n");

            int idx = text.IndexOf(OptionsStartMarker, StringComparison.Ordinal);
            if (idx > -1)
            {
                // For "...----- Start WebSurge Options -----\n\n{...}\n\n// ----- End..." the JSON
                // is "\n\n{...}\n\n". The surrounding blank lines are whitespace to the JSON
                // reader, and a malformed section is not caught here.
                var json = text.Substring(idx + OptionsStartMarker.Length);
                int endIdx = json.IndexOf(OptionsEndMarker, StringComparison.Ordinal);
                if (endIdx > -1)
                    json = json.Substring(0, endIdx);
                Options = JsonConvert.DeserializeObject<StressTesterConfiguration>(json);
                // Drops the options section so it isn't parsed as a request. The blank text left
                // between the last separator and the marker parses to null.
                text = text.Substring(0, idx);
            }

            var requests = new List<HttpRequestData>();
            // Each block after the first keeps the rest of its separator line, which is empty
            // after the split. ParseRequest skips it as a leading blank line.
            foreach (var block in text.Split("\n" + RequestSeparator))
            {
                var request = ParseRequest(block);
                // Blank blocks, such as the text after the last separator, produce null and are
                // left out.
                if (request == null)
                    continue;

                // A missing name becomes an empty string and a missing group stays null. The
                // Inactive header disables the request whatever its value.
                request.Name = TakeHeader(request, NameHeader) ?? string.Empty;
                request.Group = TakeHeader(request, GroupHeader);
                request.IsActive = TakeHeader(request, InactiveHeader) == null;
                requests.Add(request);
            }
            return requests;
        }

        /// <summary>
        /// Removes the header so it isn't sent with the request. Returns its value, or null when
        /// GetRequestHeader finds no such header.
        /// </summary>
        private static string TakeHeader(HttpRequestData request, string name)
        {
            var header = request.GetRequestHeader(name);
            if (header == null)
                return null;
            request.Headers.Remove(header);
            return header.Value;
        }

        /// <summary>
        /// Parses one request in raw HTTP form: the request line, header lines, a blank line
        /// and the body. Returns null for a block without a request line.
        /// </summary>
        public static HttpRequestData ParseRequest(string block)
        {
            var lines = (block ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            int i = 0;
            // Skips leading blank lines, including the empty line left over from splitting at the
            // separator.
            while (i < lines.Length && string.IsNullOrWhiteSpace(lines[i]))
                i++;
            if (i >= lines.Length)
                return null;

            // "post /api/orders HTTP/1.1" gives verb POST, Url /api/orders and version "1.1". A
            // line holding only a URL leaves HttpVerb as HttpRequestData sets it.
            var parts = lines[i].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var request = new HttpRequestData();
            if (parts.Length == 1)
                request.Url = parts[0];
            else
            {
                request.HttpVerb = parts[0].ToUpper();
                request.Url = parts[1];
            }
            // Substring(5) strips the "HTTP/" prefix. A third token without that prefix is
            // ignored.
            if (parts.Length > 2 && parts[2].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                request.HttpProtocolVersion = parts[2].Substring(5);

            // Headers run until the first blank line. Each line is split at its first colon, so
            // "Host: shop:8080" gives the value "shop:8080". Lines without a colon, or starting
            // with one, are dropped.
            for (i++; i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]); i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    request.Headers.Add(new HttpRequestHeader
                    {
                        Name = lines[i].Substring(0, colon).Trim(),
                        Value = lines[i].Substring(colon + 1).Trim()
                    });
            }

            // Skip(i + 1) passes over the blank line after the headers; if there is none, i equals
            // lines.Length and the body is empty. Only outer line breaks are trimmed, so blank
            // lines inside the body are kept.
            var body = string.Join("\n", lines.Skip(i + 1)).Trim('\n', '\r');
            // The body is stored with CRLF line endings, and an empty body becomes null.
            request.RequestContent = string.IsNullOrEmpty(body) ? null : body.Replace("\n", "\r\n");
            return request;
        }

        /// <summary>
        /// Writes the request in the raw HTTP form that ParseRequest reads: request line, headers,
        /// a blank line and the body
        /// </summary>
        public static void AppendRequest(StringBuilder sb, HttpRequestData request)
        {
            // The added CRLF and the body's trailing blank line give ParseRequest its blank-line
            // boundaries and put the following separator on its own line.
            sb.Append(request.ToRequestHttpHeader(isPretty: false, useRawUrl: true, allHeaders: false));
            sb.Append("\r\n");
            if (!string.IsNullOrEmpty(request.RequestContent))
                sb.Append(request.RequestContent.Trim('\r', '\n') + "\r\n\r\n");
        }

        public string ToSessionText(List<HttpRequestData> requests, StressTesterConfiguration options = null)
        {
            var sb = new StringBuilder();
            foreach (var request in requests)
            {
                // The setting headers are added to the result of HttpRequestData.Copy rather than
                // to the caller's request.
                var copy = HttpRequestData.Copy(request);
                if (!string.IsNullOrEmpty(request.Name))
                    copy.AddHeader(NameHeader, request.Name);
                if (!string.IsNullOrEmpty(request.Group))
                    copy.AddHeader(GroupHeader, request.Group);
                // Only inactive requests get this header. Parse checks only whether it is present,
                // so the value "1" is never read.
                if (!request.IsActive)
                    copy.AddHeader(InactiveHeader, "1");

                AppendRequest(sb, copy);
                // Every request is followed by a separator, the last one too.
                sb.Append(RequestSeparator + "\r\n\r\n");
            }

            // Without options no section is written, and Parse then leaves Options null.
            if (options != null)
            {
                sb.Append(OptionsStartMarker + "\r\n\r\n");
                sb.Append(JsonConvert.SerializeObject(options, Formatting.Indented) + "\r\n\r\n");
                sb.Append(OptionsEndMarker + "\r\n");
            }
            return sb.ToString();
        }

        public void Save(List<HttpRequestData> requests, string fileName, StressTesterConfiguration options = null)
        {
            File.WriteAllText(fileName, ToSessionText(requests, options));
        }
    }
}
