/*
 * Builds the file-related commands as CommandBase objects and runs them against the shared
 * AppModel.Current: opening, shared online sessions, capturing requests, the recent-files menu,
 * editing, closing, saving and saving as. The constructor creates every command by calling its
 * setup method. The handlers read and write shared model state: Requests, FileName,
 * StressTester.Options, the main Window and Configuration's LastFolderPath, LastFileName and
 * recent files. Both save commands choose a writer by file extension, sending .http files to
 * VisualStudioRestFileImporter and everything else to SessionParser. While they write, they turn
 * off the window's watcher refresh for three seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using FontAwesome6;
using FontAwesome6.Fonts;
using WebSurge.Core;
using WebSurge.Core.Support;
using WebSurge.Utilities;
using WebSurge.Windows;

namespace WebSurge;

/// <summary>
/// Holds the file menu and toolbar commands. Every command except EditSessionCommand reports that
/// it can always execute.
/// </summary>
public class FileCommands
{
    private AppModel Model { get; }

    public FileCommands()
    {
        Model = AppModel.Current;
        OpenSession();
        OpenOnlineSession();
        CaptureRequests();
        RecentFilesDropdown();
        OpenRecentFile();

        EditSession();

        CloseSession();
        // SaveSessionCommand's handler looks up SaveAsSessionCommand only when it runs, so the
        // order in which these two are created doesn't matter.
        SaveSession();
        SaveAsSession();
    }


    /// <summary>
    /// Opens a session file
    /// </summary>
    public CommandBase OpenSessionCommand { get; set; }

    private void OpenSession()
    {
        // An existing file path passed as the parameter is opened directly with no dialog. Any
        // other path only supplies a fallback starting folder for the dialog, and an empty path
        // falls back to the WebSurge folder.
        OpenSessionCommand = new CommandBase((parameter, command) =>
        {
            string folder = null;

            // A null or non-string parameter becomes an empty string, so the File and Path calls
            // below always get a non-null value.
            var fileName = parameter as string;
            if (string.IsNullOrEmpty(fileName)) 
                fileName = string.Empty;

            // allow passing in a file name for test specs
            if (File.Exists(fileName))
            {
                Model.Window.OpenFile(fileName);
                return;
            }

            // empty path - use the default folder, otherwise open to the path name
            if (string.IsNullOrEmpty(fileName))
                folder = CloudFolders.WebSurgeFolder;
            else
                folder = Path.GetDirectoryName(fileName);

            // The dialog's start folder is chosen in this order: LastFolderPath, then the folder
            // of LastFileName, then the fallback folder from above. For example, with
            // LastFolderPath empty and LastFileName set to C:\a\b.websurge, the dialog starts in
            // C:\a.
            var currFolder = Model.Configuration.LastFolderPath ?? string.Empty;

            // don't open if folder doesn't exist
            if (string.IsNullOrEmpty(currFolder) || !Directory.Exists(currFolder))
            {
                // still empty use filename location
                if (!string.IsNullOrEmpty(Model.Configuration.LastFileName))
                    currFolder = Path.GetDirectoryName(Model.Configuration.LastFileName);
            }

            // if still no folder use our default path
            if (string.IsNullOrEmpty(currFolder))
                currFolder = folder;

            // Create OpenFileDialog 
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = "websurge",
                Filter = "WebSurge files (*.websurge, *.http)|*.websurge;*.http|" +
                         "WebSurge files (*.websurge)|*.websurge|Visual Studio Http Files (*.http)|*.http|Text files (*.txt)|*.txt|Log Files (*.log)|*.log|" +
                         "All Files (*.*)|*.*",
                CheckFileExists = true,
                RestoreDirectory = true,
                InitialDirectory = currFolder,
                Title = "Open WebSurge Requests File"
            };

            // Display OpenFileDialog by calling ShowDialog method 
            var result = dlg.ShowDialog();


            // Open the selected file and remember its folder
            if (result.HasValue && result.Value)
            {
                // The full path is opened, and its folder becomes LastFolderPath so that the next
                // open dialog starts there.
                var file = Path.GetFullPath(dlg.FileName);
                Model.Window.OpenFile(file);
                Model.Configuration.LastFolderPath = Path.GetDirectoryName(file);
            }
        }, (p, c) => true);
    }

    public CommandBase OpenOnlineSessionCommand { get; set; }

    private void OpenOnlineSession()
    {
        OpenOnlineSessionCommand = new CommandBase((parameter, command) =>
        {
            // Only the exact parameter "save" opens the shared sessions window in Save mode; any
            // other value opens it in Open mode.
            var p = parameter as string;
            var mode = SharedSessionWindowModes.Open;
            if (!string.IsNullOrEmpty(p) && p == "save")
                mode = SharedSessionWindowModes.Save;

            // The user must be signed in. If they close the login window without signing in, the
            // check still fails and the command stops.
            if (!AppModel.Current.Configuration.User.IsSignedIn)
            {
                var login = new AuthenticationWindow();
                login.ShowDialog();

                if (!AppModel.Current.Configuration.User.IsSignedIn)
                    return;
            }

            // Only one shared sessions window is kept. A previous window that is still open is
            // closed first, and any exception thrown while closing it is swallowed.
            if (AppModel.Current.Commands.File.SharedSessionsWindow != null && !AppModel.Current.Commands.File.SharedSessionsWindow.IsClosed)
            {
                try
                {
                    AppModel.Current.Commands.File.SharedSessionsWindow.Close();
                }
                catch
                {
                }
            }

            AppModel.Current.Commands.File.SharedSessionsWindow = new SharedSessionsWindow(mode);
            var wnd = AppModel.Current.Commands.File.SharedSessionsWindow;
            wnd.Owner = Model.Window;
            // The window is shown without blocking, owned by the main window, and stays referenced
            // in SharedSessionsWindow so the next call can close it.
            wnd.Show();

        }, (p, c) => true);
    }

    public SharedSessionsWindow SharedSessionsWindow { get; set; }


    /// <summary>
    /// Saves the current session to an already specified file
    /// </summary>
    public CommandBase SaveSessionCommand { get; set; }

    private void SaveSession()
    {
        SaveSessionCommand = new CommandBase((parameter, command) =>
        {
            // An empty session is never written; the user gets a status error instead.
            if (Model.Requests == null || Model.Requests.Count < 1)
            {
                Model.Window.Statusbar.ShowStatusError("There are no requests to save yet. Please add new requests.");
                return;
            }

            // A session that has never been saved has no file name, so the command hands over to
            // Save As with the same parameter.
            if (string.IsNullOrEmpty(Model.FileName))
            {
                SaveAsSessionCommand.Execute(parameter);
                return;
            }

            // Any existing file is deleted before it is rewritten.
            if (File.Exists(Model.FileName))
                File.Delete(Model.FileName);

            // The refresh flag is set before writing so the window's watcher doesn't reload the
            // file being saved. It is cleared again 3000 ms later on the dispatcher.
            Model.Window.NoWatcherRefresh = true;
            
            // The extension is lowercased first, so ".HTTP" also selects the .http writer.
            if (Path.GetExtension(Model.FileName).ToLower() == ".http")
            {
                var importer = new VisualStudioRestFileImporter();
                importer.ToHttpFile(Model.FileName, Model.Requests.ToList(), Model.StressTester.Options);
            }
            else
            {
                var parser = new SessionParser();
                parser.Save(Model.Requests.ToList(), Model.FileName, Model.StressTester.Options);
            }
            Model.Configuration.AddRecentFile(Model.FileName);

            // fake delay so watcher doesn't pick this up
            Model.Window.Dispatcher.Delay(3000, () =>
            {
                Model.Window.NoWatcherRefresh = false; 
            }, DispatcherPriority.Normal);

            Model.Window.Statusbar.ShowStatusSuccess("Session file saved.");
        }, (p, c) => true);
    }


    /// <summary>
    /// Saves the file as a new document (always).
    /// </summary>
    public CommandBase SaveAsSessionCommand { get; set; }

    private void SaveAsSession()
    {
        SaveAsSessionCommand = new CommandBase((parameter, command) =>
        {
            if (Model.Requests == null || Model.Requests.Count < 1)
            {
                Model.Window.Statusbar.ShowStatusError("There are no requests to save yet. Please add new requests.");
                return;
            }

            string fileName = null;
            string folder = null;

            // The dialog is pre-filled from the current file's name (without extension) and
            // folder. Without a current file, it uses wsApp.Configuration.LastFolderPath, then the
            // folder of LastFileName. If none of these are set, both values stay null.
            if (!string.IsNullOrEmpty(Model.FileName))
            {
                fileName = Path.GetFileNameWithoutExtension(Model.FileName);
                folder = Path.GetDirectoryName(Model.FileName);
            }
            else if (!string.IsNullOrEmpty(wsApp.Configuration.LastFolderPath))
                folder = wsApp.Configuration.LastFolderPath;
            else if (!string.IsNullOrEmpty(wsApp.Configuration.LastFileName))
                folder = Path.GetDirectoryName(wsApp.Configuration.LastFileName);

            // OverwritePrompt is off, so an existing file the user picks is deleted and replaced
            // below without asking.
            var dlg = new SaveFileDialog()
            {
                CheckPathExists = true,
                FileName = fileName,
                InitialDirectory = folder,
                DefaultExt = "websurge",
                Filter = "WebSurge files (*.websurge)|*.websurge|" +
                         "Visual Studio Http Files (*.http)|*.http|" +
                         "All Files (*.*)|*.*",
                OverwritePrompt = false,
                Title = "WebSurge Session File",                
                RestoreDirectory = true
            };

            bool? result = dlg.ShowDialog();

            if (result.HasValue && result.Value)
            {
                if (File.Exists(dlg.FileName))
                    File.Delete(dlg.FileName);

                // remove empty requests that can be discarded
                var remove = new HashSet<HttpRequestData>();
                foreach (var req in Model.Requests)
                {
                    if (req.Url == "http://" || req.Url == "https://")
                        remove.Add(req);                    
                }

                foreach (var req in remove)
                {
                    Model.Requests.Remove(req);
                }

                Model.Window.NoWatcherRefresh = true;

                if (Path.GetExtension(dlg.FileName).ToLower() == ".http")
                {
                    var importer = new VisualStudioRestFileImporter();
                    importer.ToHttpFile(dlg.FileName, Model.Requests.ToList(), Model.StressTester.Options);
                }
                else
                {
                    var parser = new SessionParser();
                    parser.Save(Model.Requests.ToList(), dlg.FileName, Model.StressTester.Options);
                }

                // fake delay so watcher doesn't pick this up
                Model.Window.Dispatcher.Delay(3000, () => Model.Window.NoWatcherRefresh = false, DispatcherPriority.Normal);

                // The session now points at the chosen path, so later plain Save commands write
                // there.
                Model.FileName = dlg.FileName;
                Model.Configuration.AddRecentFile(Model.FileName);
                Model.Window.Statusbar.ShowStatusSuccess("Session file saved.");
              
            }
        }, (p, c) => true);
    }


    public CommandBase EditSessionCommand { get; set; }
    private void EditSession()
    {
        // The session file is opened in an external text editor, and a watcher is attached to it.
        // The command can execute only while FileName is set and the file exists on disk.
        EditSessionCommand = new CommandBase((parameter, command) =>
        {
            if (string.IsNullOrEmpty(Model.FileName))
                return;

            wsApp.OpenFileInTextEditor(Model.FileName);

            Model.Window.AttachWatcher(Model.FileName);
        }, (p, c) => !string.IsNullOrEmpty(Model.FileName) && File.Exists(Model.FileName));
    }

    /// <summary>
    /// Closes the current session.
    /// </summary>
    public CommandBase CloseSessionCommand { get; set; }

    private void CloseSession()
    {
        CloseSessionCommand = new CommandBase((parameter, command) =>
        {
            bool restart = false;

            string p = parameter as string;
            // Only the exact parameter "New" counts as a restart, which additionally rebinds the
            // window and reports a new session instead of a closed one.
            restart = (p != null && p == "New");

            // Clears the requests, the file name and LastFileName, runs the new-request command,
            // then resets the stress test options to a fresh StressTesterConfiguration.
            Model.Requests.Clear();
            Model.FileName = null;
            Model.Configuration.LastFileName = null;

            Model.Commands.Session.NewRequestCommand.Execute(null);

            Model.StressTester.Options = new StressTesterConfiguration();

            if (!restart) 
                Model.Window.Statusbar.ShowStatusSuccess("Session closed.");
            else
            {
                Model.Window.RebindDataBindings();
                Model.Window.Statusbar.ShowStatusSuccess("New Session opened.");
            }

            // Title is raised last, after FileName has been cleared, so bound UI re-reads it.
            Model.OnPropertyChanged(nameof(Model.Title));
        }, (p, c) => true);
    }


    /// <summary>
    /// Displays the request capture window
    /// </summary>
    public CommandBase CaptureRequestsCommand { get; set; }

    private void CaptureRequests()
    {
        CaptureRequestsCommand = new CommandBase((parameter, command) =>
        {
            // A new capture window is created on every call and shown without blocking, owned by
            // the main window.
            var dlg = new RequestCaptureWindow();            
            dlg.Owner = Model.Window;
            dlg.Show();
        }, (p, c) => true);
    }

    public CommandBase RecentFilesDropdownCommand { get; set; }

    private void RecentFilesDropdown()
    {
        RecentFilesDropdownCommand = new CommandBase((parameter, command) =>
        {
            // With no recent files, no menu is built or shown.
            if (Model.Configuration.RecentFiles == null || Model.Configuration.RecentFiles.Count == 0)
                return;

            var menu = new ContextMenu();
            MenuItem item;

            var margin = new Thickness(5, 0, 0, 0);
            // new file
            item = new MenuItem()
            {
                Header = "Open New Session",
                FontWeight = FontWeights.SemiBold,
                Command = Model.Commands.File.CloseSessionCommand,
                CommandParameter = "New",
                Icon = new ImageAwesome()
                {
                    Icon = EFontAwesomeIcon.Solid_Upload,
                    PrimaryColor = Brushes.Green,
                    Height = 20,
                    Margin = margin
                }
            };
            menu.Items.Add(item);

            menu.Items.Add(new Separator());

            foreach (var fn in Model.Configuration.RecentFiles)
            {
                // Recent files that no longer exist are left out of the menu but stay in the
                // configuration list.
                if (File.Exists(fn))
                {
                    item = new MenuItem()
                    {
                        Command = Model.Commands.File.OpenRecentFileCommand,
                        CommandParameter = fn,
                        Icon = new Image()
                        {
                            Source = new BitmapImage(
                                new Uri("pack://application:,,,/WebSurge;component/assets/WebSurgeLogo-256.png")),
                            Height = 20,
                            Margin = margin
                        }
                    };

                    // The header stacks the file name in semi-bold above its directory, shown
                    // smaller in the BlueItem resource brush.
                    var stack = new StackPanel() {Orientation = Orientation.Vertical};
                    var tb = new TextBlock() {FontWeight = FontWeights.SemiBold, Text = Path.GetFileName(fn)};
                    stack.Children.Add(tb);

                    tb = new TextBlock()
                    {
                        Text = Path.GetDirectoryName(fn),
                        Foreground = Application.Current.Resources["BlueItem"] as SolidColorBrush,
                        FontSize = 11.5
                    };
                    stack.Children.Add(tb);

                    item.Header = stack;

                    menu.Items.Add(item);
                }
            }

            // The menu is opened, attached to the recent-files toolbar button, and its first item
            // is focused for keyboard use; IsOpen is set both before and after the focus call.
            menu.Focus();
            menu.IsOpen = true;
            Model.Window.ToolButtonRecentFiles.ContextMenu = menu;
            item = menu.Items[0] as MenuItem;
            item.Focus();
            menu.IsOpen = true;
        }, (p, c) => true);
    }


    /// <summary>
    /// Opens a recently loaded file
    /// </summary>
    public CommandBase OpenRecentFileCommand { get; set; }

    private void OpenRecentFile()
    {
        OpenRecentFileCommand = new CommandBase((parameter, command) =>
        {
            var fileName = parameter as string;

            // Null, empty and missing paths are reported with the given path appended, which is
            // empty when the parameter is null.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                Model.Window.Statusbar.ShowStatusError("File does not exist: " + fileName);
                return;
            }

            // After opening, the status bar shows only the file name, not the full path.
            Model.Window.OpenFile(fileName);

            Model.Window.Statusbar.ShowStatusSuccess("Loaded file: " + Path.GetFileName(fileName));
        }, (p, c) => true);
    }
}
