using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Westwind.Utilities;
using Westwind.Wpf.Statusbar;
using WebSurge.Core;
using WebSurge.Windows;
using static WebSurge.Core.wsApp;

namespace WebSurge.Controls;

public class PreviewerWebViewHandler
{
    /// <summary>
    /// False from navigation start until DOMContentLoaded; while false, zoom changes are reverted
    /// to ZoomLevel instead of being recorded.
    /// </summary>
    private bool CaptureZoom = false;

    // Note: this instance has to be shared, otherwise all kinds of
    //       weird shutdown/hang/crash behaviors.
    private WebView2 WebBrowser { get; set; }
    
    public MainWindow Window { get; set; }
    public Previewer Previewer { get; set; }
    public AppModel Model { get; set; }

    private string HtmlPagePath { get; set; }

    private RequestCallbackInterop Callbacks { get; set; }

    public bool IsInitialized { get; set; }

    public bool IsLoaded { get; set; }
    /// <summary>
    /// Completed once EnsureCoreWebView2Async finishes; NavigateAsync awaits it, so navigations
    /// requested earlier wait until CoreWebView2 exists.
    /// </summary>
    protected TaskCompletionSource IsInitializedCompletionSource { get; set; } = new TaskCompletionSource();

    private bool IsReadOnly
    {
        get
        {
            // Recomputed on each access by walking up the visual tree from the browser; true only
            // when the host window is a SavedRequestWindow.
            var window = WebSurge.Windows.WindowUtilities.FindAncestor<Window>(WebBrowser);
            if (window is SavedRequestWindow)
                return true;

            return false;
        }
    }

    public double ZoomLevel { get; set; } = 1.0;
    
    
    public PreviewerWebViewHandler(MainWindow window, Previewer previewer)
    {
        Window = window;
        Previewer = previewer;
        Model = window.Model;
        WebBrowser = Previewer.WebBrowser;
        // The control's default background takes the main window's background color, which shows
        // until the page paints.
        WebBrowser.DefaultBackgroundColor = WebSurge.Windows.WindowUtilities.BrushToColor(Model.Window.Background);
        
        // The lowercased application theme name is appended as the preview URL's query string.
        Previewer.Url = "https://previewhost.example/Request.html?" + wsApp.Configuration.ApplicationTheme.ToString().ToLower();
        // Initialization is started on the browser's dispatcher and not awaited; FireAndForget
        // receives any exception it throws.
        WebBrowser.Dispatcher.Invoke(() =>
        {
            AsyncUtils.FireAndForget(InitializeAsync());
        });
    }
    

    private async Task InitializeAsync()
    {
        // Returns early when the Previewer's WebView has already been initialized, so setup and
        // event subscriptions are not repeated.
        if (Previewer.IsWebViewInitialized)
            return;

        // A null browser folder selects the installed WebView2 runtime; user data goes to the
        // folder named in the app constants.
        var webView2Environment = await CoreWebView2Environment.CreateAsync(null,
            wsApp.Constants.WebViewEnvironmentFolderName);

        await WebBrowser.EnsureCoreWebView2Async(webView2Environment);

        // Releases pending NavigateAsync calls, before the event handlers, host mappings and
        // script object below are attached.
        IsInitializedCompletionSource.TrySetResult();
        IsInitialized = true;
        // Must come after EnsureCoreWebView2Async, because CaptureZoomFactor subscribes to
        // CoreWebView2.DOMContentLoaded.
        CaptureZoomFactor();

        WebBrowser.NavigationStarting += WebBrowser_NavigationStarting;
        WebBrowser.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;

        HtmlPagePath = "Html";

        // Files in the Html folder are served under a virtual host name, so Previewer.Url loads
        // local pages; the second mapping does the same for the local app folder.
        WebBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "previewhost.example",
            HtmlPagePath, CoreWebView2HostResourceAccessKind.Allow);

        WebBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "previewlocal.example",
            wsApp.Configuration.LocalAppFolder, CoreWebView2HostResourceAccessKind.Allow);

        Callbacks = new RequestCallbackInterop();
        // Page script reaches Callbacks as the host object named websurge.
        WebBrowser.CoreWebView2.AddHostObjectToScript("websurge", Callbacks);

        Previewer.WebViewInitialized?.Invoke();
        Previewer.IsWebViewInitialized = true;

        // Start HTML initialization for preview - activated by calling UpdatePreview
        Navigate(Previewer.Url);
    }

    private async void WebBrowser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        CaptureZoom = false;

        var url = e.Uri.ToString();
        if (url.StartsWith("app://"))
        {
            // Set first: the navigation reads it as soon as this handler returns or first awaits.
            e.Cancel = true;

            string host = url.Replace("app://", "").Split('/')[0];

            // In a saved-request window, actions apply to the request being rendered, not the main
            // window's active request.
            var request = AppModel.Current.ActiveRequest;
            if (IsReadOnly)
                request = Previewer?.RequestToRender;
            
            if (host == "test")
            {
                void RunTestRequest()
                {
                    Model.Commands.Session.TestRequestCommand.Execute(request);
                    // Brings the main window to the foreground after the test command runs.
                    Model.Window.Dispatcher.Invoke(() => Model.Window.Activate());
                }

                RunTestRequest();
            }

            if (host == "copyrequest" && request != null)
                Model.Commands.Session.CopyRequestToClipboardCommand.Execute(request);
            if (host == "pasterequest" && request != null)
                Model.Commands.Session.ImportSingleRequestFromClipboardCommand.Execute(request);

            if (host == "printrequest")
            {
                string mode = null;
                if (IsReadOnly)
                    mode = "SavedRequestViewer";

                // A null mode is the main-window print; saved-request windows pass their own mode
                // string.
                Model.Commands.Session.PrintRequestCommand.Execute(mode);
            }

            if (host == "opennotes")
                Model.Commands.Session.ShowDocumentationViewerCommand.Execute();

            if (host == "openandsavefile")
            {
                // Retrieve/decode content from Url 
                if (Model.ActiveResult == null || Model.ActiveResult.ResponseContent == null)
                {
                    Model.Window.Statusbar.ShowStatusError("Can't save or display result data based on content type.");
                    return;
                }

                // Response text containing ";base64," is decoded from an embedded data string into
                // bytes and a content type, after stripping "b64_"; other text is UTF-8 encoded
                // and keeps the response's content type.
                var result = Model.ActiveResult;
                (byte[] Content, string ContentType) byteContent = (null, null);

                // decode base64 images returned
                if (result.ResponseContent.Contains(";base64,"))
                    byteContent =
                        HtmlUtils.EmbeddedBase64ToBinary(result.ResponseContent.Replace("b64_", ""));
                else
                {
                    byteContent.Content = Encoding.UTF8.GetBytes(result.ResponseContent);
                    byteContent.ContentType = result.ResponseContentType;
                }                

                // The selected entry is put before the "All files" filter; a content type not
                // listed leaves it null, so only "All files" is offered.
                string filter = null;
                if (byteContent.ContentType.StartsWith("application/json"))
                    filter = "JSON files (*.json)|*.json|";
                else if (byteContent.ContentType.StartsWith("text/xml") ||
                         byteContent.ContentType.StartsWith("application/xml"))
                    filter = "HTML Files (*.xml)|*.xml|";
                else if (byteContent.ContentType.StartsWith("text/html"))
                    filter = "HTML Files (*.html)|*.html|";
                else if (byteContent.ContentType ==
                         "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                    filter = "Excel Files (*.xslx)|*.xlsx|";
                else if (byteContent.ContentType == "application/msword" ||
                         byteContent.ContentType ==
                         "application/vnd.openxmlformats-officedocument.wordprocessing.document")
                    filter = "Excel Files (*.docx)|*.docx|";
                else if (byteContent.ContentType.StartsWith("text/csv"))
                    filter = "Csv Files (*.csv)|*.csv|";
                else if (byteContent.ContentType == "application/pdf")
                    filter = "Pdf Files (*.pdf)|*.pdf|";
                else if (byteContent.ContentType == "image/png")
                    filter = "Png Image Files (*.png)|*.png|";
                else if (byteContent.ContentType == "image/jpg")
                    filter = "Jpg Image Files (*.jpg)|*.jpg|";
                else if (byteContent.ContentType == "audio/mp3")
                    filter = "MP3 Audio Files (*.mp3)|*.mp3|";
                else if (byteContent.ContentType == "video/mp4")
                    filter = "MP4 Video Files (*.mp4)|*.mp4|";

                // The default file name comes from the filename= part of Content-Disposition, else
                // from the request URL after the slash that LastIndexOfNth finds.
                string filename = string.Empty;
                var contentDisp = result.GetResponseHeader("Content-Disposition");
                if (!string.IsNullOrEmpty(contentDisp))
                    filename = StringUtils.ExtractString(contentDisp, "filename=", "xxxx");
                else
                {
                    // Get most of the filename from the URL
                    int at = result.Url
                        .LastIndexOfNth("/", 1, StringComparison.CurrentCulture);
                    if (at >= -1)
                        filename = result.Url.Substring(at + 1);
                }

                // The dialog is queued on the window's dispatcher at Background priority, and
                // Task.Yield defers it further, after the navigation has been cancelled.
                await Model.Window.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Yield();

                    // CheckFileExists is off so new names can be typed; with OverwritePrompt off,
                    // an existing file is replaced without asking.
                    var sd = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = filter + "All files (*.*)|*.*",
                        FilterIndex = 1,
                        CheckFileExists = false,
                        OverwritePrompt = false,
                        CheckPathExists = true,
                        InitialDirectory = Model.Configuration.LastFolderPath,
                        FileName = filename,
                        RestoreDirectory = true
                    };
                    var result = sd.ShowDialog();

                    // ShowDialog returns a nullable bool; cancelling gives false and nothing is
                    // written.
                    if (result.Value)
                    {
                        File.WriteAllBytes(sd.FileName, byteContent.Content);
                        ShellUtils.OpenFileInExplorer(sd.FileName);
                        // The chosen folder becomes the initial directory for the next save.
                        Model.Configuration.LastFolderPath = Path.GetDirectoryName(sd.FileName);
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Marks the page loaded, re-enables zoom capture, and pushes request data only when the loaded
    /// page is Request.html.
    /// </summary>
    private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        IsLoaded = true;
        CaptureZoom = true; // now allow capture of zoom

        var windowSource = WebBrowser.Source?.ToString();
        if (windowSource?.Contains("Request.html") == true)
            UpdatePreviewInternal();
    }

    /// <summary>
    /// Stores the request; if the URL equals the current source, the page is refreshed (bypassing
    /// cache when it has not finished loading), otherwise navigated to. Either way DOMContentLoaded
    /// then renders the stored request.
    /// </summary>
    public void UpdatePreview(HttpRequestData request, string url = null, bool noActivate = false)
    {
        if (string.IsNullOrEmpty(url))
            url = Previewer.Url;

        if (string.IsNullOrEmpty(url))
            return;
        
        Previewer.RequestToRender = request;

        // The URL must be absolute, since new Uri throws on a relative string.
        var currUrl = new Uri(url);
        if (WebBrowser.CoreWebView2 != null && currUrl.Equals(WebBrowser.Source))
        {
            Refresh(!IsLoaded);
        }
        else
            Navigate(url);

        // Make sure the browser tab is visible
        if (!noActivate)
            Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestPreview;
    }

    /// <summary>
    /// Updates the document with new content
    /// </summary>
    public void UpdatePreviewInternal()
    {
        // Nothing is sent to the page until a request has been set.
        if (Previewer.RequestToRender == null)
            return;
        
        var request = Previewer.RequestToRender;

        PreviewerModel model = PreviewerModel.InitializeFromRequest(request, Model.StressTester.Options, Model.ActiveRequest);

        model.IsReadOnly = IsReadOnly;
        // Read-only views are always shown in result mode.
        if (model.IsReadOnly)
            model.IsResult = true;

        string json = model.ToJson();

        // The shared editor configuration's HTML theme is overwritten with the current app theme
        // before it is serialized.
        wsApp.Configuration.Editor.HtmlTheme = wsApp.Configuration.ApplicationTheme.ToString().ToLower();
        string editorConfigJson = wsApp.Configuration.Editor.ToJson();

        // Both JSON strings are inlined as literal arguments of page.initializeInterop.
        string script = $"page.initializeInterop({json},{editorConfigJson})";
        // Not awaited, so script errors surface only through FireAndForget.
        AsyncUtils.FireAndForget(WebBrowser.ExecuteScriptAsync(script));
    }

    public void PrintRequest()
    {
        AsyncUtils.FireAndForget(WebBrowser.ExecuteScriptAsync("window.print()"));
    }

    public void ShowProcessingHeader()
    {
        string script = "page.showProcessingHeader()";
        AsyncUtils.FireAndForget(WebBrowser.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// Loads the main page into the HTML control and pass optionally
    /// query string parameters for mode (Code, Markdown, etc.)
    /// </summary>
    /// <param name="url">Name of the HTML page to display. Loads from Html folder of app.</param>
    /// <param name="forceRefresh"></param>
    public virtual async Task NavigateAsync(string url, bool forceRefresh = false)
    {
        if (string.IsNullOrEmpty(url))
            return;

        // Waits for WebView2 initialization; without it, setting Source could race with the
        // environment setup.
        await IsInitializedCompletionSource.Task;

        // Next nav is always loaded
        IsLoaded = false;

        if (forceRefresh)
        {
            // Going to about:blank first forces a full reload even when the URL equals the current
            // source.
            WebBrowser.Source = new Uri( "about:blank");
            WebBrowser.Dispatcher.Invoke(() => WebBrowser.Source = new Uri(url));
        }
        else
            WebBrowser.Source = new Uri(url);
    }

    /// <summary>
    /// Synchronous navigate request
    /// </summary>
    /// <param name="url"></param>
    /// <param name="forceRefresh"></param>
    public void Navigate(string url, bool forceRefresh = false)
    {
        AsyncUtils.FireAndForget(NavigateAsync(url, forceRefresh));
    }

    /// <summary>
    /// Refreshes the currently loaded document
    /// </summary>
    /// <param name="noCache"></param>
    public void Refresh(bool noCache = false)
    {
        // Cleared so the next DOMContentLoaded marks the page loaded again.
        IsLoaded = false;
        if (noCache)
        {
            // The current source is saved before blanking, then navigated to again; a null or
            // empty source leaves the browser on about:blank.
            var url = WebBrowser.Source;
            WebBrowser.Source = new Uri("about:blank");
            if (!String.IsNullOrEmpty(url?.ToString()))
                WebBrowser.Dispatcher.Invoke(() => WebBrowser.Source = new Uri(url.ToString()));
        }
        else
            WebBrowser.Reload();
    }

    /// <summary>
    /// On every document load record the zoom level and remember it.
    /// Ensures the zoom level sticks between page refreshes
    /// </summary>
    private void CaptureZoomFactor()
    {
#pragma warning disable CS0618 // Type or member is obsolete
        // Example: after load the user zooms to 1.25 and ZoomLevel becomes 1.25; if the zoom
        // changes to 1.0 during the next load, it is set back to 1.25.
        WebBrowser.ZoomFactorChanged += (s, e) =>
        {
            if (!CaptureZoom)
                WebBrowser.ZoomFactor = ZoomLevel;
            else
                ZoomLevel = WebBrowser.ZoomFactor;
        };
        // These extra subscriptions flip the same flag as the handlers attached in
        // InitializeAsync.
        WebBrowser.NavigationStarting += (sender, e) => { CaptureZoom = false; };
        WebBrowser.CoreWebView2.DOMContentLoaded += (s, e) => { CaptureZoom = true; };
#pragma warning restore CS0618 // Type or member is obsolete
    }
}
