using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using FontAwesome6;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Annotations;

namespace WebSurge;

/// <summary>
/// Application level model that holds the state of the main window
/// </summary>
public class AppModel : INotifyPropertyChanged
{
    private HttpRequestData _activeRequest = new HttpRequestData();
    private HttpRequestData _activeResult = new HttpRequestData();

    public static AppModel Current { get; set; }

    public WebSurgeConfiguration Configuration { get; set; }

    public MainWindow Window { get; set; }

    /// <summary>
    /// Title for the Window
    /// </summary>
    public string Title
    {
        get
        {
            string title = "Contoso WebSurge " + wsApp.GetVersionForDisplay();
            if (!UnlockKey.IsUnlocked)
                title += " (unregistered)";

            // Only the file part is shown, e.g. "C:\tests\api.websurge" gives "api.websurge -
            // Contoso WebSurge <version> ... (Preview)".
            if (!string.IsNullOrEmpty(FileName))
                title = Path.GetFileName(FileName) + " - " + title;

            return title + " (Preview)";
        }
    }

    public AppCommands Commands { get; set; }

    public HttpRequestData ActiveRequest
    {
        get => _activeRequest;
        set
        {
            // Unchanged assignments raise no PropertyChanged, so bindings skip needless refreshes.
            if (Equals(value, _activeRequest))
                return;

            _activeRequest = value;
            OnPropertyChanged();
        }
    }

    public HttpRequestData ActiveResult
    {
        get => _activeResult;
        set
        {
            if (Equals(value, _activeResult))
                return;

            _activeResult = value;
            OnPropertyChanged();
        }
    }

    public HttpRequestData CapturedRequest { get; set; }
    public StressTester StressTester { get; set; }


    public bool IsRunning
    {
        get => _IsRunning;
        set
        {
            if (value == _IsRunning)
                return;
            _IsRunning = value;
            OnPropertyChanged();
        }
    }

    private bool _IsRunning;
    private bool _hasSessionResults;

    public bool HasSessionResults
    {
        get => _hasSessionResults;
        set
        {
            if (value == _hasSessionResults)
                return;

            _hasSessionResults = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<HttpRequestData> Requests
    {
        get
        {
            if (_Requests == null)
            {
                _Requests = new ObservableCollection<HttpRequestData>(new List<HttpRequestData>());
                // Adds and removes on this collection re-raise RequestCount so the count label
                // follows the list.
                _Requests.CollectionChanged += (p, x) => OnPropertyChanged(nameof(RequestCount));
            }

            return _Requests;
        }
        set
        {
            // Compares by reference, so assigning a different collection with equal items still
            // notifies.
            if (ReferenceEquals(_Requests, value))
                return;

            _Requests = value;
            OnPropertyChanged(nameof(Requests));
            // Swapping the whole list changes the count without any CollectionChanged event, so
            // RequestCount is raised here.
            OnPropertyChanged(nameof(RequestCount));
        }
    }

    public string RequestCount
    {
        get
        {
            // 0 items gives "No Requests", 1 gives "1 Request", 3 gives "3 Requests".
            if (Requests == null || Requests.Count == 0)
                return $"No Requests";
            if (Requests.Count == 1)
                return "1 Request";

            return Requests.Count + " Requests";
        }
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            if (value == _fileName)
                return;

            _fileName = value;
            OnPropertyChanged();
            // Title is computed from FileName and has no setter of its own, so it is raised here.
            OnPropertyChanged(nameof(Title));
        }
    }

    public string StartupFilename { get; set; }
    public string StartupItem { get; set; }

    private ObservableCollection<HttpRequestData> _Requests;
    private string _fileName;


    internal AppModel(MainWindow window)
    {
        // Set first so static AppModel.Current refers to the most recently constructed model.
        Current = this;
        
        Configuration = wsApp.Configuration;

        Window = window;
        Commands = new AppCommands();
        StressTester = new StressTester(null);
    }

    #region INotifyPropertyChanged

    [NotifyPropertyChangedInvocator]
    public virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // The local copy keeps an unsubscribe between the null check and the call from causing a
        // null invoke.
        var handler = PropertyChanged;
        if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    #endregion
}
