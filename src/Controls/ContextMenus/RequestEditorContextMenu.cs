/*
 * Builds and shows a WPF context menu for the request editor's text, forms and HTML areas, with
 * the items chosen by which control was clicked and by the view flags. The constructor captures
 * the editor, its model and the request, and creates InsertHeaderCommand before any menu is built.
 * ShowContextMenu empties the shared ContextMenu, refills it, and calls Show to open it on the
 * source control. Each header item sends a "value|headerName" string to InsertHeaderCommand. That
 * command updates or adds the header on the captured request, raises change notifications so the
 * bindings refresh, copies the header to the app's active request when that is a different object,
 * and re-renders the HTML preview when needed.
 */
using System;
using System.Windows.Controls;
using WebSurge.Core;
using WebSurge.Utilities;
using WebSurge.Windows;
using System.Windows;
using System.Linq;

namespace WebSurge.Controls.ContextMenus
{
    /// <summary>
    /// Create one instance for a source control and call ShowContextMenu each time the menu should
    /// appear; the same ContextMenu object is emptied and refilled on each call rather than
    /// replaced.
    /// </summary>
    public class RequestEditorContextMenu
    {

        /// <summary>
        /// The request editor instance of this 
        /// context menu
        /// </summary>
        RequestEditor Editor;

        /// <summary>
        /// The viewmodel for include configuration data
        /// </summary>
        RequestEditorModel Model;

        /// <summary>
        /// The Request configuration (full request object) that
        /// we're editing
        /// </summary>
        HttpRequestData Request;

        /// <summary>
        /// The source control
        /// </summary>
        Control SourceControl;

        /// <summary>
        /// Whether the underlying the control is an HTML render area
        /// </summary>
        bool IsHtmlView;

        /// <summary>
        /// The context menu displayed
        /// </summary>
        System.Windows.Controls.ContextMenu ContextMenu = new System.Windows.Controls.ContextMenu();


        /// <summary>
        /// Determines whether this context menu is for a saved request viewer
        /// vs an editable request panel
        /// </summary>
        public bool IsSavedRequestViewer { get; }

        /// <summary>
        /// Creates the context menu for the request editor.
        /// Call ShowContextMenu() to build and display the menu.
        /// </summary>
        /// <param name="editor">The request editor the menu belongs to</param>
        /// <param name="sourceControl">The control the menu is displayed on</param>
        /// <param name="isHtmlView">Whether the source control is an HTML render area</param>
        /// <param name="isSavedRequestViewer">Whether the menu is for a saved request viewer</param>
        public RequestEditorContextMenu(RequestEditor editor, System.Windows.Controls.Control sourceControl, bool isHtmlView = false, bool isSavedRequestViewer = false)
        {
            // Request is read once here from Editor.Model.Request, so header inserts always act on
            // the request that was current when this menu was constructed, even if the model later
            // holds a different one.
            IsSavedRequestViewer = isSavedRequestViewer;
            IsHtmlView = isHtmlView;
            Editor = editor;
            SourceControl = sourceControl;
            Model = Editor.Model;
            Request = Editor.Model.Request;

            // The insert command must exist before ShowContextMenu runs, because every header menu
            // item stores InsertHeaderCommand as its Command when it is built; if it were still
            // null, those items would have no command to execute.
            Command_InsertHeader();
        }

        /// <summary>
        /// Clears the Context menu by rebuilding it
        /// </summary>
        public void ClearMenu()
        {
            // The null branch creates a fresh menu and attaches the Closed handler to it;
            // otherwise the existing menu is kept and only its items are removed, so the object
            // already assigned to the source control stays valid.
            if (ContextMenu == null)
            {
                ContextMenu = new System.Windows.Controls.ContextMenu();
                ContextMenu.Closed += ContextMenu_Closed;
            }
            else
                ContextMenu?.Items.Clear();
        }

        /// <summary>
        /// Closing the menu clears its items, so the next ShowContextMenu call starts from an empty
        /// item list.
        /// </summary>
        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            ContextMenu.IsOpen = false;
            ClearMenu();
        }

        /// <summary>
        /// Displays the context menu
        /// </summary>
        public void Show()
        {
            // A menu with no items is never opened. Assigning it to SourceControl.ContextMenu ties
            // it to the clicked control, and focusing the first item lets the keyboard access keys
            // work straight away.
            if (ContextMenu != null && ContextMenu.Items.Count > 0)
            {
                ContextMenu.Focus();
                ContextMenu.IsOpen = true;
                SourceControl.ContextMenu = ContextMenu;

                // When the menu was built by ShowContextMenu, item 0 is always the "Run Request"
                // MenuItem, so this cast gets a MenuItem to focus.
                var menuItem = ContextMenu.Items[0] as MenuItem;
                menuItem.Focus();
            }
        }

        /// <summary>
        /// Shows a context menu
        /// </summary>
        public void ShowContextMenu()
        {
            // m refers to the same menu object as the ContextMenu field; ClearMenu empties it
            // before the rebuild, so items from an earlier call do not pile up.
            var m = ContextMenu;
            var app = AppModel.Current;
            var cmds = app.Commands;

            ClearMenu();

            var menuItem = new MenuItem
            {
                Header = "_Run Request",
                Command = AppModel.Current.Commands.Session.TestRequestCommand,
                InputGestureText = "alt-r"
            };
            m.Items.Add(menuItem);

            // Printing is offered only over the HTML render area. The parameter
            // "SavedRequestViewer" tells the print command which view it was started from;
            // otherwise an empty string is passed.
            if (IsHtmlView)
            {
                menuItem = new MenuItem
                {
                    Header = "Print Request",
                    Command = Model.AppModel.Commands.Session.PrintRequestCommand,
                    CommandParameter = IsSavedRequestViewer ? "SavedRequestViewer" : "",
                    InputGestureText = "ctrl-p"
                };
                m.Items.Add(menuItem);
            }

            m.Items.Add(new Separator());

            menuItem = new MenuItem
            {
                Header = "_Copy Request to Clipboard",
                Command = cmds.Session.CopyRequestToClipboardCommand
            };
            m.Items.Add(menuItem);

            menuItem = new MenuItem
            {
                Header = "_Paste Request from Clipboard",
                Command = cmds.Session.ImportRequestsFromClipboardCommand
            };
            m.Items.Add(menuItem);

            m.Items.Add(new Separator());
            menuItem = new MenuItem
            {
                Header = "Toggle Act_ive",
                Command = cmds.Session.ToggleActiveCommand,
                InputGestureText = "alt-i"
            };
            m.Items.Add(menuItem);

            // This is a reference comparison against the editor's header text box, so all the
            // header-insertion submenus below appear only when the menu was opened on that box.
            if (SourceControl == Editor.TextHeaders)
            {

                MenuItem submenu = null;

                m.Items.Add(new Separator());

                // Content Types appear only for POST or PUT requests that have no Content-Type
                // header yet, with the name matched without regard to case. For example, a PUT
                // that already carries "content-type: text/plain" gets no Content Types submenu,
                // while a POST with no such header gets it.
                if ((Request.HttpVerb == "POST" || Request.HttpVerb == "PUT") &&
                    !Request.Headers.Any(hd => hd.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
                {
                    var contenttypeMenu = new MenuItem
                    {
                        Header = "Content Types"
                    };
                    m.Items.Add(contenttypeMenu);

                    // Each CommandParameter is "value|headerName"; InsertHeaderCommand splits it
                    // at '|', so here the value is "application/json" and the header is
                    // Content-Type.
                    submenu = new MenuItem
                    {
                        Header = "Json",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/json|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "Xml",
                        Command = InsertHeaderCommand,
                        CommandParameter = "text/xml|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    contenttypeMenu.Items.Add(new Separator());

                    submenu = new MenuItem
                    {
                        Header = "Urlencoded Form",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/x-www-form-urlencoded|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    // Only this value has a boundary parameter appended by InsertHeaderCommand
                    // before it is stored; the menu item itself passes the bare media type.
                    submenu = new MenuItem
                    {
                        Header = "Multi-part Form (file uploads)",
                        Command = InsertHeaderCommand,
                        CommandParameter = "multipart/form-data|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    // *** IMAGES

                    contenttypeMenu.Items.Add(new Separator());

                    submenu = new MenuItem
                    {
                        Header = "Jpeg Image",
                        Command = InsertHeaderCommand,
                        CommandParameter = "image/jpeg|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "Png Image",
                        Command = InsertHeaderCommand,
                        CommandParameter = "image/png|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "Gif Image",
                        Command = InsertHeaderCommand,
                        CommandParameter = "image/gif|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    contenttypeMenu.Items.Add(new Separator());

                    submenu = new MenuItem
                    {
                        Header = "Pdf",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/pdf|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "Zip",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/zip|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "7zip",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/x-7z-compressed|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                    submenu = new MenuItem
                    {
                        Header = "application/octet-stream",
                        Command = InsertHeaderCommand,
                        CommandParameter = "application/octet-stream|Content-Type"
                    };
                    contenttypeMenu.Items.Add(submenu);

                }

                // Accept Headers
                var acceptMenu = new MenuItem()
                {
                    Header = "Accept Types"
                };
                m.Items.Add(acceptMenu);

                submenu = new MenuItem
                {
                    Header = "Json",
                    Command = InsertHeaderCommand,
                    CommandParameter = "application/json|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "Xml",
                    Command = InsertHeaderCommand,
                    CommandParameter = "text/xml|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "Html",
                    Command = InsertHeaderCommand,
                    CommandParameter = "text/html|Accept"
                };
                acceptMenu.Items.Add(submenu);

                // The value holds commas, semicolons and q-weights but no '|', so the split still
                // yields exactly the full Accept string and the header name "Accept".
                submenu = new MenuItem
                {
                    Header = "Html (Chromium default)",
                    Command = InsertHeaderCommand,
                    CommandParameter = "text/html,application/xhtml+xml,application/xml;q=0.9,image/webp,image/apng,*/*;q=0.8,application/signed-exchange;v=b3;q=0.9|Accept"
                };
                acceptMenu.Items.Add(submenu);


                // Images
                acceptMenu.Items.Add(new Separator());

                submenu = new MenuItem
                {
                    Header = "Jpeg Image",
                    Command = InsertHeaderCommand,
                    CommandParameter = "image/jpeg|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "Png Image",
                    Command = InsertHeaderCommand,
                    CommandParameter = "image/png|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "Gif Image",
                    Command = InsertHeaderCommand,
                    CommandParameter = "image/gif|Accept"
                };
                acceptMenu.Items.Add(submenu);

                // Downloads
                acceptMenu.Items.Add(new Separator());

                submenu = new MenuItem
                {
                    Header = "Pdf",
                    Command = InsertHeaderCommand,
                    CommandParameter = "application/pdf|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "Zip",
                    Command = InsertHeaderCommand,
                    CommandParameter = "application/zip|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "7zip",
                    Command = InsertHeaderCommand,
                    CommandParameter = "application/x-7z-compressed|Accept"
                };
                acceptMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "application/octet-stream",
                    Command = InsertHeaderCommand,
                    CommandParameter = "application/octet-stream|Accept"
                };
                acceptMenu.Items.Add(submenu);

                // Accept Encoding
                var acceptEncMenu = new MenuItem
                {
                    Header = "Accept Encoding"
                };
                m.Items.Add(acceptEncMenu);
                // The encoding list is sent as one value. For example, "gzip, deflate,
                // br|Accept-Encoding" sets Accept-Encoding to "gzip, deflate, br".
                submenu = new MenuItem
                {
                    Header = "gzip, deflate, br",
                    Command = InsertHeaderCommand,
                    CommandParameter = "gzip, deflate, br|Accept-Encoding"
                };
                acceptEncMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "gzip, deflate",
                    Command = InsertHeaderCommand,
                    CommandParameter = "gzip, deflate|Accept-Encoding"
                };
                acceptEncMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "gzip",
                    Command = InsertHeaderCommand,
                    CommandParameter = "gzip|Accept-Encoding"
                };
                acceptEncMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "deflate",
                    Command = InsertHeaderCommand,
                    CommandParameter = "deflate|Accept-Encoding"
                };
                acceptEncMenu.Items.Add(submenu);


                // Authorization
                var authMenu = new MenuItem
                {
                    Header = "WebSurge Bearer Token"
                };
                m.Items.Add(authMenu);

                // The value keeps its trailing space, so the header becomes "Bearer " and the user
                // only has to type the token after it.
                submenu = new MenuItem
                {
                    Header = "Empty Bearer Token",
                    Command = InsertHeaderCommand,
                    CommandParameter = "Bearer |Authorization"
                };
                authMenu.Items.Add(submenu);

                // These WebSurge headers are inserted with the literal value "<tokenName>", which
                // the user then edits in the header text.
                submenu = new MenuItem
                {
                    Header = "WebSurge-Request-CaptureAndSetAuthorizationBearerTokenFromJson",
                    Command = InsertHeaderCommand,
                    CommandParameter = "<tokenName>|WebSurge-Request-CaptureAndSetAuthorizationBearerTokenFromJson"
                };
                authMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "WebSurge-Request-CaptureJsonToken",
                    Command = InsertHeaderCommand,
                    CommandParameter = "<tokenName>|WebSurge-Request-CaptureJsonToken"
                };
                authMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "WebSurge-Request-InjectJsonBearerToken",
                    Command = InsertHeaderCommand,
                    CommandParameter = "<tokenName>|WebSurge-Request-InjectJsonBearerToken"
                };
                authMenu.Items.Add(submenu);

                var tokenMenu = new MenuItem
                {
                    Header = "WebSurge Json Token Capture"
                };
                m.Items.Add(tokenMenu);

                submenu = new MenuItem
                {
                    Header = "WebSurge-Request-CaptureJsonToken",
                    Command = InsertHeaderCommand,
                    CommandParameter = "<tokenName>|WebSurge-Request-CaptureJsonToken"
                };
                tokenMenu.Items.Add(submenu);

                submenu = new MenuItem
                {
                    Header = "WebSurge-Request-InjectJsonToken",
                    Command = InsertHeaderCommand,
                    CommandParameter = "<tokenName>|WebSurge-Request-InjectJsonToken"
                };
                tokenMenu.Items.Add(submenu);



                // Unlike the other entries, this item has no Command; its Click handler opens a
                // dialog and then calls InsertHeaderCommand directly.
                var basicAuthMenu = new MenuItem
                {
                    Header = "Basic Authentication"
                };
                m.Items.Add(basicAuthMenu);
                basicAuthMenu.Click += (object o, RoutedEventArgs args) =>
                {
                    // The current Authorization value is passed to the dialog so it can show the
                    // existing credentials.
                    var currentAuthValue = Request.GetRequestHeaderValue("Authorization");
                    var window = new BasicAuthenticationWindow(currentAuthValue)
                    {
                        Owner = AppModel.Current.Window
                    };
                    // ShowDialog returns a nullable bool, so only an explicit true (the dialog was
                    // accepted) changes the header; cancelling or closing it leaves the request
                    // untouched.
                    if (window.ShowDialog() == true)
                    {
                        var newAuth = window.Model.EncodedAuth;
                        if (string.IsNullOrEmpty(newAuth))
                        {
                            // An empty encoded value is sent as "|Authorization", so the insert
                            // command gets empty content and takes its Authorization branch.
                            InsertHeaderCommand.Execute("|Authorization");
                            return;
                        }

                        // For example, an encoded value of "abc=" is sent as "Basic
                        // abc=|Authorization", and the Authorization header becomes "Basic abc=".
                        InsertHeaderCommand.Execute("Basic " + window.Model.EncodedAuth + "|Authorization");
                    }
                };

            }

            m.Items.Add(new Separator());

            // The last item swaps with the view: text editors get a preview of the request, while
            // the HTML render area offers to open the request in the editor.
            if (!IsHtmlView)
            {
                menuItem = new MenuItem
                {
                    Header = "Preview Request",
                    Command = Model.AppModel.Commands.Session.PreviewRequestCommand
                };
            }
            else
            {
                menuItem = new MenuItem
                {
                    Header = "Show in Request Editor",
                    Command = Model.AppModel.Commands.Session.EditRequestCommand
                };
            }
            m.Items.Add(menuItem);


            // Toggle Form Editor is added only for the content text box or the forms editor, and
            // only when ContentTypes.IsFormData accepts the request's content type.
            if (SourceControl == Editor.TextContent || SourceControl == Editor.FormsEditorControl)
            {
                if (ContentTypes.IsFormData(Request.RequestContentType))
                {
                    menuItem = new MenuItem
                    {
                        Header = "Toggle Form Editor",
                        InputGestureText = "Ctrl-T",
                        Command = Model.Window.RequestEditor.Model.ToggleEditorCommand
                    };
                    m.Items.Add(menuItem);
                }
            }

            // The menu opens only after all items are added, and Show does nothing if nothing was
            // added.
            Show();
        }

        /// <summary>
        /// Takes a "value|headerName" string. It is also called directly with Execute from the
        /// Basic Authentication click handler.
        /// </summary>
        public CommandBase InsertHeaderCommand { get; set; }

        /// <summary>
        /// Creates the command that inserts or updates a header
        /// from a 'value|headerName' parameter.
        /// </summary>
        private void Command_InsertHeader()
        {
            // The second lambda is CanExecute and always returns true, so every header item stays
            // enabled whatever the state of the request.
            InsertHeaderCommand = new CommandBase((parameter, command) =>
            {
                // For example, "text/xml|Accept" becomes tokens ["text/xml", "Accept"]. A
                // parameter with no '|' gives one token and the command returns without a change.
                // Any tokens after the second are ignored.
                var tokens = (parameter as string).Split('|');
                if (tokens.Length < 2)
                    return;

                string content = tokens[0];
                string key = tokens[1];

                // A multipart Content-Type needs a boundary parameter, so a fixed boundary is
                // appended. Only the exact value "multipart/form-data" on the Content-Type key is
                // rewritten; the same value for Accept is stored unchanged.
                if (key == "Content-Type" && content == "multipart/form-data")
                    content = "multipart/form-data; boundary=----WebSurgeFormBoundarylvCSIXiP0WSTB55U";

                // Whatever the key, empty content sends AddHeader the name Authorization with a
                // null value. This is the path taken when Basic Authentication passes
                // "|Authorization".
                if (string.IsNullOrEmpty(content))
                    Request.AddHeader("Authorization", null);
                else
                {
                    // An existing header with this name gets its value replaced in place;
                    // otherwise a new header is added. For example, choosing Json for Accept twice
                    // leaves a single Accept header.
                    var header = Request.GetRequestHeader(key);
                    if (header != null)
                        header.Value = content;
                    else
                        Request.AddHeader(key, content);
                }

                // Headers are changed through the object model, so the header text is re-announced
                // for the bound text box to show the new line. The form-content properties are
                // re-announced too, because a new Content-Type can turn the form editor on or off.
                Request.OnPropertyChanged(nameof(Request.HeadersAsEditText));
                Model.Editor.Model.OnPropertyChanged(nameof(Model.Editor.Model.IsFormContent));
                Model.Editor.Model.OnPropertyChanged(nameof(Model.Editor.Model.IsFormContentEditorVisible));
                Model.Editor.Model.OnPropertyChanged(nameof(Model.Editor.Model.IsFormContentEditorNotVisible));


                // update the selected request if is not editable (in Request Editor Window)
                if (Request != Model.AppModel.ActiveRequest)
                {
                    // The active request is changed with AddHeader, not with the
                    // lookup-and-replace used above, and its header text is then re-announced so
                    // its bound view refreshes.
                    Model.AppModel.ActiveRequest.AddHeader(key, content);
                    Model.AppModel.ActiveRequest.OnPropertyChanged("HeadersAsEditText");
                }

                // Render the preview explicitly since setting content won't re-render the preview anymore
                if (IsHtmlView)
                    Model.Window.Previewer.WebViewHandler.UpdatePreview(Request);
            }, (p, c) => true);            
        }

        public CommandBase AcceptEncodingCommand { get; set; }

        private void Command_AcceptEncoding()
        {
            AcceptEncodingCommand = new CommandBase((parameter, command) =>
            {

            }, (p, c) => true);
        }



        public CommandBase ShowFormEditorCommand { get; set; }
        private void Command_ShowFormEditor()
        {
            ShowFormEditorCommand = new CommandBase((parameter, command) =>
            {

            }, (p, c) => true);
        }
    }
}
