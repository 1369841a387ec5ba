/*
 * Builds in code the item layouts for two lists: a project row with artwork beside a title, and a
 * file entry with an icon and name on top and a smaller relative-path line below. Each control
 * binds to properties of the item's view model, which it gets from its data context. Brushes come
 * from dynamic resources, so a theme change recolours them. BuildProjectItem needs the window's
 * resources to find its image converter, while BuildFileItem uses no window state and is static.
 */
namespace FCModHub.Views;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FCModHub.ViewModels;

public partial class MainWindow : Window
{
    private Control BuildProjectItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var artwork = new Image
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter is found when the item is built; if the lookup fails or the resource is
        // not an IValueConverter, the binding gets no converter and passes Artwork through
        // unchanged.
        artwork.Bind(Image.SourceProperty, new Binding(nameof(ModProjectViewModel.Artwork))
        {
            Converter = this.FindResource("ImagePathConverter") as IValueConverter
        });
        panel.Children.Add(artwork);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ModProjectViewModel.Title)));
        // A dynamic resource binding keeps tracking the brush, so the title follows a theme switch
        // without the item being rebuilt.
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubTextBrush"));
        panel.Children.Add(title);

        return panel;
    }

    private static Control BuildFileItem()
    {
        var panel = new StackPanel
        {
            Spacing = 2
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };

        var icon = new TextBlock
        {
            Text = "\uD83D\uDCC4",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubTextBrush"));
        header.Children.Add(icon);

        var fileName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        fileName.Bind(TextBlock.TextProperty, new Binding(nameof(ModFileViewModel.FileName)));
        fileName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubTextBrush"));
        header.Children.Add(fileName);

        panel.Children.Add(header);

        var relativePath = new TextBlock
        {
            FontSize = 11
        };
        relativePath.Bind(TextBlock.TextProperty, new Binding(nameof(ModFileViewModel.RelativePath)));
        relativePath.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubMutedBrush"));
        // Hides the path line when RelativePath is null or empty, so such an entry shows only its
        // header, with no blank line below it.
        relativePath.Bind(IsVisibleProperty, new Binding(nameof(ModFileViewModel.RelativePath))
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        panel.Children.Add(relativePath);

        return panel;
    }
}
