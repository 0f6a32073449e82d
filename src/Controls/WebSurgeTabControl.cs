using MahApps.Metro.Controls;

namespace WebSurge.Controls
{
    /// <summary>
    /// The tab control of the main content: request editor, preview and results
    /// </summary>
    public class WebSurgeTabControl : MetroTabControl
    {
    }
}
