/*
 * Turns a string file path into a BitmapImage decoded at 80 pixels wide for WPF bindings,
 * returning null when the value is null, not a string, or names no existing file; converting back
 * throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FileExplorer.Framework
{
    public class FilePathToImageConverter : IValueConverter
    {
        public object Convert(object path, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (path == null) {
                return null;
            }
            
            if (path is string == false)
            {
                return null;
            }

            if (path is string)
            {
                if (System.IO.File.Exists((string)path) == false)
                {
                    return null;
                }
                
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // UriKind.Absolute requires a full path here; a relative path that passes
                // File.Exists still makes this constructor throw.
                bmp.UriSource = new Uri((string)path, UriKind.Absolute);
                // With only the width set, WPF scales the decoded height to keep the aspect ratio.
                bmp.DecodePixelWidth = 80;
		        bmp.EndInit();
                return bmp;
            } else {
                return null;
            }
        }
	
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
