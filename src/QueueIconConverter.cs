/*
 * Picks a queue icon for a JottiItem from its State. For a Done item it also looks at the
 * detection count of its scan result. The item arrives as the first value of a multi-binding, and
 * every branch builds its image through FileAsImageSource.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows;

namespace JottiQ
{
    /// <summary>
    /// Converter to convert the state enum element of a JottiItem into a graphical icon.
    /// </summary>
    public class QueueIconConverter : IMultiValueConverter
    {
        /// <summary>
        /// Joins the file name onto the images folder of the JottiQ component, giving a relative
        /// URI, and wraps it in a new BitmapImage.
        /// </summary>
        private object FileAsImageSource(string file)
        {
            return new BitmapImage(new Uri("/JottiQ;component/images/" + file, UriKind.Relative));
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast yields null for a value that is not a JottiItem, and reading State on
            // null then throws.
            var jottiItem = values[0] as JottiItem;

            switch (jottiItem.State)
            {
                case ItemState.Fresh:
                    return FileAsImageSource("bullet_black.png");
                    
                case ItemState.Done:
                    // With a result present, 0 detections gives a tick, 1 to 3 give a green bug
                    // and 4 or more give a red bug. For example, 3 detections show green and 4
                    // show red.
                    if (jottiItem.JottiResult != null)
                    {
                        JottiResult result = jottiItem.JottiResult;
                        if (result.Detections == 0)
                        {
                            return FileAsImageSource("tick.png");
                        }
                        else if (result.Detections < 4)
                        {
                            return FileAsImageSource("green_bug.png");
                        }
                        else
                        {
                            return FileAsImageSource("red_bug.png");
                        }
                    }
                    else
                    {
                        // With no result, a zero-size item still counts as clean and gets a tick.
                        // Any other size shows the error icon.
                        if (jottiItem.Size == 0)
                        {
                            return FileAsImageSource("tick.png");
                        }
                        else
                        {
                            return FileAsImageSource("error.png");
                        }
                        
                    }
                    
                case ItemState.Error:
                    return FileAsImageSource("error.png");
                case ItemState.NeedResults:
                    return FileAsImageSource("hourglass.png");
                case ItemState.NeedNumberCheck:
                    return FileAsImageSource("tag_purple.png");
                case ItemState.NeedScan:
                    return FileAsImageSource("world_go.png");
                // Any State value not listed above falls back to the error icon.
                default:
                    return FileAsImageSource("error.png");
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack is not supported, so this converter works only one way.
            throw new NotImplementedException();
        }
    }
}
