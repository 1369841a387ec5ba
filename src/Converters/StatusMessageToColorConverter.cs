using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FCModHub.Converters;

/// <summary>
/// Colours an archive tile from three bools: whether the archive is active, whether the pointer is
/// over the tile and whether the tile is selected. ConverterParameter "BgOnly" returns the
/// background, "BorderOnly" the border. The colours are translucent so they read on both themes.
/// </summary>
public class StatusMessageToColorConverter : IMultiValueConverter
{
    private static readonly IBrush ActiveBackground = new ImmutableSolidColorBrush(Color.Parse("#3327A05A"));
    private static readonly IBrush HoverBackground = new ImmutableSolidColorBrush(Color.Parse("#33808080"));
    private static readonly IBrush SelectedBorder = new ImmutableSolidColorBrush(Color.Parse("#FF27A05A"));
    private static readonly IBrush ActiveBorder = new ImmutableSolidColorBrush(Color.Parse("#8027A05A"));
    private static readonly IBrush IdleBorder = new ImmutableSolidColorBrush(Color.Parse("#40808080"));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var isActive = values.Count > 0 && values[0] is true;
        var isPointerOver = values.Count > 1 && values[1] is true;
        var isSelected = values.Count > 2 && values[2] is true;

        if (string.Equals(parameter as string, "BorderOnly", StringComparison.Ordinal))
        {
            return isSelected ? SelectedBorder : isActive ? ActiveBorder : IdleBorder;
        }

        // Hover wins over the active tint so the pointer is always visible.
        return isPointerOver ? HoverBackground : isActive ? ActiveBackground : Brushes.Transparent;
    }
}
