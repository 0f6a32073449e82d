// Stand-in for ControlzEx's theme manager: switches the application's base colors for "Light.*"/"Dark.*".
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public string CurrentTheme { get; private set; }

        public void ChangeTheme(Application app, string themeName)
        {
            CurrentTheme = themeName;
            bool dark = themeName.StartsWith("Dark");
            // Sets just two brushes; ControlzEx replaces the whole theme dictionary.
            app.Resources[SystemColors.WindowBrushKey] = dark ? Brushes.Black : Brushes.White;
            app.Resources[SystemColors.WindowTextBrushKey] = dark ? Brushes.WhiteSmoke : Brushes.Black;
        }
    }
}
