using System.IO;
using System.Windows;
using Markdig;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Wpf;
using WebSurge.Core;

namespace WebSurge.DocumentationViewer
{
    /// <summary>
    /// Shows the session's notes: the Markdown file next to the session file (session.md),
    /// rendered to HTML
    /// </summary>
    public class DocumentationViewer : MetroWindow
    {
        public DocumentationPreviewHandler PreviewHandler { get; }

        public WebView2 WebBrowser { get; } = new WebView2();

        public DocumentationViewer()
        {
            Title = "Session Notes";
            Width = 800;
            Height = 700;
            Content = WebBrowser;

            PreviewHandler = new DocumentationPreviewHandler(WebBrowser);
            PreviewHandler.JsInterop.DocumentationViewer = this;
            Loaded += async (s, e) =>
            {
                await PreviewHandler.IsInitializedCompletionSource.Task;
                WebBrowser.NavigateToString("<html><body style=\"font-family: sans-serif\">" + GetNotesHtml() + "</body></html>");
            };
        }

        /// <summary>
        /// The notes of the open session as HTML
        /// </summary>
        public static string GetNotesHtml()
        {
            var fileName = AppModel.Current?.FileName;
            var notesFile = string.IsNullOrEmpty(fileName) ? null : Path.ChangeExtension(fileName, ".md");
            if (notesFile == null || !File.Exists(notesFile))
                return "<p>No notes: save a Markdown file next to the session file, with the same name and a .md extension.</p>";
            return Markdown.ToHtml(File.ReadAllText(notesFile));
        }
    }

    /// <summary>
    /// Calls into the documentation editor page
    /// </summary>
    public class DocumentationEditorJavaScriptInterop : Westwind.WebView.Wpf.BaseJavaScriptInterop
    {
        public DocumentationEditorJavaScriptInterop(WebView2 webBrowser, string baseInvocationTarget = "window")
            : base(webBrowser, baseInvocationTarget)
        {
        }

        public System.Threading.Tasks.Task SetValue(string value, int position = 0, bool keepUndo = false) =>
            Invoke("setvalue", value, position, keepUndo);

        public System.Threading.Tasks.Task SetLanguage(string language) => Invoke("setlanguage", language);

        /// <summary>The editor settings that the page's editor is styled with</summary>
        public static object GetJsonStyleInfo(WebSurgeConfiguration configuration) => new
        {
            theme = configuration.Editor.HtmlTheme,
            fontSize = configuration.Editor.FontSize,
            font = configuration.Editor.Font
        };
    }
}
