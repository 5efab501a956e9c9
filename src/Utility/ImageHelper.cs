using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JottiQ.Utility
{
    public static class ImageHelper
    {
        /// <summary>
        /// Loads an image, such as a multi-size icon, and returns its first frame. The frame's
        /// Decoder holds all of the image's frames.
        /// </summary>
        public static BitmapFrame CreateBitmapFrameFromUri(Uri uri)
        {
            BitmapDecoder decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames[0];
        }

        /// <summary>
        /// Sets the window's icon. Given an icon's frame, the window picks the sizes it needs from
        /// the frame's decoder.
        /// </summary>
        public static void SetWindowIcon(Window window, ImageSource icon)
        {
            window.Icon = icon;
        }
    }
}
