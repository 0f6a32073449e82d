// Stand-in for FontAwesome6.Fonts.Net: the icon font isn't available, so an icon is drawn as the
// first letter of its name, in a font loaded from the Fonts folder when one is there.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/fonts", "FontAwesome6.Fonts")]

namespace FontAwesome6
{
    public enum EFontAwesomeIcon
    {
        None,
        Regular_CheckCircle, Regular_QuestionCircle,
        Solid_Ban, Solid_Bullseye, Solid_CaretDown, Solid_Circle, Solid_CircleHalfStroke, Solid_Cloud,
        Solid_Eraser, Solid_ExclamationTriangle, Solid_FloppyDisk, Solid_FolderOpen, Solid_Forward, Solid_Gear,
        Solid_PenToSquare, Solid_Play, Solid_RotateLeft, Solid_Stop, Solid_TimesCircle, Solid_Upload,
        Solid_UpRightFromSquare, Solid_User, Solid_UserCheck
    }
}

namespace FontAwesome6.Fonts
{
    public static class FontAwesomeFonts
    {
        public static FontFamily IconFont { get; private set; } = new FontFamily("Segoe UI");

        /// <summary>
        /// Uses the first font file of the folder for the icons
        /// </summary>
        public static void LoadAllStyles(string fontFolder)
        {
            if (Directory.Exists(fontFolder) &&
                Directory.EnumerateFiles(fontFolder).Any(f => f.EndsWith(".ttf") || f.EndsWith(".otf")))
                IconFont = System.Windows.Media.Fonts.GetFontFamilies(fontFolder).FirstOrDefault() ?? IconFont;
        }
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon),
            typeof(EFontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(EFontAwesomeIcon.None, (d, e) => ((ImageAwesome) d).Render()));

        public static readonly DependencyProperty PrimaryColorProperty = DependencyProperty.Register(nameof(PrimaryColor),
            typeof(Brush), typeof(ImageAwesome), new PropertyMetadata(Brushes.Gray, (d, e) => ((ImageAwesome) d).Render()));

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(nameof(Foreground),
            typeof(Brush), typeof(ImageAwesome), new PropertyMetadata(null, (d, e) => ((ImageAwesome) d).Render()));

        public EFontAwesomeIcon Icon { get => (EFontAwesomeIcon) GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public Brush PrimaryColor { get => (Brush) GetValue(PrimaryColorProperty); set => SetValue(PrimaryColorProperty, value); }
        public Brush Foreground { get => (Brush) GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        private void Render()
        {
            var name = Icon.ToString();
            // Solid_Play gives "P" and None gives "N"; FontAwesome6 draws the icon's own glyph.
            var letter = name.Contains('_') ? name.Substring(name.IndexOf('_') + 1, 1) : name.Substring(0, 1);
            var text = new FormattedText(letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(FontAwesomeFonts.IconFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                16, Foreground ?? PrimaryColor, 1.0);
            Source = new DrawingImage(new GeometryDrawing(Foreground ?? PrimaryColor, null, text.BuildGeometry(new Point(0, 0))));
        }
    }
}
