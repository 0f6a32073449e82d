/*
 * Builds the main window's title from the app version, unlock state and open file name, and sets
 * up the model when the window is created: it publishes itself as the current instance, then
 * assigns the configuration, window, commands and stress tester.
 */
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
public partial class AppModel : INotifyPropertyChanged
{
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

            // Only the file part of the path is prefixed, so "C:\tests\api.txt" gives "api.txt - "
            // before the title.
            if (!string.IsNullOrEmpty(FileName))
                title = Path.GetFileName(FileName) + " - " + title;

            // The preview marker is appended in every case, after any unregistered marker.
            return title + " (Preview)";
        }
    }


    internal AppModel(MainWindow window)
    {
        // Current is set before the other members, so code that reads Current during construction
        // sees this instance with those members still unset.
        Current = this;
        
        Configuration = wsApp.Configuration;

        Window = window;
        Commands = new AppCommands();
        StressTester = new StressTester(null);
    }
}
