using System;

namespace WebSurge.Core
{
    /// <summary>
    /// Content type names and helpers for form bodies
    /// </summary>
    public static class ContentTypes
    {
        public const string UrlEncodedForm = "application/x-www-form-urlencoded";
        public const string MultipartForm = "multipart/form-data";
        public const string Json = "application/json";

        public static bool IsFormData(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;
            return contentType.StartsWith(UrlEncodedForm, StringComparison.OrdinalIgnoreCase) ||
                   contentType.StartsWith(MultipartForm, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the boundary of a multipart content type, with the leading dashes
        /// of a body separator when includeDashes is true.
        /// </summary>
        public static string GetContentBoundary(string contentType, bool includeDashes = false)
        {
            if (string.IsNullOrEmpty(contentType))
                return null;
            var idx = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;
            var boundary = contentType.Substring(idx + 9).Split(';')[0].Trim().Trim('"');
            return includeDashes ? "--" + boundary : boundary;
        }
    }
}
