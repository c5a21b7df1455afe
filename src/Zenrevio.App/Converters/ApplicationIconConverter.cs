/*
 * Turns a file path from a binding into a 32-pixel image. PNG and JPEG files are decoded directly;
 * .ico files are read as icons, and any other file yields the shell's associated icon. Convert
 * checks a process-wide cache keyed by path, ignoring case, and calls Load only on a miss. Loaded
 * images are frozen and cached. Failures return null and are not cached, so the same path is
 * retried on later bindings.
 */
using System.Globalization;

using System.IO;

using System.Windows.Data;

using System.Windows.Media;

namespace Zenrevio.App.Converters;

public sealed class ApplicationIconConverter : IValueConverter
{
    /// <summary>
    /// Shared by every converter instance and never pruned, so each distinct path keeps its image
    /// for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object CacheGate = new();

    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        lock (CacheGate)
        {
            if (Cache.TryGetValue(path, out var cached))
            {
                return cached;
            }
        }

        // The lock is not held while loading, so two callers missing on the same path can both
        // load it; the later write replaces the earlier entry.
        var image = Load(path);
        if (image is not null)
        {
            lock (CacheGate)
            {
                Cache[path] = image;
            }
        }
        return image;
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => System.Windows.Data.Binding.DoNothing;

    private static ImageSource? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var extension = Path.GetExtension(path);
            if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterward.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Decodes at 32 pixels wide, with the height scaled to keep the aspect ratio.
                image.DecodePixelWidth = 32;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                // Freezing lets one cached image be shared across threads and bindings.
                image.Freeze();
                return image;
            }

            // For .ico files this asks for the 32x32 size; for other files it takes the shell's
            // icon, and the using disposes the Icon when the try block ends.
            using var icon = extension.Equals(".ico", StringComparison.OrdinalIgnoreCase)
                ? new System.Drawing.Icon(path, 32, 32)
                : System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null)
            {
                return null;
            }

            var iconImage = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(32, 32));
            iconImage.Freeze();
            return iconImage;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }
}
