using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalmeLio.Converters;

/// <summary>Convierte la URL de un logo o póster en imagen; nada si la URL está vacía o no sirve.</summary>
public class UrlToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => TryLoad(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public static ImageSource? TryLoad(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        try
        {
            return new BitmapImage(uri);
        }
        catch
        {
            return null;
        }
    }
}
