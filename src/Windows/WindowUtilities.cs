/*
 * Small WPF helpers with no shared state or call order: searching the element trees up and down,
 * turning a WPF brush into a GDI color, bringing a window to the front, using the clipboard
 * without failing when it is locked, running delayed work on a dispatcher, and finding the
 * documents folder for session files. Each method works only from its arguments, apart from the
 * static star length and the folder path.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WebSurge.Core;

namespace WebSurge.Windows
{
    public static class WindowUtilities
    {
        /// <summary>The nearest ancestor of the given type in the visual tree, or null</summary>
        public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The starting object counts too, so a T that is passed in is returned as it is.
            while (current != null)
            {
                if (current is T match)
                    return match;
                // Visuals move to their visual parent. Other objects, such as content elements,
                // move to their logical parent, so the walk doesn't stop at a node that has no
                // visual parent.
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>The first descendant of the given type in the visual tree, or null</summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            // The search is depth-first: a child's whole subtree is searched before its next
            // sibling, so the first match in that order wins, not the shallowest one.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static System.Drawing.Color BrushToColor(Brush brush)
        {
            // Only a solid brush has one color. Gradient and image brushes, and null, all map to
            // opaque white.
            var color = (brush as SolidColorBrush)?.Color ?? Colors.White;
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>Brings the window to the front, restoring it when minimized</summary>
        public static void ActivateWindow(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            // Setting Topmost and clearing it straight away raises the window above the others
            // without leaving it pinned on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
    }

    public static class ClipboardHelper
    {
        public static void SetText(string text)
        {
            try
            {
                // Null is stored as empty text.
                Clipboard.SetText(text ?? string.Empty);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // the clipboard is locked by another application
            }
        }

        public static string GetText()
        {
            try
            {
                // Gives null both when the clipboard has no text and when it can't be read, so a
                // caller can't tell the two apart.
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }
    }

    public static class GridLengthHelper
    {
        public static GridLength Star { get; } = new GridLength(1, GridUnitType.Star);
    }

    public static class DispatcherExtensions
    {
        /// <summary>Runs the action on the dispatcher after the delay</summary>
        public static void Delay(this Dispatcher dispatcher, int delayMs, Action action,
            DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // The handler stops its own timer on the first tick, so the action runs once, on the
            // dispatcher's thread, no sooner than delayMs.
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(delayMs), priority, (s, e) =>
            {
                ((DispatcherTimer) s).Stop();
                action();
            }, dispatcher);
            timer.Start();
        }
    }

    /// <summary>
    /// Default folder for session files
    /// </summary>
    public static class CloudFolders
    {
        public static string WebSurgeFolder
        {
            get
            {
                // The path is rebuilt on every read. CreateDirectory makes the folder when it is
                // missing and does nothing when it exists, so a caller can write into the returned
                // path at once.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WebSurge");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
