/*
 * Holds the state of a Swagger import form so a view can bind to it: file name, URL, a URL
 * validity flag, raw Swagger JSON text and a base site URL. Each of these properties raises
 * PropertyChanged only when it is set to a different value. Mode defaults to "Url" and raises no
 * notification. The constructor links the model to the shared AppModel.Current instance.
 */
using System.ComponentModel;
using WebSurge.Utilities;

namespace WebSurge.Windows
{
    public class SwaggerImportModel : INotifyPropertyChanged
    {

        public AppModel AppModel { get; set; }


        public string Filename
        {
            get { return _Filename; }
            set
            {
                // Setting the same value returns early, so bindings aren't notified for nothing;
                // strings compare by value here.
                if (value == _Filename) return;
                _Filename = value;
                OnPropertyChanged(nameof(Filename));
            }
        }

        public string Url
        {
            get { return _Url; }
            set
            {
                if (value == _Url) return;
                _Url = value;
                OnPropertyChanged(nameof(Url));
            }
        }

        /// <summary>
        /// A plain auto-property, so code that changes Mode won't update bound views.
        /// </summary>
        public string Mode { get; set; } = "Url";

        public bool IsUrlValid
        {
            get { return _IsUrlValid; }
            set
            {
                if (value == _IsUrlValid) return;
                _IsUrlValid = value;
                OnPropertyChanged(nameof(IsUrlValid));
            }
        }

        public string RawSwaggerJson
        {
            get { return _RawSwaggerJson; }
            set
            {
                if (value == _RawSwaggerJson) return;
                _RawSwaggerJson = value;
                OnPropertyChanged(nameof(RawSwaggerJson));
            }
        }
        public string WebSiteBaseUrl
        {
            get { return _WebSiteBaseUrl; }
            set
            {
                if (value == _WebSiteBaseUrl) return;
                _WebSiteBaseUrl = value;
                OnPropertyChanged(nameof(WebSiteBaseUrl));
            }
        }

        public SwaggerImportModel()
        {
            // Stores the AppModel.Current reference that exists when the model is constructed.
            AppModel = AppModel.Current;
        }

        public CommandBase RadioButtonCommand { get; set; }
        private void RadioButton()
        {

        }

        public event PropertyChangedEventHandler PropertyChanged;
        private string _Filename;
        private string _Url;
        private bool _IsUrlValid;
        private string _RawSwaggerJson;
        private string _WebSiteBaseUrl;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // With no subscribers the event is skipped, and each setter passes its own name
            // through nameof.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
