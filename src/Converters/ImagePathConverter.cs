using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace FCModHub.Converters;

/// <summary>
/// Turns a logo path into a <see cref="Bitmap"/>. The path may be a file on disk or an avares://
/// URI. A null or empty path, a missing file or an image that cannot be decoded gives the
/// <see cref="FallbackImage"/> instead.
/// </summary>
public class ImagePathConverter : IValueConverter
{
    private string? _loadedFallbackPath;
    private Bitmap? _fallbackBitmap;

    /// <summary>
    /// File path or avares:// URI of the image shown when the bound path gives none. Empty means
    /// no image at all.
    /// </summary>
    public string? FallbackImage { get; set; } = "avares://FCModHub/Assets/default_logo_placeholder.png";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is string path && !string.IsNullOrWhiteSpace(path)
            ? Load(path) ?? GetFallback()
            : GetFallback();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The fallback is decoded once per converter and shared by every item that needs it.
    /// </summary>
    private Bitmap? GetFallback()
    {
        if (!string.Equals(_loadedFallbackPath, FallbackImage, StringComparison.Ordinal))
        {
            _loadedFallbackPath = FallbackImage;
            _fallbackBitmap = string.IsNullOrWhiteSpace(FallbackImage) ? null : Load(FallbackImage);
        }

        return _fallbackBitmap;
    }

    private static Bitmap? Load(string path)
    {
        try
        {
            if (path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(path);
                if (!AssetLoader.Exists(uri))
                {
                    return null;
                }

                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }

            return File.Exists(path) ? new Bitmap(path) : null;
        }
        catch (Exception exception)
        {
            // Unreadable or undecodable images fall back like missing ones.
            Serilog.Log.Debug(exception, "Could not load image {Path}", path);
            return null;
        }
    }
}
