using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FCModHub.Models;

namespace FCModHub.Converters;

/// <summary>
/// Colours the status glyph. Bound as a multi-binding of the mod's <see cref="ModStatus"/> and the
/// window's ActualThemeVariant; the second value picks the dark or light shade, so the colour is
/// recomputed when the theme switches.
/// </summary>
public class StatusToColorConverter : IMultiValueConverter
{
    private static readonly IBrush LightCopied = new ImmutableSolidColorBrush(Color.Parse("#FF1E8E3E"));
    private static readonly IBrush LightNotFound = new ImmutableSolidColorBrush(Color.Parse("#FFC42B1C"));
    private static readonly IBrush LightError = new ImmutableSolidColorBrush(Color.Parse("#FFC75A00"));
    private static readonly IBrush LightUnknown = new ImmutableSolidColorBrush(Color.Parse("#FF6B6B6B"));
    private static readonly IBrush DarkCopied = new ImmutableSolidColorBrush(Color.Parse("#FF6CCB8A"));
    private static readonly IBrush DarkNotFound = new ImmutableSolidColorBrush(Color.Parse("#FFFF7B72"));
    private static readonly IBrush DarkError = new ImmutableSolidColorBrush(Color.Parse("#FFFFB35C"));
    private static readonly IBrush DarkUnknown = new ImmutableSolidColorBrush(Color.Parse("#FFA0A0A0"));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = values.Count > 0 ? values[0] : null;
        var dark = values.Count > 1 && values[1] is ThemeVariant variant &&
                   (variant == ThemeVariant.Dark || variant.InheritVariant == ThemeVariant.Dark);

        return status switch
        {
            ModStatus.Copied => dark ? DarkCopied : LightCopied,
            ModStatus.NotFound => dark ? DarkNotFound : LightNotFound,
            ModStatus.Error => dark ? DarkError : LightError,
            _ => dark ? DarkUnknown : LightUnknown
        };
    }
}
