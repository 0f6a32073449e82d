/*
 * Flattens an HttpRequestData into the strings and flags that the previewer displays, and ToJson
 * serializes them for injection into the previewer. InitializeFromRequest builds the model: it
 * formats headers and bodies through the request's own helpers, turns times and lengths into
 * display text, and decides which parts may be edited. A separate static helper maps a raw content
 * type to the previewer's short type names.
 */
#nullable enable
using System;
using WebSurge.Core;
using Westwind.Utilities;

namespace WebSurge.Controls
{
    public class PreviewerModel
    {
        public string RequestHttpProtocolVersion { get; set; }

        public string RequestHeaders { get; set; }


        public string RequestContent { get; set; }


        public string ResponseHeaders { get; set; }

        public string ResponseContent { get; set; }

        public string ResponseContentType { get; set; }

        public string StatusCode { get; set; }

        public string StatusDescription { get; set; }

        /// <summary>
        /// The Response Length *formatted* for display.
        /// Use ResponseRawContentLength for the length in bytes as
        /// the raw value.
        /// </summary>
        public string ResponseLength { get; set; }

        public long ResponseRawContentLength { get; set; }

        public bool StatusWarning { get; set; }

        public string ErrorMessage { get; set; }

        public string TimeTakenMs { get; set; }

        public string TimeToFirstByteMs { get; set; }

        public string HttpVerb { get; set; } = "GET";

        public string Url { get; set; } = string.Empty;

        public bool IsResult { get; set; }

        public bool CanEditUrl { get; set; }

        public bool CanEditHeaders { get; set; }

        public bool CanEditContent { get; set; }

        public string ResponseHttpProtocolVersion { get; set; } = "1.1";

        public string RequestContentType { get; set; } = "json";

        /// <summary>
        /// When true the request can't be edited.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// activeRequest is the editable request that a result belongs to; for a result with no
        /// active request, all three edit flags stay false.
        /// </summary>
        public static PreviewerModel InitializeFromRequest(HttpRequestData request, StressTesterConfiguration options, HttpRequestData activeRequest)
        {
            var model = new PreviewerModel();

            model.Url = request.Url;
            // The arguments are isPretty, useRawUrl and allHeaders. They give the request line
            // without a protocol version, the URL as entered, and Host and Content-Length lines
            // when those aren't stored headers; trailing line breaks are trimmed.
            model.RequestHeaders = request.ToRequestHttpHeader(true, true, true, null)?.TrimEnd();
            model.RequestHttpProtocolVersion = options.HttpProtocolVersion;
            model.ResponseHttpProtocolVersion = request.HttpProtocolVersion;
            // The simplified type chooses the formatter. For example, "application/json;
            // charset=utf-8" becomes "json", so the body is pretty-printed; content that doesn't
            // parse is shown unchanged.
            model.RequestContentType = request.GetSimplifiedContentType(request.RequestContentType);
            model.HttpVerb = request.HttpVerb;
            model.RequestContent = request.GetFormattedContent(request.GetRequestContentAsString(), model.RequestContentType);

            model.ResponseHeaders = request.ResponseHeaders?.TrimEnd();
            // The lowercase header name still matches, because GetResponseHeader compares names
            // case-insensitively; with no header, the null argument makes GetSimplifiedContentType
            // fall back to ResponseContentType.
            model.ResponseContentType = request.GetSimplifiedContentType(request.GetResponseHeader("content-type"));
            model.ResponseContent = request.GetFormattedContent(request.GetResponseContentAsString(),
                    model.ResponseContentType);

            model.StatusCode = request.StatusCode;
            model.StatusDescription = request.StatusDescription;

            // Codes are compared to "400" as strings: "404" and "500" set the warning, while "200"
            // and "302" don't. With no status code, the warning stays false.
            if (!string.IsNullOrEmpty(model.StatusCode))
                model.StatusWarning = request.StatusCode.CompareTo("400") > -1;

            model.ErrorMessage = request.ErrorMessage;
            model.IsResult = request.IsResult;

            // The "n0" format rounds to whole numbers with the current culture's group separators;
            // for example, 1234.6 shows as "1,235ms" in an English culture.
            model.TimeTakenMs = request.TimeTakenMs.ToString("n0") + "ms";
            model.TimeToFirstByteMs = request.TimeToFirstByteMs.ToString("n0") + "ms";
                       
            // A zero-length response leaves ResponseLength null and ResponseRawContentLength at 0.
            if (request.ResponseLength > 0)
            {
                model.ResponseLength = request.ResponseLength.ToString("n0") + " bytes";
                model.ResponseRawContentLength = request.ResponseLength;
            }


            if (!model.IsResult && !model.IsReadOnly)
            {
                model.CanEditUrl = true;
                model.CanEditContent = true;
                model.CanEditHeaders = true;
            }
            else if (model.IsResult && activeRequest != null)
            {
                // A field of a result is editable only where the active request's URL, body and
                // header text contain no "{{" template marker; a null body disables content
                // editing.
                model.CanEditUrl = activeRequest != null && !activeRequest.Url.Contains("{{");
                model.CanEditContent = activeRequest.RequestContent != null && !activeRequest.RequestContent.Contains("{{");

                var textHeaders = activeRequest.HeadersAsEditText;
                model.CanEditHeaders = textHeaders != null && !textHeaders.Contains("{{");

            }
            return model;
        }

        /// <summary>
        /// Serializes this model to JSON for
        /// injecting into the Previewer
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            return JsonSerializationUtils.Serialize(this, false, true, false);
        }

        /// <summary>
        /// Parameters after the first ";" are dropped before matching, so "application/json;
        /// charset=utf-8" gives "json" and "text/html" gives "html". Matching is case-sensitive,
        /// and a type with no match, such as "application/zip", is returned as it is; null or empty
        /// input gives "text".
        /// </summary>
        public static string xGetSimpleContentTypeString(string? contentType)
        {
            string resultType = "text";

            if (string.IsNullOrEmpty(contentType))
                return resultType;

            int at = contentType.IndexOf(";", StringComparison.Ordinal);
            // The check is at > 0, so a value that begins with ";" is kept whole and falls through
            // to be returned unchanged.
            if (at > 0)
                contentType = contentType.Substring(0, at);

            if (contentType.StartsWith("application/json"))
                resultType = "json";
            else if (contentType == "application/pdf")
                resultType = "pdf";
            else if (contentType.StartsWith("text/html"))
                resultType = "html";
            else if (contentType.StartsWith("text/xml"))
                resultType = "xml";
            else if (contentType == "text/css")
                resultType = "css";
            else if (contentType =="text/csv")
                resultType = "csv";
            else if (contentType == "text/javascript")
                resultType = "javascript";
            else if (contentType == "text/plain")
                resultType = "text";
            else if (contentType == "application/xml")
                resultType = "xml";
            else if (contentType == "application/x-www-form-urlencoded")
                resultType = "urlencoded";
            else if (contentType == "image/jpeg" || contentType == "image/png" || contentType == "image/gif")
                resultType = "image";
            else if (contentType == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                resultType = "excel";
            else if (contentType == "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
                resultType = "word";
            else
                resultType = contentType;

            return resultType;
        }
    }
}
