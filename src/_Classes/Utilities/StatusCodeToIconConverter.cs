/*
 * WPF value converter that maps a status code string to a FontAwesome icon or a brush, depending
 * on the binding's target type. Codes are compared as strings: a code that sorts before "300"
 * means success, one before "500" a warning, and any other code an error. A null code gives a
 * question icon or yellow. For example, "204" gives a check and SeaGreen, "404" a triangle and
 * Goldenrod, and "503" a times-circle and Red. Other target types receive the input value
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WebSurge._Classes.Utilities;

/// <summary>
/// Converts HttpStatus Code to an icon
/// </summary>
public class StatusCodeToIconConverter : IValueConverter
{

    #region IValueConverter Members

    /// <summary>
    /// A value that is not a string is treated like null, because of the "as string" cast.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string code = value as string;

        if (targetType == typeof(FontAwesome6.EFontAwesomeIcon))
        {
            if (code == null)
                return FontAwesome6.EFontAwesomeIcon.Regular_QuestionCircle;

            // Uses string ordering, not numeric ordering. For three-digit codes such as "299" and
            // "301" this matches numeric order.
            if (code.CompareTo("300") == -1)
                return FontAwesome6.EFontAwesomeIcon.Regular_CheckCircle;
            if (code.CompareTo("500") == -1)
                return FontAwesome6.EFontAwesomeIcon.Solid_ExclamationTriangle;
            if (code.CompareTo("500") > -1)
                return FontAwesome6.EFontAwesomeIcon.Solid_TimesCircle;

            return FontAwesome6.EFontAwesomeIcon.Regular_QuestionCircle;
        }
        else if (targetType == typeof(System.Windows.Media.Brush))
        {
            if (code == null)
                return System.Windows.Media.Brushes.Yellow;

            if (code.CompareTo("300") == -1)
                return System.Windows.Media.Brushes.SeaGreen;
            if (code.CompareTo("500") == -1)
                return System.Windows.Media.Brushes.Goldenrod;
            if (code.CompareTo("500") > -1)
                return System.Windows.Media.Brushes.Red;

            return System.Windows.Media.Brushes.Yellow;
        }
        // Target types other than an icon or a brush get the original value back.
        return value;
    }

    /// <summary>
    /// Conversion is one-way; the value is returned unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value;
    }

    #endregion
}
