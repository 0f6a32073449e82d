/*
 * Converts between Visual Studio .http text and lists of HttpRequestData. ImportFromFile scans the
 * lines, putting leading @variables into the options' session variables and taking names from ###
 * titles or @name comments. It hands each raw request block to SessionParser.ParseRequest.
 * ToHttpFile goes the other way: it writes the variables first, then one ### titled section per
 * request through SessionParser.AppendRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WebSurge.Core;

namespace WebSurge.Core.Support
{
    /// <summary>
    /// Reads and writes Visual Studio .http files: @name = value variables, and requests
    /// separated by ### lines, each in raw HTTP form
    /// </summary>
    public class VisualStudioRestFileImporter
    {
        /// <summary>
        /// Imports the requests of an .http file, or of its text when httpText is given.
        /// The file's variables go into the options' session variables.
        /// </summary>
        public List<HttpRequestData> ImportFromFile(string fileName, string httpText, StressTesterConfiguration options)
        {
            // Text that is passed in wins; the file is read only when httpText is null.
            httpText ??= File.ReadAllText(fileName);
            var requests = new List<HttpRequestData>();

            var block = new StringBuilder();
            string name = null;
            bool inRequest = false;

            // Closes the current block. The block is named and kept only when parsing gives a
            // request, and the name and request state are reset either way, so a title never
            // carries over to the next block.
            void AddRequest()
            {
                var request = SessionParser.ParseRequest(block.ToString());
                if (request != null)
                {
                    request.Name = name ?? string.Empty;
                    requests.Add(request);
                }
                block.Clear();
                name = null;
                inRequest = false;
            }

            // Turning CRLF into LF first keeps stray \r characters out of the lines and out of the
            // rebuilt block.
            foreach (var line in httpText.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = line.Trim();
                // A ### line ends the previous request, and its text after the hashes names the
                // next one, so '### Login' gives 'Login'.
                if (trimmed.StartsWith("###"))
                {
                    AddRequest();
                    var title = trimmed.TrimStart('#').Trim();
                    name = string.IsNullOrEmpty(title) ? null : title;
                    continue;
                }
                // Until a request line appears, variables, comments and blank lines are consumed
                // here. Once inRequest is set, every line, including # lines and blanks, goes into
                // the block as written.
                if (!inRequest)
                {
                    if (trimmed.StartsWith("@") && trimmed.Contains('='))
                    {
                        int idx = trimmed.IndexOf('=');
                        // '@host = example' stores key 'host' with value 'example'; with no
                        // options the value is dropped.
                        options?.SessionVariables[trimmed.Substring(1, idx - 1).Trim()] = trimmed.Substring(idx + 1).Trim();
                        continue;
                    }
                    if (trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                    {
                        var comment = trimmed.TrimStart('#', '/').Trim();
                        if (comment.StartsWith("@name "))
                            name = comment.Substring(6).Trim();
                        continue;
                    }
                    if (trimmed.Length == 0)
                        continue;
                    inRequest = true;
                }
                block.Append(line + "\n");
            }
            // Flushes the final block, which has no ### line after it.
            AddRequest();
            return requests;
        }

        /// <summary>
        /// Writes the requests and the session variables as an .http file
        /// </summary>
        public void ToHttpFile(string fileName, List<HttpRequestData> requests, StressTesterConfiguration options)
        {
            var sb = new StringBuilder();
            if (options?.SessionVariables != null && options.SessionVariables.Count > 0)
            {
                foreach (var variable in options.SessionVariables)
                    sb.Append("@" + variable.Key + " = " + variable.Value + "\r\n");
                sb.Append("\r\n");
            }

            foreach (var request in requests)
            {
                sb.Append("### " + request.Name + "\r\n");
                var copy = HttpRequestData.Copy(request);
                // The URL is resolved against SiteBaseUrl on the object returned by Copy, not on
                // the listed request.
                copy.Url = StressTester.FixupUrl(request.Url, options?.SiteBaseUrl);
                SessionParser.AppendRequest(sb, copy);
            }
            File.WriteAllText(fileName, sb.ToString());
        }
    }
}
