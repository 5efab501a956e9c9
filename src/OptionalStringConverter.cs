/*
 * Shows the text passed as ConverterParameter only when the bound flag is false, and returns an
 * empty string when it is true.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace JottiQ
{
    /// <summary>
    /// Converter to allow properties to be optionally shown
    /// </summary>
    public class OptionalStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value makes this unboxing throw.
            bool showOptionalString = (bool)value;
            string optionalString = (string)parameter;
            if (showOptionalString)
            {
                return "";
            }

            else
            {
            
                return optionalString;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning UnsetValue leaves the source unchanged on a two-way binding.
            return DependencyProperty.UnsetValue;
        }
    }
}
