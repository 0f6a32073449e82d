// Stand-in for Westwind.WebView.Wpf: hosts a WebView2 control with a shared environment folder,
// a .NET host object for script, and a JavaScript interop that calls script functions.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace Westwind.WebView.Wpf
{
    /// <summary>
    /// The WebView2 environment that all handlers share
    /// </summary>
    public class CachedWebViewEnvironment
    {
        public static CachedWebViewEnvironment Current { get; } = new CachedWebViewEnvironment();

        public string EnvironmentFolderName { get; set; }

        private Task<CoreWebView2Environment> _environment;

        public Task<CoreWebView2Environment> GetEnvironmentAsync(string folderName = null) =>
            _environment ??= CoreWebView2Environment.CreateAsync(null, folderName ?? EnvironmentFolderName);
    }

    public static class WebViewUtilities
    {
        /// <summary>
        /// The installed WebView2 runtime version, or the SDK's own version when sdkVersion is true.
        /// Null when no runtime is installed.
        /// </summary>
        public static string GetWebViewRuntimeVersion(bool sdkVersion = false)
        {
            if (sdkVersion)
                return typeof(CoreWebView2Environment).Assembly.GetName().Version?.ToString();
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Calls functions of the page's script
    /// </summary>
    public class BaseJavaScriptInterop
    {
        public WebView2 WebBrowser { get; }

        /// <summary>The object that script functions are called on, such as "window"</summary>
        public string BaseInvocationTarget { get; }

        public BaseJavaScriptInterop(WebView2 webBrowser, string baseInvocationTarget = "window")
        {
            WebBrowser = webBrowser;
            BaseInvocationTarget = baseInvocationTarget;
        }

        /// <summary>A value as a JavaScript literal</summary>
        public string Parameterize(object value) => JsonConvert.SerializeObject(value);

        /// <summary>Calls the script function with the parameters and returns its result as JSON</summary>
        public Task<string> Invoke(string functionName, params object[] parameters)
        {
            var script = BaseInvocationTarget + "." + functionName + "(" +
                         string.Join(",", (parameters ?? Array.Empty<object>()).Select(Parameterize)) + ")";
            return WebBrowser.ExecuteScriptAsync(script);
        }
    }

    /// <summary>
    /// Initializes a WebView2 control, exposes a host object to its script as window.chrome.webview.hostObjects.dotnet
    /// and creates the JavaScript interop
    /// </summary>
    public class WebViewHandler<TJavaScriptInterop> : IDisposable
        where TJavaScriptInterop : BaseJavaScriptInterop
    {
        public WebView2 WebBrowser { get; set; }

        public TJavaScriptInterop JsInterop { get; set; }

        public object HostObject { get; set; }

        public string EnvironmentFolderName { get; set; }

        public TaskCompletionSource<bool> IsInitializedCompletionSource { get; } = new TaskCompletionSource<bool>();

        public WebViewHandler(WebView2 webBrowser, string environmentFolderName = null, object hostObject = null)
        {
            WebBrowser = webBrowser;
            HostObject = hostObject;
            EnvironmentFolderName = environmentFolderName;
            JsInterop = (TJavaScriptInterop) Activator.CreateInstance(typeof(TJavaScriptInterop), webBrowser, "window");
            _ = InitializeAsync();
        }

        protected virtual async Task InitializeAsync()
        {
            var folder = EnvironmentFolderName ?? CachedWebViewEnvironment.Current.EnvironmentFolderName ??
                         Path.Combine(Path.GetTempPath(), "WebView2");
            var environment = await CachedWebViewEnvironment.Current.GetEnvironmentAsync(folder);
            await WebBrowser.EnsureCoreWebView2Async(environment);
            if (HostObject != null)
                WebBrowser.CoreWebView2.AddHostObjectToScript("dotnet", HostObject);
            WebBrowser.CoreWebView2.DOMContentLoaded += OnDomContentLoaded;
            IsInitializedCompletionSource.TrySetResult(true);
        }

        protected virtual void OnDomContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
        }

        public virtual void Dispose()
        {
            WebBrowser?.Dispose();
            WebBrowser = null;
        }
    }
}
