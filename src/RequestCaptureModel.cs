using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WebSurge.Core;

namespace WebSurge;

/// <summary>
/// State of the request capture window: the requests captured while browsing
/// </summary>
public class RequestCaptureModel : INotifyPropertyChanged
{
    private string _activeUrl = wsApp.Urls.CaptureDefaultPage;
    private bool _capturing;
    private string _domainFilter = "*";
    private bool _onlyCaptureDocuments = true;

    public AppModel AppModel { get; set; } = AppModel.Current;

    public ObservableCollection<HttpRequestData> CapturedRequests { get; } = new ObservableCollection<HttpRequestData>();

    public string ActiveUrl { get => _activeUrl; set { _activeUrl = value; OnPropertyChanged(); } }

    /// <summary>Requests are only captured while this is true</summary>
    public bool Capturing { get => _capturing; set { _capturing = value; OnPropertyChanged(); } }

    /// <summary>URL filter of the captured requests, such as *://localhost/*</summary>
    public string DomainFilter { get => _domainFilter; set { _domainFilter = value; OnPropertyChanged(); } }

    /// <summary>When true only documents and API calls are captured, no images, scripts or styles</summary>
    public bool OnlyCaptureDocuments { get => _onlyCaptureDocuments; set { _onlyCaptureDocuments = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
