using System;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using WebSurge.Core;
using WebSurge.Licensing;
using Westwind.Utilities;

namespace WebSurge.Windows;

/// <summary>
/// Interaction logic for About.xaml
/// </summary>
public partial class About : MetroWindow
{
    public About()
    {
        InitializeComponent();

        App.SetThemeWindowOverride(this);

        VersionLabel.Content = $"Version {wsApp.GetVersionForDisplay()}";

        VersionDateLabel.Content = wsApp.GetVersionDate();

        OsLabel.Content = $"{(Environment.Is64BitProcess? "64 bit" : "32 bit")} • {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}";

        // Only a registered install hides the free-version notice and shows the licence name;
        // otherwise the XAML defaults stay as they are.
        if (UnlockKey.IsAppRegistered())
        {
            PanelFreeNotice.Visibility = Visibility.Collapsed;
            LabelRegistered.Visibility = Visibility.Visible;
            LabelLicenseName.Visibility = Visibility.Visible;
            LabelLicenseName.Content = UnlockKey.LicenseName;
        }

        // Past 20 uses the free-version text is replaced with the count, with thousands separators
        // (1234 shows as "1,234").
        if (wsApp.InternalUseCount > 20)
        {
            this.LabelUsingFreeVersion.Text =
                $"You've used the free version {wsApp.InternalUseCount:n0} times";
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
