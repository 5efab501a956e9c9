using System;
using System.Windows;
using System.Windows.Data;
using System.IO;

namespace JottiQ
{
    /// <summary>
    /// Converter to convert the item path property to a string used
    /// by the ListView queue for the item's filename.
    /// </summary>
    public class FilenameDisplayConverter : IMultiValueConverter
    {

        /// <summary>
        /// Only values[0] is read, as a string. The setting is read on each call, so toggling it
        /// shows only when the binding converts again.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var displayPath = (string)values[0];
            var filenameString = displayPath;
            // The text after the last directory separator is kept, so "C:\dir\a.txt:s" becomes
            // "a.txt:s" (Path.GetFileName would cut at the stream's colon too).
            if (!Properties.Settings.Default.ShowPathsInQueue)
            {
                // Strip path, keeping just filename.
                filenameString = displayPath.Substring(displayPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            }

            return filenameString;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
