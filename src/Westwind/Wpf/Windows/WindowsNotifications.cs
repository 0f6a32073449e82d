/*
 * Shows a tray balloon notification through a Windows Forms NotifyIcon and removes the tray icon
 * again. Each call to ShowNotification disposes the previous icon and builds a fresh one with new
 * event handlers. Clicking the balloon or the icon opens UrlToOpenOnClick and closes the icon.
 * With AutoClose set, the icon is also removed when the balloon closes. Dispose and CloseInstance
 * both release the current icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Westwind.Utilities;

namespace Westwind.Wpf.Windows;

/// <summary>
/// Wrapper around Windows Notification APIs that allows you to display a Windows notification
/// when called in a minimized or non-focused app.
/// </summary>
public class WindowsNotifications : IDisposable
{
    public NotifyIcon Instance { get; set; } = new NotifyIcon();

    /// <summary>
    /// Sets or gets the Url link to open when the notification is clicked
    /// </summary>
    public string UrlToOpenOnClick { get; set; }

    /// <summary>
    /// Optional custom app icon
    /// </summary>
    public Icon TitleIcon { get; set; }

    /// <summary>
    /// Balloon display time in milliseconds, passed to ShowBalloonTip; values below 1 are reset to
    /// 8000.
    /// </summary>
    public int Timeout { get; set; } = 8000;

    public bool AutoClose { get; set; }

    /// <summary>
    /// Shows a windows notification even if the main window is minimized.
    /// Note: this method returns immediately - the notification won't wait
    /// for the method to return.
    /// </summary>
    /// <param name="title">Notification Title</param>
    /// <param name="text">Notification Text</param>
    public void ShowNotification(string title, string text,
        ToolTipIcon messageIcon = ToolTipIcon.Info)
    {
        // The default icon is the one the application ships in its install folder.
        if (TitleIcon == null)
            TitleIcon = new Icon(System.IO.Path.Combine(AppContext.BaseDirectory, "websurge.ico"),
                new Size(32, 32));

        if (Timeout < 1)
            Timeout = 8000;

        // Any icon from an earlier call is disposed, so only one tray icon stays visible; a new
        // one is then created.
        if (Instance != null)
            CloseInstance();

        if (Instance == null)
            Instance = new NotifyIcon();

        Instance.Icon = TitleIcon;
        Instance.Visible = true;
        // The tooltip takes at most 63 characters; a longer title is cut there.
        Instance.Text = title?.Length > 63 ? title.Substring(0, 63) : title;
        Instance.BalloonTipIcon = messageIcon;
        Instance.BalloonTipTitle = title;
        Instance.BalloonTipText = text;

        // Handlers are attached to the newly created instance, so they do not pile up across
        // calls.
        Instance.BalloonTipClicked += (s, e) =>
        {
            ShellUtils.OpenUrl(UrlToOpenOnClick);
            CloseInstance();
        };
        Instance.Click += (s, e) =>
        {
            ShellUtils.OpenUrl(UrlToOpenOnClick);
            CloseInstance();
        };
        Instance.BalloonTipClosed += (s, e) =>
        {
            if (AutoClose)
                CloseInstance();
        };

        Instance.ShowBalloonTip(this.Timeout);
    }

    public void CloseInstance()
    {
        Instance?.Dispose();
        // Cleared so that a later ShowNotification creates a new icon and a repeated close does
        // nothing.
        Instance = null;
    }

    public void Dispose()
    {
        CloseInstance();
    }
}
