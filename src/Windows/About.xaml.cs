/*
 * Fills the About window with the version, build date, runtime, OS and license state when it is
 * constructed. One block of system details is built once and used twice: as the tooltip body on
 * the OS info panel, and as the clipboard text when that panel is clicked, after which the tooltip
 * is opened for five seconds. UnlockKey's registration state swaps the free-version notice for the
 * registered license name, and the two click handlers open web pages in the browser.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using WebSurge.Licensing;
using Westwind.Utilities;
using WebSurge.Core;

namespace WebSurge.Windows;

public partial class About : MetroWindow
{
    public About()
    {
        InitializeComponent();
        App.SetThemeWindowOverride(this);

        VersionLabel.Content = "Version " + wsApp.GetVersionForDisplay();
        VersionDateLabel.Content = wsApp.GetVersionDate();
        OsLabel.Content = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription + " • " +
                           System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLower();

        var stPanel = new StackPanel()
        {
            Margin = new Thickness(5,0,5,10)
        };

        // Only one culture name is shown when the formatting and UI cultures match; for example
        // en-US and de-DE give "locale: en-US  ui: de-DE", while en-US for both gives just
        // "en-US".
        var culture = Thread.CurrentThread.CurrentCulture.Name;
        var uiCulture = Thread.CurrentThread.CurrentUICulture.Name;
        if (culture != uiCulture)
            culture = $"locale: {culture}  ui: {uiCulture}";

        // The same text becomes both the tooltip body and the clipboard payload, so the two always
        // show identical details.
        var sb = new StringBuilder();
        sb.AppendLine("Fabrikam WebSurge v" + wsApp.GetVersionForDisplay());
        sb.AppendLine(OsLabel.Content.ToString());
        sb.AppendLine($"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({culture})");
        sb.AppendLine($"WebView Runtime: {wsApp.WebViewRuntimeVersion}");
        sb.AppendLine($"WebView Sdk: {wsApp.WebViewSdkVersion}");

        OSLabelPanel.ToolTip = new ToolTip { Content = stPanel };
        OSLabelPanel.MouseUp += (s, e) =>
        {
            ClipboardHelper.SetText( sb.ToString());
            AppModel.Current.Window.Statusbar.ShowStatusSuccess("System Information copied to the clipboard.");

            // show tool tip for a few seconds
            if (OSLabelPanel.ToolTip is ToolTip tooltip)
            {
                // Opening the tooltip in code shows the copied details right after the click, and
                // the delayed callback on the main window's dispatcher closes it again after 5000
                // ms.
                tooltip.IsOpen = true;

                AppModel.Current.Window.Dispatcher.Delay(5000, () =>
                {
                    tooltip.IsOpen = false;
                }, DispatcherPriority.Normal);
            }
        };

        stPanel.Children.Add( new TextBlock {
            Text = "Additional System Information",
            Foreground = Brushes.SteelBlue,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0,0,0,5)});

        
        stPanel.Children.Add(new TextBlock { Text = sb.ToString()});
        stPanel.Children.Add(new TextBlock
        {
            Text = "Click info icon to copy to clipboard.",
            FontStyle = FontStyles.Italic,
            FontSize = 11
        });

        if (UnlockKey.IsAppRegistered())
        {
            PanelFreeNotice.Visibility = Visibility.Collapsed;

            LabelRegistered.Visibility = Visibility.Visible;

            LabelLicenseName.Visibility = Visibility.Visible;
            LabelLicenseName.Content = UnlockKey.LicenseName;
        }

        // The n0 format adds group separators and no decimals, so a count of 1234 reads "1,234"
        // under en-US; at 20 uses or fewer the label keeps its text from the XAML.
        if (wsApp.InternalUseCount > 20)
        {
            LabelUsingFreeVersion.Text = $"You've used the free version {wsApp.InternalUseCount:n0} times";
        }

    }
    

    private void WestWindIcon_Click(object sender, MouseButtonEventArgs e)
    {
        ShellUtils.GoUrl("http://weblog.vendor.example");
    }


    private void Register_Click(object sender, RoutedEventArgs e)
    {
        ShellUtils.GoUrl(wsApp.Urls.RegistrationUrl);
    }
    
}
