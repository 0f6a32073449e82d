using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.ObjectModel;
using System.Net;
using WebSurge.Core;
using WebSurge.Annotations;


namespace WebSurge.Controls;

public class FormsEditorModel : INotifyPropertyChanged
{
    public FormsEditor Editor { get; set; }

    public RequestEditorModel RequestEditorModel { get; set; }

    public AppModel AppModel { get; set; } = AppModel.Current;

    private HttpRequestData _Request;
    private ObservableCollection<HttpFormVariable> _formVariables;

    /// <summary>
    /// Pass the model to the forms editor
    /// </summary>
    /// <param name="editor"></param>
    public FormsEditorModel(FormsEditor editor)
    {
        Editor = editor;
        RequestEditorModel = AppModel.Window.RequestEditor.Model;
    }

    public HttpRequestData Request
    {
        get => _Request;
        set
        {
            // Reference check only: assigning the same request again raises no notifications and
            // keeps the current list edits.
            if (ReferenceEquals(value, _Request))
                return;

            _Request = value;
            OnPropertyChanged(nameof(Request));
            // IsMultipart is computed from Request, so bindings must be told it changed too.
            OnPropertyChanged(nameof(IsMultipart));

            var formVars = _Request.GetFormVariables();
            // Replaces the list wholesale, so FormVariables raises its own change.
            FormVariables = new ObservableCollection<HttpFormVariable>(formVars);
        }
    }
    /// <summary>
    /// Form variables used in this request
    /// </summary>
    public ObservableCollection<HttpFormVariable> FormVariables
    {
        get => _formVariables;
        set
        {
            // Any new collection instance counts as a change, even with the same entries.
            if (Equals(value, _formVariables))
                return;

            _formVariables = value;
            OnPropertyChanged(nameof(FormVariables));
        }
    }

    /// <summary>
    /// Determines whether the form is multipart - otherwise it's normal
    /// encoded URL variables
    /// </summary>
    public bool IsMultipart
    {
        get
        {

            if (string.IsNullOrEmpty(Request?.RequestContentType))
                return false;

            return Request.RequestContentType.StartsWith(ContentTypes.MultipartForm);
        }
    }

    /// <summary>
    /// Write the form variables into the Request string
    /// </summary>
    public void ToRequestContent()
    {
        // An empty list clears the body whatever the content type is.
        if (FormVariables.Count < 1)
        {
            Request.RequestContent = string.Empty;
            return;
        }

        // Only an exact content-type match is written as URL-encoded; any other type leaves the
        // content alone unless it is multipart.
        if (Request.RequestContentType == ContentTypes.UrlEncodedForm)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var entry in FormVariables)
            {
                // Only values are encoded. Example: a="1" and b="x y" become "a=1&b=x+y&", then
                // the trailing '&' is removed.
                sb.Append(entry.Key + "=" + WebUtility.UrlEncode(entry.Value) + "&");
            }
            if (sb.Length > 0)
                sb.Length--;

            Request.RequestContent = sb.ToString();
        }

        // IsMultipart matches the start of the type, which the boundary parameter follows, and
        // is false for a request with no content type.
        if (IsMultipart)
        {
            string boundary = ContentTypes.GetContentBoundary(Request.RequestContentType, false);

            Request.RequestContent = Core.Utilities.FormContentParser.GetStringFromMultipartFormVariables(FormVariables.ToList(),
                Encoding.UTF8, boundary);
        }
    }

    /// <summary>
    /// Parses the Request content - if encoded from right
    /// back into form variables
    /// </summary>
    public void ParseRequestContent()
    {
        // Multipart content is never parsed back here, so its list is left unchanged.
        if (Request.RequestContentType == ContentTypes.UrlEncodedForm)
        {
            List<HttpFormVariable> formVars = Request.GetFormVariables();
            FormVariables = new ObservableCollection<HttpFormVariable>(formVars);
        }
    }

    /// <summary>
    /// Notify binding listeners of property changes
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;


    public void LoadFormVariables(IEnumerable<HttpFormVariable> formVariables)
    {
        FormVariables = new ObservableCollection<HttpFormVariable>(formVariables);
    }


    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


}
