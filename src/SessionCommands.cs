/*
 * Builds the session-level commands once and exposes each as a CommandBase property for binding.
 * The constructor stores the app model and then calls one setup method per command. Most commands
 * act on the request passed as the command parameter and fall back to the model's active request,
 * doing nothing when both are null. TestRequestCommand and CancelRequestCommand share one
 * cancellation source. The test command replaces that source on each send, and cancel signals
 * whichever source is current. The remaining commands move requests between the session list,
 * editor, previewer, clipboard and status bar of the main window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebSurge.Core;
using WebSurge.DocumentationViewer;
using WebSurge.Utilities;
using WebSurge.Windows;

namespace WebSurge;

/// <summary>
/// Commands that work on the requests of the session
/// </summary>
public class SessionCommands
{
    private AppModel Model { get; }

    public SessionCommands()
    {
        // Every command lambda reads Model when it runs, not when it is built.
        Model = AppModel.Current;

        // The setup order does not matter. NewRequestCommand calls EditRequestCommand only when
        // executed, and by then every property has been assigned.
        NewRequest();
        EditRequest();
        TestRequest();
        CancelRequest();
        ResetInteractiveSession();
        PreviewRequest();
        ToggleActive();
        CopyRequestToClipboard();
        ImportRequestsFromClipboard();
        PrintRequest();
        ShowDocumentationViewer();
    }

    /// <summary>The request passed as parameter, or the active request</summary>
    private HttpRequestData GetRequest(object parameter) => parameter as HttpRequestData ?? Model.ActiveRequest;

    public CommandBase NewRequestCommand { get; set; }

    private void NewRequest()
    {
        NewRequestCommand = new CommandBase((parameter, command) =>
        {
            // The Url holds only the scheme, which is not empty, so TestRequestCommand would not
            // skip this request.
            var request = new HttpRequestData { Url = "https://" };
            Model.Requests.Add(request);
            // Passing the new request explicitly makes it the active request and opens it in the
            // request editor tab before it is selected in the list.
            EditRequestCommand.Execute(request);
            Model.Window.SessionRequestList.ListRequests.SelectedItem = request;
        });
    }

    public CommandBase EditRequestCommand { get; set; }

    private void EditRequest()
    {
        EditRequestCommand = new CommandBase((parameter, command) =>
        {
            var request = GetRequest(parameter);
            if (request == null)
                return;
            // ActiveRequest is set first, so later commands run without a parameter fall back to
            // this request through GetRequest.
            Model.ActiveRequest = request;
            Model.Window.RequestEditor.SetRequest(request);
            Model.Window.MainContentTabs.SelectedItem = Model.Window.TabRequestEditor;
        });
    }

    public CommandBase TestRequestCommand { get; set; }

    /// <summary>
    /// Sends the request and shows its result in the previewer
    /// </summary>
    private void TestRequest()
    {
        TestRequestCommand = new CommandBase(async (parameter, command) =>
        {
            var request = GetRequest(parameter);
            // A missing request or an empty Url returns before the status bar or preview changes.
            if (request == null || string.IsNullOrEmpty(request.Url))
                return;

            Model.Window.Statusbar.ShowStatusProgress("Sending request " + request.DisplayTitle + "...");
            Model.Window.Previewer.WebViewHandler?.ShowProcessingHeader();

            // A new source is made for each send because a cancelled source stays cancelled and
            // would end the next request at once. A second send replaces the field, so Cancel then
            // reaches only the newest request.
            _requestCancel = new CancellationTokenSource();
            var token = _requestCancel.Token;
            // CheckSite runs on a pool thread so the window stays responsive. Execution resumes on
            // the captured UI context after the await.
            var result = await Task.Run(() => Model.StressTester.CheckSite(request, null, token));

            Model.ActiveResult = result;
            Model.Window.Previewer.WebViewHandler?.UpdatePreview(result);
            // The status shows either the error message or the status code and time. The n0 format
            // turns 1234.6 into 1,235 under an English culture.
            if (result.IsError)
                Model.Window.Statusbar.ShowStatusError("Request failed: " + result.ErrorMessage);
            else
                Model.Window.Statusbar.ShowStatusSuccess($"Request completed: {result.StatusCode} in {result.TimeTakenMs:n0}ms");
        });
    }

    /// <summary>
    /// Starts as an unused source, so CancelRequestCommand can call Cancel safely before any
    /// request has been sent.
    /// </summary>
    private CancellationTokenSource _requestCancel = new CancellationTokenSource();

    public CommandBase CancelRequestCommand { get; set; }

    /// <summary>
    /// Cancels the request that TestRequestCommand is sending
    /// </summary>
    private void CancelRequest()
    {
        CancelRequestCommand = new CommandBase((parameter, command) => _requestCancel.Cancel());
    }

    public CommandBase ResetInteractiveSessionCommand { get; set; }

    /// <summary>
    /// Forgets the cookies of the requests sent one at a time
    /// </summary>
    private void ResetInteractiveSession()
    {
        ResetInteractiveSessionCommand = new CommandBase((parameter, command) =>
        {
            // The container is reached through the type name, so the replacement applies to every
            // StressTester instance and not just Model.StressTester.
            StressTester.InteractiveSessionCookieContainer = new System.Net.CookieContainer();
            Model.StressTester.CloseHttpClients();
            Model.Window.Statusbar.ShowStatusSuccess("Interactive session cookies cleared.");
        });
    }

    public CommandBase PreviewRequestCommand { get; set; }

    private void PreviewRequest()
    {
        PreviewRequestCommand = new CommandBase((parameter, command) =>
        {
            var request = GetRequest(parameter);
            // Previews the request itself rather than a result, which differs from the test
            // command.
            if (request != null)
                Model.Window.Previewer.WebViewHandler?.UpdatePreview(request);
        });
    }

    public CommandBase ToggleActiveCommand { get; set; }

    private void ToggleActive()
    {
        ToggleActiveCommand = new CommandBase((parameter, command) =>
        {
            var request = GetRequest(parameter);
            if (request != null)
                request.IsActive = !request.IsActive;
        });
    }

    public CommandBase CopyRequestToClipboardCommand { get; set; }

    /// <summary>
    /// Copies the request in .websurge form
    /// </summary>
    private void CopyRequestToClipboard()
    {
        CopyRequestToClipboardCommand = new CommandBase((parameter, command) =>
        {
            var request = GetRequest(parameter);
            if (request == null)
                return;
            // The request is wrapped in a one-item list because ToSessionText takes a list. The
            // text is the same session format that the clipboard import parses.
            ClipboardHelper.SetText(new SessionParser().ToSessionText(new List<HttpRequestData> { request }));
            Model.Window.Statusbar.ShowStatusSuccess("Request copied to the clipboard.");
        });
    }

    public CommandBase ImportRequestsFromClipboardCommand { get; set; }
    public CommandBase ImportSingleRequestFromClipboardCommand { get; set; }

    /// <summary>
    /// Adds the requests of .websurge or raw HTTP text on the clipboard to the session
    /// </summary>
    private void ImportRequestsFromClipboard()
    {
        // Both import commands share this local function. With single set, only the first parsed
        // request is kept.
        void Import(bool single)
        {
            var requests = new SessionParser().Parse(ClipboardHelper.GetText());
            if (single)
                requests = requests.Take(1).ToList();
            if (requests.Count == 0)
            {
                Model.Window.Statusbar.ShowStatusError("The clipboard holds no requests.");
                return;
            }
            foreach (var request in requests)
                Model.Requests.Add(request);
            // The last imported request becomes active and opens in the editor, so with three
            // pasted requests the third one is shown.
            Model.ActiveRequest = requests.Last();
            Model.Window.RequestEditor.SetRequest(Model.ActiveRequest);
            Model.Window.Statusbar.ShowStatusSuccess($"{requests.Count} request(s) imported from the clipboard.");
        }

        ImportRequestsFromClipboardCommand = new CommandBase((parameter, command) => Import(false));
        ImportSingleRequestFromClipboardCommand = new CommandBase((parameter, command) => Import(true));
    }

    public CommandBase PrintRequestCommand { get; set; }

    private void PrintRequest()
    {
        PrintRequestCommand = new CommandBase((parameter, command) =>
            Model.Window.Previewer.WebViewHandler?.PrintRequest());
    }

    public CommandBase ShowDocumentationViewerCommand { get; set; }

    private void ShowDocumentationViewer()
    {
        ShowDocumentationViewerCommand = new CommandBase((parameter, command) =>
        {
            // Setting Owner ties the viewer to the main window. Show is modeless and returns at
            // once.
            var viewer = new DocumentationViewer.DocumentationViewer { Owner = Model.Window };
            viewer.Show();
        });
    }
}
