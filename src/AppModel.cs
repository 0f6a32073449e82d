/*
 * Provides the shared view model for the main window: the current configuration, commands, stress
 * tester, the selected request and result, run state flags and the session's request list. The
 * constructor sets the static Current, so the most recently built model is the one other code
 * reaches. Setters raise PropertyChanged only when the value actually changes. Dependent values
 * are also refreshed: changing FileName raises Title, and replacing or changing the request list
 * raises RequestCount.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows.Threading;
using FontAwesome6;
using WebSurge.Annotations;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Windows;
using System.IO;

namespace WebSurge
{
    public partial class AppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned by the constructor; each new AppModel replaces the previous one.
        /// </summary>
        public static AppModel Current { get; set; }

        public WebSurgeConfiguration Configuration { get; set; }

        public MainWindow Window { get; set; }

        public AppCommands Commands { get; set; }

        public HttpRequestData ActiveRequest
        {
            get { return _activeRequest; }
            set
            {
                // HttpRequestData compares by reference, so only assigning the same object again
                // raises no event.
                if (Equals(value, _activeRequest))
                    return;

                _activeRequest = value;
                OnPropertyChanged(nameof(ActiveRequest));
            }
        }

        public HttpRequestData ActiveResult
        {
            get { return _activeResult; }
            set
            {
                if (Equals(value, _activeResult))
                    return;

                _activeResult = value;
                OnPropertyChanged(nameof(ActiveResult));
            }
        }


        /// <summary>
        /// A plain property, so bindings are not told when it changes.
        /// </summary>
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
                OnPropertyChanged(nameof(IsRunning));
            }
        }
        private bool _IsRunning = false;

        public bool IsResultRunning
        {
            get { return _isResultRunning; }
            set
            {
                if (value == _isResultRunning)
                    return;
                _isResultRunning = value;
                OnPropertyChanged(nameof(IsResultRunning));
            }
        }

        private bool _isResultRunning;

        public bool HasSessionResults
        {
            get { return _hasSessionResults; }
            set
            {
                if (value == _hasSessionResults)
                    return;
                _hasSessionResults = value;
                OnPropertyChanged(nameof(HasSessionResults));
            }
        }

        private bool _hasSessionResults;

        public ObservableCollection<HttpRequestData> Requests
        {
            get
            {
                if (_Requests == null)
                {
                    // Created on first read, and its item changes are wired to raise RequestCount,
                    // as the setter wires a collection assigned to it.
                    _Requests = new ObservableCollection<HttpRequestData>();
                    _Requests.CollectionChanged += (p, x) => OnPropertyChanged(nameof(RequestCount));
                }
                return _Requests;
            }
            set
            {
                if (_Requests == value)
                    return;
                _Requests = value;
                if (_Requests != null)
                    _Requests.CollectionChanged += (p, x) => OnPropertyChanged(nameof(RequestCount));
                OnPropertyChanged(nameof(Requests));
                OnPropertyChanged(nameof(RequestCount));
            }
        }

        /// <summary>
        /// Derived from Requests: 0 items gives "No Requests", 1 gives "1 Request", and 5 gives "5
        /// Requests". The null test never fires through the getter, because the getter always
        /// creates the list.
        /// </summary>
        public string RequestCount
        {
            get
            {
                if (Requests == null || Requests.Count == 0)
                    return "No Requests";

                if (Requests.Count == 1)
                    return "1 Request";

                return Requests.Count.ToString() + " Requests";
            }
        }

        private ObservableCollection<HttpRequestData> _Requests;

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (value == _fileName)
                    return;
                _fileName = value;
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(Title));
            }
        }

        private string _fileName;

        public string StartupFilename { get; set; }
        public string StartupItem { get; set; }

        /// <summary>
        /// Start as empty objects rather than null, so bindings to them have something to read
        /// before anything is selected.
        /// </summary>
        private HttpRequestData _activeRequest = new HttpRequestData();
        private HttpRequestData _activeResult = new HttpRequestData();



        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
