/*
 * Converts form bodies between their wire text and lists of HttpFormVariable key/value pairs.
 * Url-encoded bodies are split on & and =, with keys and values URL-decoded on the way in and
 * encoded on the way out. Multipart bodies are cut on the boundary, and each part's headers are
 * split from its value at the first blank line, with the key taken from name="...". The Stream
 * overload reads the boundary from the body's first line. Both writers leave out variables with an
 * empty key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WebSurge.Core.Utilities
{
    /// <summary>
    /// Turns url-encoded and multipart form bodies into lists of form variables and back.
    /// </summary>
    public static class FormContentParser
    {
        public static List<HttpFormVariable> ParseUrlEncodedContent(string content)
        {
            var list = new List<HttpFormVariable>();
            if (string.IsNullOrEmpty(content))
                return list;

            // Empty pieces from '&&' or a trailing '&' are dropped, and a pair without '=' gets an
            // empty value, so 'a=1&b' gives a=1 and b=''. Only the first '=' splits, so a value
            // may contain '='.
            foreach (var pair in content.Trim().Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = pair.IndexOf('=');
                string key = idx < 0 ? pair : pair.Substring(0, idx);
                string value = idx < 0 ? string.Empty : pair.Substring(idx + 1);
                list.Add(new HttpFormVariable
                {
                    Key = WebUtility.UrlDecode(key),
                    Value = WebUtility.UrlDecode(value)
                });
            }
            return list;
        }

        public static string GetStringFromUrlEncodedFormVariables(IEnumerable<HttpFormVariable> variables)
        {
            return string.Join("&", variables
                .Where(v => !string.IsNullOrEmpty(v.Key))
                .Select(v => WebUtility.UrlEncode(v.Key) + "=" + WebUtility.UrlEncode(v.Value ?? string.Empty)));
        }

        /// <summary>
        /// Reads a multipart body; the boundary is taken from its first line.
        /// </summary>
        public static List<HttpFormVariable> ParseMultipartContent(Stream stream, Encoding encoding)
        {
            string content = new StreamReader(stream, encoding ?? Encoding.UTF8).ReadToEnd();
            // A multipart body starts with '--' plus the boundary, so '--abc' gives boundary
            // 'abc'; any other first line yields an empty list.
            string firstLine = content.Split('\n')[0].Trim();
            if (!firstLine.StartsWith("--"))
                return new List<HttpFormVariable>();
            return ParseMultipartContent(content, firstLine.Substring(2));
        }

        public static List<HttpFormVariable> ParseMultipartContent(string content, string boundary)
        {
            var list = new List<HttpFormVariable>();
            if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(boundary))
                return list;

            // Splitting on '--boundary' leaves a leading piece before the first delimiter and a
            // piece starting with '--' after the closing one, and the checks below skip both.
            foreach (var part in content.Split("--" + boundary))
            {
                var section = part.TrimStart('\r', '\n');
                if (section.StartsWith("--") || string.IsNullOrWhiteSpace(section))
                    continue;

                // CRLF is tried before a bare LF, and separator holds the length of the blank-line
                // marker that was found, so the value starts right after it.
                int headerEnd = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int separator = 4;
                if (headerEnd < 0)
                {
                    headerEnd = section.IndexOf("\n\n", StringComparison.Ordinal);
                    separator = 2;
                }
                if (headerEnd < 0)
                    continue;

                string headers = section.Substring(0, headerEnd);
                string value = section.Substring(headerEnd + separator);
                // Only the one line break before the next delimiter is removed, so a value keeps
                // any trailing line breaks of its own.
                if (value.EndsWith("\r\n"))
                    value = value.Substring(0, value.Length - 2);
                else if (value.EndsWith("\n"))
                    value = value.Substring(0, value.Length - 1);

                const string nameMarker = "name=\"";
                int nameIdx = headers.IndexOf(nameMarker, StringComparison.OrdinalIgnoreCase);
                if (nameIdx < 0)
                    continue;
                nameIdx += nameMarker.Length;
                string name = headers.Substring(nameIdx, headers.IndexOf('"', nameIdx) - nameIdx);

                list.Add(new HttpFormVariable { Key = name, Value = value });
            }
            return list;
        }

        public static string GetStringFromMultipartFormVariables(IEnumerable<HttpFormVariable> variables, Encoding encoding, string boundary)
        {
            var sb = new StringBuilder();
            foreach (var v in variables.Where(v => !string.IsNullOrEmpty(v.Key)))
            {
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"").Append(v.Key).Append("\"\r\n\r\n");
                sb.Append(v.Value).Append("\r\n");
            }
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }
    }
}
