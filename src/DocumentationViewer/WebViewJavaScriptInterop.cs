/*
 * Hosts an editor page in WebView2. When the DOM has loaded, the handler shows the browser and
 * calls the page's initializeinteropSimple with style information built from the app
 * configuration. It then pushes the initial text and language through the interop. AcePosition and
 * SelectionRange hold row and column coordinates.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Westwind.Utilities;
using Westwind.WebView.Wpf;


namespace WebSurge.DocumentationViewer
{
    public class DocumentationEditorWebViewHandler : WebViewHandler<DocumentationEditorJavaScriptInterop>
    {
        public string InitialLanguage { get; set; } = "markdown";
        /// <summary>
        /// The non-null default means the first DOM load always calls SetValue, with an empty
        /// string unless a value was assigned.
        /// </summary>
        public string InitialValue { set; get; } = "";

        public DocumentationEditorWebViewHandler(WebView2 webViewBrowser, object hostObject)
            : base(webViewBrowser, WebSurge.Core.wsApp.Constants.WebViewEnvironmentFolderName, hostObject)
        {
        }


        /// <summary>
        /// Implement this in a subclass to hookup your interop events
        /// </summary>
        protected override async void OnDomContentLoaded(object sender,
            CoreWebView2DOMContentLoadedEventArgs e)
        {
            // The browser is made visible only here, after DOM content has loaded.
            WebBrowser.Visibility = Visibility.Visible;

            var jsonStyleInfo = DocumentationEditorJavaScriptInterop.GetJsonStyleInfo(
                WebSurge.Core.wsApp.Configuration);
            // The style info is passed through JsInterop.Parameterize, and this script runs before
            // the value and language are set.
            string javaScript = "initializeinteropSimple(" + JsInterop.Parameterize(jsonStyleInfo) + ")";

            await WebBrowser.CoreWebView2.ExecuteScriptAsync(javaScript);

            // A null value means the first load has set the content already, so a later load
            // leaves the editor's content alone.
            await Dispatcher.CurrentDispatcher.InvokeAsync( async () =>
            {
                if (InitialValue != null)
                    await JsInterop.SetValue(InitialValue, 0, false);

                // avoid re-initializing as this could trigger a double reload
                InitialValue = null;

                // A null or empty language skips SetLanguage; any other value is lowercased, so
                // "Markdown" is sent as "markdown".
                if (!string.IsNullOrEmpty(InitialLanguage))
                {
                    await JsInterop.SetLanguage(InitialLanguage.ToLower());
                }

               
            });
        }
        
        /// <summary>
        /// Only the browser is released; the null-conditional call makes a second Dispose harmless.
        /// </summary>
        public override void Dispose()
        {
            WebBrowser?.Dispose();
            WebBrowser = null;
        }
    }

    [DebuggerDisplay("Row: {row},Col: {column}")]
    public class AcePosition
    {
        public int row { get; set; }
        public int column { get; set; }
    }

    /// <summary>
    /// StartRow and StartColumn give one end of a selection, EndRow and EndColumn the other.
    /// </summary>
    public class SelectionRange
    {
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
        public int EndRow { get; set; }
        public int EndColumn { get; set; }
    }
}
