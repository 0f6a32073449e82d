/*
 * View model for a request editor: it holds the HttpRequestData being edited, raises
 * PropertyChanged for bound properties, and exposes a command that shows or hides a form-data
 * editor. Setting Request or IsFormContentEditorVisible also raises notifications for the computed
 * properties that depend on them. The constructor reads AppModel.Current and its Window, so these
 * must exist first. The toggle command works through AppModel.Window.RequestEditor rather than
 * this instance, and when it closes the editor it writes the form edits back into the request
 * content.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WebSurge.Annotations;
using WebSurge.Core;
using WebSurge.Utilities;

namespace WebSurge.Controls;

public class RequestEditorModel : INotifyPropertyChanged
    {
        private HttpRequestData _request;
        private bool _isFormContentEditorVisible;

        public AppModel AppModel { get; set; }
        public MainWindow Window { get; set; }

        public RequestEditor Editor { get; set; }

        public HttpRequestData Request
        {
            get => _request;
            set
            {
                if (Equals(value, _request)) return;
                _request = value;
                OnPropertyChanged();
                // IsFormContent is computed from Request and has no setter, so it must be
                // re-announced here or bindings keep the old value.
                OnPropertyChanged(nameof(IsFormContent));
            }
        }

        public RequestEditorModel(RequestEditor editor)
        {
            Request = new HttpRequestData();
            AppModel = AppModel.Current;
            Window = AppModel.Window;

            Editor = editor;

            // ToggleEditorCommand raises no change notification, so it is built here, before any
            // binding can read it.
            Command_ToggleEditor();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        public bool IsFormContentEditorVisible
        {
            get => _isFormContentEditorVisible;
            set
            {
                if (value == _isFormContentEditorVisible) return;
                _isFormContentEditorVisible = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsFormContentEditorNotVisible));
                OnPropertyChanged(nameof(IsFormContent));
            }
        }

        public bool IsFormContentEditorNotVisible => !IsFormContentEditorVisible;
        

        public bool IsFormContent
        {
            get
            {
                // Only POST or PUT with a content type can count as form content. For example, GET
                // with a form type returns false.
                if ((Request.HttpVerb != "POST" && Request.HttpVerb != "PUT") ||
                    string.IsNullOrEmpty(Request.RequestContentType))
                    return false;

                // StartsWith lets a multipart type followed by parameters still match, while the
                // URL-encoded type must match exactly.
                if (Request.RequestContentType == ContentTypes.UrlEncodedForm ||
                    Request.RequestContentType.StartsWith(ContentTypes.MultipartForm))
                    return true;

                return false;
            }
        }

        public CommandBase ToggleEditorCommand { get; set; }

        /// <summary>
        /// Toggle the visibility of the form content editor
        /// used to edit form data for the request body.
        /// </summary>
        void Command_ToggleEditor()
        {
            ToggleEditorCommand = new CommandBase((parameter, command) =>
                {
                    var content = Request?.RequestContentType;
                    // A null Request or a non-form content type forces the editor hidden instead
                    // of toggling it.
                    if (content == null || !ContentTypes.IsFormData(content))
                    {
                        AppModel.Window.RequestEditor.Model.IsFormContentEditorVisible = false;
                        return;
                    }

                    AppModel.Window.RequestEditor.Model.IsFormContentEditorVisible =
                        !AppModel.Window.RequestEditor.Model.IsFormContentEditorVisible;
                    // The forms editor receives the current Request before ToRequestContent runs,
                    // so the write-back targets this request.
                    AppModel.Window.RequestEditor.FormsEditorControl.Model.Request = Request;


                    // We need to close - update the Content with changes
                    if (!AppModel.Window.RequestEditor.Model.IsFormContentEditorVisible)
                        AppModel.Window.RequestEditor.FormsEditorControl.Model.ToRequestContent();

                },
                (p, c) =>
                {
                    // The command can always execute, and the form-type check happens inside the
                    // action instead.
                    return true;
                });

        }
    }
