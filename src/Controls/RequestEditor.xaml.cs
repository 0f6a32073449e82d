/*
 * Code-behind for the request editor control. On Loaded it creates the RequestEditorModel, wires
 * context menus for the headers, body and forms editor, loads a request and sets the data context.
 * Its handlers keep the Content-Type header in line with the body and HTTP verb, reparse headers
 * as they are typed, open the URL on double click, refresh request grouping and jump to the
 * session base URL field. RequestEditorCommands creates a TestSingleRequestCommand whose
 * can-execute check returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using WebSurge.Controls.ContextMenus;
using WebSurge.Core;
using WebSurge.Utilities;
using WebSurge.Windows;
using Westwind.Utilities;
using Clipboard = System.Windows.Clipboard;
using Westwind.Utilities.Configuration;

namespace WebSurge.Controls
{
    /// <summary>
    /// Interaction logic for RequestEditor.xaml
    /// </summary>
    public partial class RequestEditor : UserControl
    {
        /// <summary>
        /// Null until the Loaded event runs, so handlers that read Model depend on the control
        /// having loaded.
        /// </summary>
        public RequestEditorModel Model { get; set; }
        public bool IsSavedRequestWindow { get; set; } = false;
        
        
        public RequestEditor()
        {            
            InitializeComponent();

            Loaded += RequestEditor_Loaded;
        }

        private void RequestEditor_Loaded(object sender, RoutedEventArgs e)
        {
            Model = new RequestEditorModel(this);
            
            // context menus
            TextHeaders.ContextMenuOpening += OnContextMenuOpening;
            TextContent.ContextMenuOpening += OnContextMenuOpening;
            FormsEditorControl.ContextMenuOpening += OnContextMenuOpening;

            // always at least have an empty request            
            SetRequest();

            // Set after SetRequest, so bindings first see a model that already holds a request.
            DataContext = Model;
        }

        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A new menu is built on each opening, for the control that raised the event.
            var menu = new RequestEditorContextMenu(this, sender as Control);
            menu.ShowContextMenu();
        }

        public void OnContextMenuOpeningFromBrowser(object sender, ContextMenuEventArgs e)
        {
            // Same menu as OnContextMenuOpening, with the extra flag set to true for openings from
            // the browser.
            var menu = new RequestEditorContextMenu(this, sender as Control, true);
            menu.ShowContextMenu();
        }
        
        /// <summary>
        /// Make sure that if nothing else no request is always loaded
        /// </summary>
        /// <param name="request"></param>
        public void SetRequest(HttpRequestData request = null)
        {
            // Fallback order: the argument, then the app's active request, then a new empty
            // request, so Model.Request is never null afterwards.
            if (request == null)
                request = Model.AppModel.ActiveRequest;

            if (request == null)
                request = new HttpRequestData();
            
            Model.Request = request;
            // Non-form content types hide the form editor; the form editor gets the request only
            // when it is already visible.
            if (!ContentTypes.IsFormData(Model.Request.RequestContentType))
                Model.IsFormContentEditorVisible = false;
            else if (Model.IsFormContentEditorVisible)
            {
                FormsEditorControl.Model.Request = request;
            }

            // Raised even when the value is unchanged, so the binding re-reads visibility for the
            // new request.
            Model.OnPropertyChanged(nameof(Model.IsFormContentEditorVisible));            
        }
        
        #region Event Handlers
        
        private void TextHeaders_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Header changes require an immediate parse so revisions to Headers update the model
            // Other edits have a delay
            string text = TextHeaders.Text;
            Model.Request.ParseHttpHeaders(text, false);
        }

        private void TextContent_LostFocus(object sender, RoutedEventArgs e)
        {
            // Guesses a Content-Type only for a non-empty body with no such header, e.g. "{...}"
            // gives application/json and "<a/>" gives text/xml.
            if (string.IsNullOrEmpty(TextContent.Text) || Model.Request.HeaderExists("Content-Type"))
                return;

            var text = TextContent.Text.Trim();
            if (text.StartsWith("{"))
                Model.Request.AddHeader("Content-Type", "application/json");
            if (text.StartsWith("<") && text.EndsWith(">"))
                Model.Request.AddHeader("Content-Type", "text/xml");

            // Raised so the header text box shows the added header.
            Model.Request.OnPropertyChanged("HeadersAsEditText");
        }


        private void TextUrl_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var url = TextUrl.Text?.Trim();
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                ShellUtils.OpenUrl(url);
            }
            catch
            {
                // Any failure to open the URL is reported in the status bar instead of being
                // thrown.
                Model.Window.Statusbar.ShowStatusError("Couldn't open Url: " + url);
            }
                
        }

        
        private void ComboHttpVerbs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var verb = Model.Request?.HttpVerb;
            if (string.IsNullOrEmpty(verb))
                return;

            HttpRequestHeader contentTypeHeader = Model.Request.GetRequestHeader("Content-Type");

            // Example: switching to GET removes Content-Type; switching to POST with none adds
            // application/json, and an existing header is kept.
            if (verb != "POST" && verb != "PUT")
            {
                if (contentTypeHeader != null)
                    Model.Request.Headers.Remove(contentTypeHeader);
            }
            else
            {
                if (contentTypeHeader == null)
                    Model.Request.AddHeader("Content-Type", "application/json");
            }

            Model.Request.OnPropertyChanged("HeadersAsEditText");
        }


        private void TextGroup_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty group name is normalized to null before the request list regroups.
            if (Model.Request.Group == String.Empty)
                Model.Request.Group = null;

            Model.Window.SessionRequestList.Model.GroupRefresh();
        }

        private void TextSiteBaseUrl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // activate session property sheet
            MetroTabItem propertiesView = Model.Window.TabSessionProperties;
            Model.Window.SidebarContainerTabs.SelectedItem = propertiesView;

            // focus the base URL textbox - it's a combo box
            if (propertiesView.Content is StressTesterPropertyList control)
            {
                // Background priority lets the tab switch finish its pending work first, so the
                // combo box exists in the visual tree when searched.
                Dispatcher.Invoke(() =>
                {
                    var comboBox = WindowUtilities.FindVisualChild<ComboBox>(control);
                    comboBox?.Focus();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        #endregion
    }

    public class RequestEditorCommands 
    {
        public RequestEditorCommands()
        {
            TestSingleRequest();
        }

        public CommandBase TestSingleRequestCommand { get; set; }

        private void TestSingleRequest()
        {                     
            // The execute action does nothing and can-execute always returns true.
            TestSingleRequestCommand = new CommandBase((parameter, command) =>
            {                                                              
            },
            (p,c) => true) {  };
        }
    }
}
