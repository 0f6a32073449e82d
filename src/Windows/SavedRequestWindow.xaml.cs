/*
 * Shows a saved HTTP request in a themed window beside the main app window, built from a request
 * object or from its JSON. Each constructor sets Request, builds the XAML, then sizes and places
 * the window and queues a background-priority render of a copy of the request in the previewer.
 */
using System.Windows;
using MahApps.Metro.Controls;
using WebSurge.Core;
using Westwind.Utilities;

namespace WebSurge.Windows;

/// <summary>
/// Interaction logic for SavedRequestWindow.xaml
/// </summary>
public partial class SavedRequestWindow : MetroWindow
{
    public HttpRequestData Request { get; set; }

    public SavedRequestWindow(HttpRequestData request)
    {
        Request = request;

        InitializeComponent();

        Dispatcher.Invoke(Initialize);
    }

    public SavedRequestWindow(string jsonRequest)
    {
        Request = JsonSerializationUtils.Deserialize<HttpRequestData>(jsonRequest);

        InitializeComponent();

        Initialize();
    }

    private void Initialize()
    {
        Height = AppModel.Current.Window.Height;
        // The window opens 20 units right of the main window's right edge and 20 below its top,
        // with the same height.
        Left = AppModel.Current.Window.Left + AppModel.Current.Window.Width + 20;
        Top = AppModel.Current.Window.Top + 20;

        App.SetThemeWindowOverride(this);

        Dispatcher.Invoke(() => { UpdateRequest(Request); }, System.Windows.Threading.DispatcherPriority.Background);
    }


    public void UpdateRequest(HttpRequestData request)
    {
        request = HttpRequestData.Copy(request);
        Title = request.DisplayTitle + " - Saved Request";

        // Until the previewer has a web view handler, the request is only stored for it to render
        // later.
        if (SavedRequestPreviewer.WebViewHandler == null)
        {
            SavedRequestPreviewer.RequestToRender = request;
        }
        else
        {
            SavedRequestPreviewer.WebViewHandler.UpdatePreview(request);
        }
    }
}
