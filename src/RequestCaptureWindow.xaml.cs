/*
 * Code-behind for the request capture window. It creates a RequestCaptureModel as the data
 * context, places the window near the main window and creates the handler that drives the embedded
 * browser. Toolbar handlers switch capturing on and off, navigate, clear captured requests and
 * reapply filters. Filters are reapplied by clearing them first and then adding them again, so the
 * handler removes the old filters before it adds new ones from the model. Saving writes the
 * captured requests to a session file, opens that file in the main window and closes this window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using WebSurge.Core;
using Westwind.Utilities;
using Westwind.Wpf.Statusbar;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace WebSurge;


    /// <summary>
    /// Interaction logic for RequestCaptureWindow.xaml
    /// </summary>
    public partial class RequestCaptureWindow : MetroWindow
    {
        
        /// <summary>
        /// Start page of the capture browser
        /// </summary>
        internal static string STR_INITIAL_URL = Path.Combine(wsApp.ApplicationInstallDirectory, "Html", "CaptureDisplay.html");

        private StatusbarHelper Statusbar { get; }

        public RequestCaptureModel Model { get; set; }

        private RequestCaptureWebViewHandler WebviewHandler { get; set; }

        /// <summary>
        /// Model must be assigned before the handler is created, because the handler's constructor
        /// reads Model and WebBrowser from this window.
        /// </summary>
        public RequestCaptureWindow()
        {
            InitializeComponent();
            
            Model = new RequestCaptureModel();
            DataContext = Model;
            Model.AppModel = AppModel.Current;

            // Try to position window over top of main form
            Top = Model.AppModel.Window.Top + 50;
            // Places the window 50 pixels below and 30 to the right of the main window's top-left
            // corner.
            Left = Model.AppModel.Window.Left + 30;

            App.SetThemeWindowOverride(this);

            Statusbar = new StatusbarHelper(StatusText,StatusIcon);

            WebviewHandler = new RequestCaptureWebViewHandler(this);

            TextUrl.KeyUp += (s, e) =>
            {
                // Return or Tab commits the typed URL, trimmed, and navigates to it.
                if (e.Key == Key.Return || e.Key == Key.Tab)
                {
                    Model.ActiveUrl = TextUrl.Text?.Trim();
                    WebviewHandler.Navigate(Model.ActiveUrl);
                }
            };

            TextUrl.Focus();

            if (Model.AppModel.Configuration.ApplicationTheme == Themes.Dark)
            {
                // Gives the URL box a light background when the dark theme is active.
                TextUrl.Background = Brushes.LightGray;
            }
        }


        private void ToolButtonCapture_OnClick(object sender, RoutedEventArgs e)
        {
            // Switching capture does not touch the filters; it only changes whether the handler
            // records requests.
            Model.Capturing = !Model.Capturing;
            ToolButtonCapture.IsChecked = Model.Capturing;
        }

        private void ButtonGo_Click(object sender, RoutedEventArgs e)
        {
            // Forces a reload even when the URL has not changed.
            WebviewHandler.Navigate(Model.ActiveUrl,true);
        }

        private void ButtonClearRequests_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the saved request list and its text display, since they are kept
            // separately.
            Model.CapturedRequests.Clear();
            TextCapturedRequests.Text = string.Empty;
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                CheckPathExists = true,
                DefaultExt = "txt",
                Filter = "Text files (*.websurge)|*.websurge|All Files (*.*)|*.*",
                OverwritePrompt = false,  // Already handled
                Title = "Save Fiddler Capture File",
                RestoreDirectory = true
            };

            if (sfd.ShowDialog() == true)
            {
                // OverwritePrompt is off, so a chosen file that already exists is deleted before
                // it is written.
                if (File.Exists(sfd.FileName))
                    File.Delete(sfd.FileName);

                var parser = new SessionParser();
                parser.Save(Model.CapturedRequests.ToList(),sfd.FileName);

                // The saved file is opened in the main window before this window closes.
                Model.AppModel.Window.OpenFile(sfd.FileName);
                Close();
                
                // retore main window on top temporarily - assuming load
                // manually probably it got opened from somewhere else
                Model.AppModel.Window.Topmost = true;
                
                // then back to regular
                Dispatcher.Invoke(() =>
                {
                    // Runs at ApplicationIdle. The main window is brought to the front, then no
                    // longer kept on top of other windows.
                    Model.AppModel.Window.Activate();
                    Model.AppModel.Window.Topmost = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private void ButtonForward_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.GoForward();
        }

        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.GoBack();
        }

        private void TextDomainFilter_LostFocus(object sender, RoutedEventArgs e)
        {
            Model.DomainFilter = TextDomainFilter.Text?.Trim();
            // Clearing uses the filter saved from the previous add, not the new DomainFilter, so
            // the old filter is the one removed.
            WebviewHandler.EnableFilters(clearFilters: true);

            // Clear after a small delay to ensure the Filter doesn't change
            // for some small operations that fire immediately after this
            this.Dispatcher.Invoke(() =>
            {
                // Adds filters built from the new DomainFilter.
                WebviewHandler.EnableFilters(clearFilters: false);
            },DispatcherPriority.ApplicationIdle); // wait until idle
        }

        private void ToolButtonFilter_Checked(object sender, RoutedEventArgs e)
        {
            // toggle between only documents or all resources
            Model.OnlyCaptureDocuments = ToolButtonFilter.IsChecked.Value;
            // The earlier mode's filters are removed before the new mode's are added.
            WebviewHandler.EnableFilters(clearFilters: true);
            // Clearing uses the saved mode, so the earlier mode's filters are removed before
            // filters for the new mode are added.
            WebviewHandler.EnableFilters(clearFilters: false);
        }
    }
