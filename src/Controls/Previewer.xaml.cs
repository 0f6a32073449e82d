#nullable enable
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using WebSurge.Core;
using WebSurge.Windows;
using Westwind.Utilities;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace WebSurge.Controls
{
    /// <summary>
    /// Interaction logic for Previewer.xaml
    /// </summary>
    public partial class Previewer : UserControl
    {
        public string? Url { get; set; }

        public string? HttpVersion { get; set; }

        public string? HtmlPagePath { get; set; }


        public HttpRequestData? RequestToRender { get; set; }

        public RequestCallbackInterop JsCallbacks { get; set; } = new RequestCallbackInterop();

        public PreviewerWebViewHandler? WebViewHandler { get; set; }

        
        public AppModel AppModel { get; set; }

        public Action? WebViewInitialized { get; set; }

        /// <summary>
        /// Flag set to true when the WebView2 instance has finished initializing.
        /// </summary>
        public bool IsWebViewInitialized { get; set; }

        /// <summary>
        /// Indicates that this previewer has been rendered into the SavedRequestWindow.
        /// </summary>
        public bool IsSavedRequestWindow { get; set; } = false;

        public Previewer()
        {
            InitializeComponent();
            Loaded += Previewer_Loaded;
        }

        private void Previewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Only once loaded is the control in its window's visual tree.
            var parentWindow = WindowUtilities.FindAncestor<Window>(this);
            IsSavedRequestWindow = parentWindow is SavedRequestWindow;
            AppModel = AppModel.Current;
            this.DataContext = this;

            if (WebViewHandler == null)
            {
                WebViewHandler = new PreviewerWebViewHandler(AppModel.Current.Window, this);
            }
        }
    }

    /// <summary>
    /// Instance that is returned to the browser when
    /// a link was clicked as part of the HTML document
    /// </summary>
    public class RequestCallbackInterop
    {

        /// <summary>
        /// This always returns "OK", even on an empty url or a failure. Errors are only shown on
        /// the status bar.
        /// </summary>
        public string NavigateLink(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "OK";

            try
            {
                // Fixup runs before opening, so relative links from the page can resolve against
                // the site.
                url = AppModel.Current.StressTester.FixupUrl(url);
                Westwind.Utilities.ShellUtils.OpenUrl(url);
                
            }
            catch (Exception ex)
            {
                AppModel.Current.Window.Statusbar.ShowStatusError($"Couldn't navigate Url: {ex.Message}");
            }

            return "OK";
        }

        /// <summary>
        /// Run a new request based on the content and headers
        /// </summary>
        /// <returns></returns>
        public Task RunRequest()
        {
            // The command runs synchronously. The task returned is already complete.
            AppModel.Current.Commands.Session.TestRequestCommand.Execute(null);

            return Task.CompletedTask;
        }

        /// <summary>
        /// When rawRequest is true, unformatted text is returned. When isResponse is true, the text
        /// comes from ActiveResult instead of ActiveRequest.
        /// </summary>
        public string GetContent(bool rawRequest, bool isResponse)
        {

            if (!isResponse)
            { 
                if (rawRequest)
                    return AppModel.Current.ActiveRequest.RequestContent;

                return AppModel.Current.ActiveRequest.GetFormattedContent(
                            AppModel.Current.ActiveRequest.RequestContent,
                            AppModel.Current.ActiveRequest.GetSimplifiedContentType(AppModel.Current.ActiveRequest.RequestContentType));
            }
            else
            {
                if (rawRequest)
                    return AppModel.Current.ActiveResult.ResponseContent?.Trim();

                return AppModel.Current.ActiveResult.GetFormattedContent(AppModel.Current.ActiveResult.ResponseContent?.Trim(),
                    AppModel.Current.ActiveResult.GetSimplifiedContentType());
            }
        }


        public void UpdateFromEditor(string content, string documentId, bool isResult = false)
        {
            // A first "ERROR: " line from the editor, up to its newline, is removed before the
            // content is stored.
            if (!string.IsNullOrEmpty(content) && content.StartsWith("ERROR: "))
            {
                var errorMessage = StringUtils.ExtractString(content, "ERROR: ", "\n");
                if (!string.IsNullOrEmpty(errorMessage))
                    content = content.Substring(content.IndexOf('\n') + 1);
            }

            var request = AppModel.Current.ActiveRequest;

            // Url and HttpVerb are checked with separate ifs, not else-if. Only one documentId
            // matches anyway, so the order doesn't matter.
            if (documentId == "Url")
            {
                if (string.IsNullOrEmpty(content))
                    request.Url = string.Empty;
                else
                {
                    request.Url = content;
                    if(!string.IsNullOrEmpty(AppModel.Current.StressTester.Options.SiteBaseUrl))
                        request.Url = request.Url.Replace(AppModel.Current.StressTester.Options.SiteBaseUrl, string.Empty);
                }

            }
            if (documentId == "HttpVerb")
            {
                // An empty verb returns early and leaves the request unchanged.
                if (string.IsNullOrEmpty(content))
                    return; // shouldn't happen but we've seen mistry HTTP verbs with empty values
                else
                    request.HttpVerb = content;
            }
            if (documentId == "RequestHeaders")
            {
                // the request line and the Host and Content-Length lines that the preview shows
                // aren't headers of the request, unless the user changed them
                var shownOnly = StringUtils.GetLines(request.ToRequestHttpHeader(true, true, true, null))
                    .Except(StringUtils.GetLines(request.HeadersAsEditText)).ToList();
                content = string.Join("\n", StringUtils.GetLines(content).Where(line => !shownOnly.Contains(line)));
                request.ParseHttpHeaders(content);
            }
            else if (documentId == "RequestContent")
            {
                var contentType = request.GetSimplifiedContentType(request.RequestContentType);

                // if posted from a result window
                // we need to convert urlencoded content
                if (contentType == "urlencoded" && content.Trim().Contains("\n"))
                {
                    var lines = StringUtils.GetLines(content);  // from html editor

                    var sb = new StringBuilder();
                    foreach (var line in lines)
                    {
                        // The line splits at its first "=", and the value keeps any later ones.
                        // Values are url-encoded, so "name=a b" becomes "name=a+b".
                        var parts = line.Split("=", 2);
                        if (parts.Length == 0)
                            continue;

                        // A line without "=" becomes "key=" with an empty value.
                        if (parts.Length == 1)
                            sb.Append(parts[0] + "=");
                        else
                            sb.Append(parts[0] + "=" + WebUtility.UrlEncode(parts[1]));

                        sb.Append("&");
                    }

                    // Removes the trailing "&" left by the loop, so "a=1\nb=2" ends up as
                    // "a=1&b=2".
                    if (sb.Length > 0)
                        sb.Length--;

                    content = sb.ToString();
                }

                // Content is trimmed on save. Null content stays null.
                AppModel.Current.ActiveRequest.RequestContent = content?.Trim();
            }
        }

        public void OnRequestHeaderContextMenu(string id = "PreviewRequestHeaders")
        {
            var editor = AppModel.Current.Window.RequestEditor;
            // Only the header and content editors open the context menu. The default id does
            // nothing.
            if (id == "RequestHeaders" || id == "RequestContent")
                editor.OnContextMenuOpeningFromBrowser(editor.TextHeaders, null);
        }

    }
}
