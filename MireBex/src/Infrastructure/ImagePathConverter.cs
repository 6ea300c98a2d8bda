using System;
using System.Globalization;
using System.Windows.Data;

namespace MireBex.Infrastructure
{
    /// <summary>A product image path to a bitmap; the parameter is the decode width in pixels. Null when there is none.</summary>
    public class ImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int.TryParse(parameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var width);
            return ProductImages.Load(value as string, width);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
