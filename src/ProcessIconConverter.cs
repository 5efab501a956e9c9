/*
 * Maps a bound boolean to a lightbulb image: the lit bulb for true and the dark bulb for false.
 * Both come from relative pack URIs into the images folder of the JottiQ assembly.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows;

namespace JottiQ
{
    /// <summary>
    /// Converter to convert a boolean value to a lightbulb icon
    /// </summary>
    public class ProcessIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws here.
            if ((bool)value)
            {
                // A new BitmapImage is built on every conversion.
                return new BitmapImage(new Uri("/JottiQ;component/images/lightbulb_on.png",UriKind.Relative));
            }
            else
            {
                return new BitmapImage(new Uri("/JottiQ;component/images/lightbulb_off.png",UriKind.Relative));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
