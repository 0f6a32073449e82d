/*
 * Hosts a WebView2 that shows the test results page and pushes report data into it as JSON through
 * page script calls. On first load the handler maps the install folder's Html directory to a
 * virtual host and loads TestResults.html. Updates wait on a task that completes at the first
 * DOMContentLoaded, so data sent before the page is ready is rendered once it is.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using WebSurge.Core;
using Westwind.Utilities;

namespace WebSurge.Controls;

/// <summary>
/// Shows the report of the last load test in Html/TestResults.html
/// </summary>
public class ResultsViewer : UserControl
{
    public WebView2 WebBrowser { get; } = new WebView2();

    public ResultsViewerWebViewHandler WebViewHandler { get; }

    public ResultsViewer()
    {
        Content = WebBrowser;
        WebViewHandler = new ResultsViewerWebViewHandler(WebBrowser);
    }
}

public class ResultsViewerWebViewHandler
{
    private readonly WebView2 _webBrowser;
    private readonly TaskCompletionSource<bool> _loaded = new TaskCompletionSource<bool>();
    private TestResultView _report;
    private List<RequestsPerSecondResult> _requestsPerSecond = new List<RequestsPerSecondResult>();

    public ResultsViewerWebViewHandler(WebView2 webBrowser)
    {
        _webBrowser = webBrowser;
        _webBrowser.Loaded += async (s, e) =>
        {
            // Loaded fires again whenever the control re-enters the visual tree; an existing
            // CoreWebView2 means setup has already run.
            if (_webBrowser.CoreWebView2 != null)
                return;
            // the environment that App set up for the application's folder
            var environment = await Westwind.WebView.Wpf.CachedWebViewEnvironment.Current.GetEnvironmentAsync();
            await _webBrowser.EnsureCoreWebView2Async(environment);
            _webBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping("resultshost.example",
                Path.Combine(wsApp.ApplicationInstallDirectory, "Html"), CoreWebView2HostResourceAccessKind.Allow);
            _webBrowser.CoreWebView2.DOMContentLoaded += (o, a) => _loaded.TrySetResult(true);
            // The theme travels as the query string, so Themes.Dark gives '?dark'.
            _webBrowser.Source = new System.Uri("https://resultshost.example/TestResults.html?" +
                                                wsApp.Configuration.ApplicationTheme.ToString().ToLower());
        };
    }

    /// <summary>
    /// Shows the report and the requests per second
    /// </summary>
    public void UpdatePreview(TestResultView report, List<RequestsPerSecondResult> requestsPerSecond)
    {
        _report = report;
        // A null list becomes an empty one, so the page gets [] and not null.
        _requestsPerSecond = requestsPerSecond ?? new List<RequestsPerSecondResult>();
        AsyncUtils.FireAndForget(RenderAsync("page.showReport(" + JsonConvert.SerializeObject(_report) + ")"));
        UpdateRequestsPerSecond();
    }

    public void UpdateRequestsPerSecond()
    {
        AsyncUtils.FireAndForget(RenderAsync("page.showRequestsPerSecond(" + JsonConvert.SerializeObject(_requestsPerSecond) + ")"));
    }

    private async Task RenderAsync(string script)
    {
        await _loaded.Task;
        // The script is run through the browser's dispatcher, because WebView2 calls must be made
        // on its UI thread.
        await _webBrowser.Dispatcher.InvokeAsync(() => _webBrowser.ExecuteScriptAsync(script));
    }
}
