/*
 * Flips a WPF Visibility for bindings in both directions: Visible becomes Collapsed, and Hidden or
 * Collapsed become Visible. A value that is not a Visibility gives Visible from Convert but
 * Collapsed from ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LordeTo
{

    public class InverseVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Collapsed;
        }
    }
}
