using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WebSurge.Core;

namespace WebSurge.Controls;

/// <summary>
/// The results of the last load test and the filter of the result list
/// </summary>
public class SessionResultListModel : INotifyPropertyChanged
{
    private List<HttpRequestData> _resultList = new List<HttpRequestData>();
    private string _requestFilterSelection = "All Requests";
    private int _filteredResultListCount;
    private int _resultListCount;

    public SessionResultListModel(StressTester stressTester)
    {
        StressTester = stressTester;
        AppModel = AppModel.Current;
        ResultList = stressTester?.Results ?? new List<HttpRequestData>();
    }

    public StressTester StressTester { get; }

    public AppModel AppModel { get; set; }

    public MainWindow Window => AppModel?.Window;

    public List<HttpRequestData> ResultList
    {
        get => _resultList;
        set { _resultList = value; OnPropertyChanged(); }
    }

    /// <summary>All Requests, Error Results or Success Results</summary>
    public string RequestFilterSelection
    {
        get => _requestFilterSelection;
        set { _requestFilterSelection = value; OnPropertyChanged(); }
    }

    public int FilteredResultListCount
    {
        get => _filteredResultListCount;
        set { _filteredResultListCount = value; OnPropertyChanged(); }
    }

    public int ResultListCount
    {
        get => _resultListCount;
        set { _resultListCount = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
