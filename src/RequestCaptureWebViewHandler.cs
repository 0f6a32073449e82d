/*
 * Turns pages browsed in the capture window's WebView2 control into recorded HTTP requests. The
 * constructor takes the model and browser from the window and starts initialization without
 * waiting for it. Initialization creates the WebView2 environment, maps a virtual host to the
 * install's Html folder and loads the start page. The first navigation installs resource filters
 * and the WebResourceRequested handler. While Model.Capturing is true, each matching request
 * becomes an HttpRequestData that is added to Model.CapturedRequests and appended as text to the
 * window. Filters are removed with the values saved when they were added, so callers clear them
 * before adding filters built from changed model settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Markdig.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WebSurge.Core;
using WebSurge.Core.Utilities;
using Westwind.Utilities;
using Timer = System.Threading.Timer;

namespace WebSurge;

public class RequestCaptureWebViewHandler
{
    /// <summary>
    /// True while resource filters and the WebResourceRequested handler are installed.
    /// NavigationStarting uses it to install them only once, and clearing does nothing while it is
    /// false.
    /// </summary>
    private bool filtersEnabled = false;

    private WebView2 WebBrowser { get; set; }
    public RequestCaptureWindow Window { get; set; }
    public RequestCaptureModel Model { get; set; }

    // last filter configuration for clearing so we can detect changes
    private string lastDomainFilter = "*";

    /// <summary>
    /// Saved together with lastDomainFilter so that clearing removes the same contexts that were
    /// added (Fetch, XmlHttpRequest and Document, or All), even after Model.OnlyCaptureDocuments
    /// has changed.
    /// </summary>
    private bool lastOnlyCaptureDocuments = true;

    /// <summary>
    /// Reads window.Model and window.WebBrowser, so the window must set its Model before it creates
    /// this handler.
    /// </summary>
    public RequestCaptureWebViewHandler(RequestCaptureWindow window)
    {
        Window = window;
        Model = window.Model;
        WebBrowser = window.WebBrowser;
        WebBrowser.Visibility = Visibility.Visible;

        // Initialize web view so we can intercept content      
        WebBrowser.Dispatcher.Invoke(() =>
        {
            // Initialization is not awaited, so the constructor returns before CoreWebView2
            // exists; EnableFilters checks for that null.
            InitializeAsync().FireAndForget();
        });
    }


    private async Task InitializeAsync()
    {
        // EnsureCoreWebView2Async must finish before CoreWebView2 is used below for events and
        // host mapping.
        var env = await CoreWebView2Environment.CreateAsync(null, wsApp.Constants.WebViewEnvironmentFolderName, null);  
        await WebBrowser.EnsureCoreWebView2Async(env);

        // Starting html document

        string htmlPath = Path.Combine(wsApp.ApplicationInstallDirectory, "Html");

        // set up navigation events & filters
        WebBrowser.CoreWebView2.NavigationStarting += (sender, e) =>
        {
            // Filters are installed on the first navigation, when CoreWebView2 is known to exist.
            // Later navigations skip this while filtersEnabled stays true.
            if (!filtersEnabled)
            {
                EnableFilters();
            }
            
            // Keeps the model's URL in step with the browser, including links followed inside the
            // page.
            Window.Model.ActiveUrl = e.Uri;
        };

        // Requests to the host websurge.app are served from files in htmlPath.
        WebBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "websurge.app", htmlPath,
            CoreWebView2HostResourceAccessKind.Allow);

        // load the initial start page
        Navigate(wsApp.Urls.CaptureDefaultPage);
    }
    
    private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Filters stay installed when capturing is switched off; this check alone decides whether
        // a request is recorded.
        if (!Model.Capturing)
            return;
        
        var requestData = new HttpRequestData();

        // process the request URL
        requestData.Url = e.Request.Uri?.ToString();

        // Copy the original headers to the new request object
        foreach (var originalHeader in e.Request.Headers)
        {
            if (string.IsNullOrEmpty(originalHeader.Value))
                continue;
            // Client hint headers are dropped. The match is case-sensitive, so only names starting
            // with lower-case "sec-ch" are skipped.
            if (originalHeader.Key.StartsWith("sec-ch"))
                continue;

            requestData.AddHeader(originalHeader.Key, originalHeader.Value);
        }

        // make sure we capture the method
        requestData.HttpVerb = e.Request.Method;

        // Multipart is detected from the recorded Content-Type without regard to case, e.g.
        // "multipart/form-data; boundary=----x".
        bool isMultiPart = false;
        var contentType = requestData.GetRequestHeaderValue("Content-Type");
        if (!string.IsNullOrEmpty(contentType) &&
                contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            isMultiPart = true;
        }

        // process POST Buffer
        string requestContent = null;
        // Requests without a body leave RequestContent unset.
        if (e.Request.Content != null)
        {
            using (var stream = new MemoryStream())
            {
                e.Request.Content.CopyTo(stream);
                // Rewinds the copied stream so the parser or decoder reads it from the start.
                stream.Position = 0;

                if (isMultiPart)
                {
                    var vars = FormContentParser.ParseMultipartContent(stream, null);
                    // Re-serializes the parts as text with the browser's boundary, which the
                    // recorded Content-Type header names.
                    requestContent =
                        FormContentParser.GetStringFromMultipartFormVariables(vars, null, ContentTypes.GetContentBoundary(contentType));
                }      
                else
                {
                    // Non-multipart bodies are always decoded as UTF-8, whatever charset the
                    // request declares.
                    requestContent = Encoding.UTF8.GetString(stream.ToArray());
                }
            }

            requestData.RequestContent = requestContent;
        }

        // This list is what the window saves; the text box below only displays it.
        Window.Model.CapturedRequests.Add(requestData);

        Window.TextCapturedRequests.Text +=
            requestData.ToRequestHttpHeader(isPretty: false, useRawUrl: false, allHeaders: false) +
            "\r\n------------------------------------------------------------------\r\n\n";
        Window.TextCapturedRequests.ScrollToEnd();
    }

    public void Navigate(string url)
    {
        Navigate(url, false);
    }

    /// <summary>
    /// With forceRefresh false this only sets Source. Setting the same Source again would not
    /// reload the page, so a forced refresh first goes to about:blank and then to the target URL.
    /// </summary>
    public void Navigate(string url, bool forceRefresh)
    {
        if (forceRefresh)
        {
            // cannot refresh existing address so navigate to nothing first
            WebBrowser.Source = new Uri("about:blank");

            WebBrowser.Dispatcher.Invoke(() =>
            {
                return WebBrowser.Source = new Uri(url);
            });
        }
        else
        {
            WebBrowser.Source = new Uri(url);
        }
    }


    /// <summary>
    /// Reloads the current page by forcing a navigation to the browser's current Source.
    /// </summary>
    public void Refresh(bool noCache)
    {
        Navigate(WebBrowser.Source.ToString(), true);
    }


    /// <summary>
    /// With clearFilters false, adds filters for Model.DomainFilter (Fetch, XmlHttpRequest and
    /// Document when OnlyCaptureDocuments, otherwise All), subscribes the handler and saves the
    /// values used. With clearFilters true, removes filters using the saved values and
    /// unsubscribes.
    /// </summary>
    public void EnableFilters(bool clearFilters = false)
    {
        // Before initialization has finished this does nothing; the NavigationStarting hook
        // installs the filters later.
        if (WebBrowser.CoreWebView2 == null)
        {
            // not yet initialized
            return;
        }

        if (!clearFilters)
        {
            filtersEnabled = true;

            if (Model.OnlyCaptureDocuments)
            {
                WebBrowser.CoreWebView2?.AddWebResourceRequestedFilter(Model.DomainFilter,
                    CoreWebView2WebResourceContext.Fetch);
                WebBrowser.CoreWebView2?.AddWebResourceRequestedFilter(Model.DomainFilter,
                    CoreWebView2WebResourceContext.XmlHttpRequest);
                WebBrowser.CoreWebView2?.AddWebResourceRequestedFilter(Model.DomainFilter,
                    CoreWebView2WebResourceContext.Document);
            }
            else
            {
                WebBrowser.CoreWebView2?.AddWebResourceRequestedFilter(Model.DomainFilter,
                    CoreWebView2WebResourceContext.All);
            }

            // The adding branch subscribes the handler each time it runs, and the clearing branch
            // removes it.
            WebBrowser.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            // Saved so a later clear removes exactly these filters, e.g. "*" after DomainFilter
            // has been changed to a new pattern.
            lastDomainFilter = Model.DomainFilter;
            lastOnlyCaptureDocuments = Model.OnlyCaptureDocuments;
        }
        else
        {
            // only remove filters if they were actually actively set
            if (!filtersEnabled)
                return;

            if (lastOnlyCaptureDocuments)
            {
                WebBrowser.CoreWebView2?.RemoveWebResourceRequestedFilter(lastDomainFilter,
                    CoreWebView2WebResourceContext.Fetch);
                WebBrowser.CoreWebView2?.RemoveWebResourceRequestedFilter(lastDomainFilter,
                    CoreWebView2WebResourceContext.XmlHttpRequest);
                WebBrowser.CoreWebView2?.RemoveWebResourceRequestedFilter(lastDomainFilter,
                    CoreWebView2WebResourceContext.Document);
            }
            else
            {
                WebBrowser.CoreWebView2?.RemoveWebResourceRequestedFilter(lastDomainFilter,
                    CoreWebView2WebResourceContext.All);
            }

            WebBrowser.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;
            filtersEnabled = false;
        }
    }
}
