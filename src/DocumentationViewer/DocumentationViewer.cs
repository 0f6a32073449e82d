using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Markdig;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Wpf;
using WebSurge.Core;

namespace WebSurge.DocumentationViewer
{
    /// <summary>
    /// Edits the session's notes, the Markdown file next to the session file (session.md),
    /// beside a preview of them rendered to HTML
    /// </summary>
    public class DocumentationViewer : MetroWindow
    {
        public DocumentationPreviewHandler PreviewHandler { get; }

        public DocumentationEditorWebViewHandler EditorHandler { get; }

        public WebView2 WebBrowser { get; } = new WebView2();

        public WebView2 EditorBrowser { get; } = new WebView2();

        /// <summary>The notes as last edited</summary>
        public string Markdown { get; set; }

        public static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder().UseAdvancedExtensions().UsePragmaLines().Build();

        public DocumentationViewer()
        {
            Title = "Session Notes";
            Width = 1000;
            Height = 700;
            Markdown = GetNotesFile() is string file && File.Exists(file) ? File.ReadAllText(file) : string.Empty;

            var saveButton = new Button { Content = "Save Notes", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
            saveButton.Click += (s, e) => SaveNotes();
            var panes = new UniformGrid { Columns = 2 };
            panes.Children.Add(EditorBrowser);
            panes.Children.Add(WebBrowser);
            var layout = new DockPanel();
            DockPanel.SetDock(saveButton, Dock.Top);
            layout.Children.Add(saveButton);
            layout.Children.Add(panes);
            Content = layout;

            PreviewHandler = new DocumentationPreviewHandler(WebBrowser);
            PreviewHandler.JsInterop.DocumentationViewer = this;
            EditorHandler = new DocumentationEditorWebViewHandler(EditorBrowser, new DocumentationEditorDotnetInterop(this)) { InitialValue = Markdown };
            WebBrowser.NavigationCompleted += async (s, e) => await UpdatePreview(Markdown, 0);
            Loaded += async (s, e) =>
            {
                await PreviewHandler.IsInitializedCompletionSource.Task;
                WebBrowser.Source = new Uri(Path.Combine(wsApp.ApplicationInstallDirectory, "Html", "DocumentationPreview.html"));
                await EditorHandler.IsInitializedCompletionSource.Task;
                EditorBrowser.Source = new Uri(Path.Combine(wsApp.ApplicationInstallDirectory, "Html", "DocumentationEditor.html"));
            };
        }

        /// <summary>
        /// The notes file of the open session, or null while the session has no file
        /// </summary>
        public static string GetNotesFile()
        {
            var fileName = AppModel.Current?.FileName;
            return string.IsNullOrEmpty(fileName) ? null : Path.ChangeExtension(fileName, ".md");
        }

        /// <summary>
        /// Renders the notes into the preview and scrolls it to the editor's line
        /// </summary>
        public async Task UpdatePreview(string markdown, int lineNo)
        {
            Markdown = markdown;
            await PreviewHandler.JsInterop.UpdateDocumentContent(Markdig.Markdown.ToHtml(markdown ?? string.Empty, Pipeline), lineNo);
        }

        public void SaveNotes()
        {
            var notesFile = GetNotesFile();
            if (notesFile == null)
            {
                MessageBox.Show(this, "Save the session to a file first: the notes are saved next to it.", "Session Notes");
                return;
            }
            File.WriteAllText(notesFile, Markdown);
            Title = "Session Notes - " + Path.GetFileName(notesFile);
        }
    }

    /// <summary>
    /// Host object of the editor page: the page hands each edit on to the preview
    /// </summary>
    [ComVisible(true)]
    public class DocumentationEditorDotnetInterop
    {
        private readonly DocumentationViewer _viewer;

        public DocumentationEditorDotnetInterop(DocumentationViewer viewer) => _viewer = viewer;

        public void UpdatePreview(string markdown, int lineNo) =>
            _viewer.Dispatcher.InvokeAsync(() => _viewer.UpdatePreview(markdown, lineNo));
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
