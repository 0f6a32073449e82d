/*
 * Connects a WebView2 preview control to its JavaScript page. The handler builds on the shared
 * WebView environment folder and passes an empty, COM-visible .NET bridge object to the base
 * handler. The JavaScript interop class forwards document updates and scroll requests to page
 * functions through the base Invoke, on the target object named at construction.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Westwind.WebView.Wpf;

namespace WebSurge.DocumentationViewer
{
    /// <summary>
    /// Raw HTML viewer in a WebView Control
    /// </summary>
    public class DocumentationPreviewHandler : WebViewHandler<DocumentationPreviewJavaScriptInterop>
    {

        /// <summary>
        /// The bridge object is created here, so each handler gets its own
        /// DocumentationPreviewDotnetInterop instance.
        /// </summary>
        public DocumentationPreviewHandler(WebView2 webBrowser)
            : base(webBrowser, WebSurge.Core.wsApp.Constants.WebViewEnvironmentFolderName, new DocumentationPreviewDotnetInterop())
        {
        }
    }

    
    public class DocumentationPreviewJavaScriptInterop : BaseJavaScriptInterop
    {
        public DocumentationViewer DocumentationViewer { get; set; }


        /// <summary>
        /// baseInvocationTarget names the JavaScript object whose functions Invoke calls; the
        /// default "window" targets global page functions.
        /// </summary>
        public DocumentationPreviewJavaScriptInterop(WebView2 webBrowser, string baseInvocationTarget = "window")
            : base(webBrowser, baseInvocationTarget)
        {
        }

        public async Task UpdateDocumentContent(string html, int lineNo)
        {
            await Invoke("updateDocumentContent", html, lineNo);
        }


        /// <summary>
        /// Every argument, defaults included, is passed by position, so this order must match the
        /// parameter order of the page's scrollToPragmaLine.
        /// </summary>
        public async Task ScrollToPragmaLine(int editorLineNumber = -1,
            string headerId = null,
            bool updateCodeBlocks = true,
            bool noScrollTimeout = false,
            bool noScrollTopAdjustment = false)
        {
            await Invoke("scrollToPragmaLine", editorLineNumber, headerId, updateCodeBlocks, noScrollTimeout, noScrollTopAdjustment);
        }

    }

    /// <summary>
    /// Simple bridge object for the dotnet interop.
    /// Make sure this object is COM visible
    /// </summary>
    [ComVisible(true)]
    public class DocumentationPreviewDotnetInterop
    {
    }
}
