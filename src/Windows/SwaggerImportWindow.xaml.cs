/*
 * Imports Swagger/OpenAPI definitions into the application's request list from a URL, a file or
 * pasted text, chosen by the Mode string on the bound model. Radio buttons, the file picker and
 * the text-changed handlers set Mode as the user works, and ButtonImport_Click dispatches on it to
 * one of three importers. Each importer checks its input, reports problems on the status bar and
 * returns false to keep the window open. On success ShowRequestList replaces the current session's
 * requests and the window closes. Typing a URL fetches it to flag whether it looks valid and to
 * derive a default site base URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Westwind.WebView.Wpf;
using WebSurge.Core;
using WebSurge.Support;
using Westwind.Wpf.Statusbar;

namespace WebSurge.Windows
{
    /// <summary>
    /// Interaction logic for SwaggerImportWindow.xaml
    /// </summary>
    public partial class SwaggerImportWindow : MetroWindow
    {
        public SwaggerImportModel Model { get; set; }
        public StatusbarHelper Status { get; set; }

        public SwaggerImportWindow()
        {
            // The model is created before InitializeComponent so handlers that XAML loading may
            // raise find a model to write to; it becomes the DataContext once the elements exist.
            Model = new SwaggerImportModel();

            InitializeComponent();

            DataContext = Model;

            // The status helper needs the named StatusText and StatusIcon elements, which exist
            // only after InitializeComponent.
            Status = new StatusbarHelper(StatusText, StatusIcon);

            App.SetThemeWindowOverride(this);
        }

        private void ButtonImport_Click(object sender, RoutedEventArgs e)
        {
            // With no radio selection yet, URL import is the default. A Mode string other than the
            // three tested here leaves success false, so the window stays open with no message.
            if (Model.Mode == null)
                Model.Mode = "Url";

            bool success = false;

            if (Model.Mode == "Url")
            {
                success = ImportFromUrl();
            }
            else if (Model.Mode == "File")
            {
                success = ImportFromFile();
            }
            else if (Model.Mode == "RawText")
            {
                success = ImportFromRawText();
            }

            if (success)
            {
                Close();
            }
        }

        private void ShowRequestList(List<HttpRequestData> requests)
        {
            // The current session is closed before the list is replaced, so the imported requests
            // take its place rather than being added to it. The new ObservableCollection copies
            // the imported list.
            Model.AppModel.Commands.File.CloseSessionCommand.Execute(null);
            Model.AppModel.Requests = new System.Collections.ObjectModel.ObservableCollection<HttpRequestData>(requests);

            // The base URL reaches the stress tester options only when one was entered or derived
            // from the URL field; an empty value keeps the existing SiteBaseUrl.
            if (!string.IsNullOrEmpty(Model.WebSiteBaseUrl))
            {
                if (Model?.AppModel?.StressTester?.Options != null)
                    Model.AppModel.StressTester.Options.SiteBaseUrl = Model.WebSiteBaseUrl;
            }
        }

        private bool ImportFromFile()
        {
            if (string.IsNullOrEmpty(Model.Filename) || !File.Exists(Model.Filename))
            {
                Status.ShowStatusError("Invalid or missing filename to import from.");
                return false;
            }

            var swaggerIntegration = new SwaggerIntegration();
            var requests = swaggerIntegration.ImportFromFile(Model.Filename);
            // Only a null result counts as failure here, so a file that yields zero requests still
            // replaces the session. Raw-text import, by contrast, also rejects an empty list.
            if (requests == null)
            {
                Status.ShowStatusError("Failed to import from file: " + swaggerIntegration.ErrorMessage);
                return false;
            }

            ShowRequestList(requests);
            return true;
        }

        private bool ImportFromRawText()
        {
            if (string.IsNullOrEmpty(Model.RawSwaggerJson))
            {
                Status.ShowStatusError("Can't import from text: Text is empty.");
                return false;
            }

            var swaggerIntegration = new SwaggerIntegration();
            var requests = swaggerIntegration.Import(Model.RawSwaggerJson);
            if (requests == null || requests.Count < 1)
            {
                Status.ShowStatusError("Failed to import from raw text: " + swaggerIntegration.ErrorMessage);
                return false;
            }

            ShowRequestList(requests);
            return true;
        }

        private bool ImportFromUrl()
        {
            // An absolute URL is required, so relative text such as "swagger.json" is rejected
            // before any request is made.
            if (!Uri.IsWellFormedUriString(Model.Url, UriKind.Absolute))
            {
                Status.ShowStatusError("Url Import failed: Please provide a valid Url to a Swagger/OpenAPI endpoint.");
                return false;
            }

            Uri uri;
            if (string.IsNullOrEmpty(Model.Url) || (uri = new Uri(Model.Url)) == null)
            {
                Status.ShowStatusError("Url Import failed: Missing or invalid Url.");
                return false;
            }

            var swaggerIntegration = new SwaggerIntegration();
            var requests = swaggerIntegration.Import(uri);
            if (requests == null)
            {
                Status.ShowStatusError("Url Import failed: " + swaggerIntegration.ErrorMessage);
                return false;
            }

            ShowRequestList(requests);
            return true;
        }


        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radio = sender as RadioButton;
            if (radio == null || Model == null)
                return;

            // Mode comes from the button's Tag, so the XAML tags must match the "Url", "File" and
            // "RawText" strings that ButtonImport_Click tests.
            Model.Mode = radio.Tag as string;
        }

        private void ButtonSelectFile_OnClick(object sender, RoutedEventArgs e)
        {
            string path;
            // The dialog opens in the folder of the last import, falling back to My Documents. A
            // chosen file writes its folder back to the configuration.
            if (!string.IsNullOrEmpty(Model.AppModel.Configuration.LastImportFolderPath))
            {
                path = Model.AppModel.Configuration.LastImportFolderPath;
            }
            else
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            var fd = new OpenFileDialog();
            fd.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";

            fd.FilterIndex = 1;
            fd.FileName = "swagger.json";
            fd.InitialDirectory = path;
            fd.RestoreDirectory = true;
            fd.CheckFileExists = true;
            fd.DefaultExt = "json";
            fd.Title = "Select Swagger/OpenAPI file to import";

            if (fd.ShowDialog() == true)
            {
                Model.AppModel.Configuration.LastImportFolderPath = Path.GetDirectoryName(fd.FileName);
                Model.Filename = fd.FileName;

                // Checking the File radio raises RadioButton_Checked, which sets Mode from its Tag
                // so the next Import reads this file.
                RadioFile.IsChecked = true;
            }
        }

        /// <summary>
        /// Runs on every text change. Any edit selects URL mode, then the URL is fetched with the
        /// stress tester's HttpClient. An empty URL or any exception from the fetch marks it
        /// invalid.
        /// </summary>
        private async void Url_TextChanged(object sender, TextChangedEventArgs e)
        {
            var url = Url.Text?.Trim();
            RadioUrl.IsChecked = true;
            if (string.IsNullOrEmpty(url))
            {

                Model.IsUrlValid = false;
                return;
            }

            var httpClient = AppModel.Current.StressTester.GetHttpClient();
            string json;
            try
            {
                json = await httpClient.GetStringAsync(url);
            }
            catch
            {
                Model.IsUrlValid = false;
                return;
            }

            // try to parse as JSON and check for OpenAPI/Swagger content
            Model.IsUrlValid = IsValidSwaggerJson(json);

            if (string.IsNullOrEmpty(Model.WebSiteBaseUrl) || Model.WebSiteBaseUrl.Contains("localhost:5001"))
            {
                // set to parsed url host base URL (scheme + host)
                var uri = new Uri(url);
                Model.WebSiteBaseUrl = uri.Scheme + "://" + uri.DnsSafeHost;

                if (uri.Port != 80 && uri.Port != 443)
                    Model.WebSiteBaseUrl += ":" + uri.Port;
            }
        }

        private void TextRawSwaggerJson_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the text selects raw-text mode. Invalid content turns the box MistyRose, and
            // valid content sets it back to transparent.
            RadioRawSwaggerJson.IsChecked = true;
    
            var json = TextRawSwaggerJson.Text;
            if (!IsValidSwaggerJson(json))
            {
                TextRawSwaggerJson.Background = Brushes.MistyRose;
                return;
            }

            TextRawSwaggerJson.Background = Brushes.Transparent;
        }
        
        /// <summary>
        /// Checks if the JSON text contains OpenAPI or Swagger definitions.
        /// Supports both Swagger/JSON and yaml formats.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        private bool IsValidSwaggerJson(string json)
        {
            if (string.IsNullOrEmpty(json))
                return false;

            // This is a text match, not a parse. {"openapi": "3.0.1", ...} passes, but {"openapi"
            // : ...} with a space before the colon fails the JSON test and falls through to the
            // YAML test, which needs "openapi: ", "info: " and "version: " all present.
            json = json.Trim();
            if (json .StartsWith("{") && json.EndsWith("}"))
            {
                // check for "openapi" or "swagger" properties
                if (json.Contains("\"openapi\":") || json.Contains("\"swagger\":"))
                    return true;
            } 
            // Yaml: openapi: "3.0.0", info: , version:
            if (json.Contains("openapi: ") && json.Contains("info: ") && json.Contains("version: "))
                return true;

            return false;
        }

        private void Url_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // An empty field is filled from the clipboard when the clipboard holds an http or
            // https URL. Setting Text raises Url_TextChanged, which fetches that URL straight
            // away.
            if (string.IsNullOrEmpty(Url.Text))
            {
                var clipBoard = ClipboardHelper.GetText();
                if (clipBoard.StartsWith("http://") || clipBoard.StartsWith("https://"))
                {
                    Url.Text = clipBoard;
                }
            }
        }
    }
}
