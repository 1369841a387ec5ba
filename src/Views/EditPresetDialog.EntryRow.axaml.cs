/*
 * Builds the visual content of one preset entry row for the edit preset dialog as a four-column
 * grid whose children bind to the entry held in the row's DataContext. The row shows a status
 * glyph, then either a striped separator banner with an editable label or the mod's display label,
 * then a smart-search button and a priority badge. Bindings on the entry's flags and the mod's
 * status decide which of these pieces are visible. Brushes come from dynamic resources, so colours
 * follow theme changes without rebuilding the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using FCModHub.ViewModels;
using System;

namespace FCModHub.Views;

public partial class EditPresetDialog : ReactiveWindow<EditPresetViewModel>, IDisposable
{
    // Content of a single preset entry row.
    private Control BuildEntryRow()
    {
        // The columns hold the status icon (sized to its content), the stretching label area, the
        // search button, and a fixed 35-wide slot for the 30-wide index badge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,35"),
            Margin = new Thickness(3, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Status icon
        var statusIcon = new TextBlock
        {
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 25
        };
        Grid.SetColumn(statusIcon, 0);
        // The converter is looked up by key in the resource tree. If the lookup fails, the `as`
        // cast yields null and the raw status is shown. FallbackValue supplies the question mark
        // when the path cannot be resolved, for example while Mod is null.
        statusIcon.Bind(TextBlock.TextProperty, new Binding("Mod.Status")
        {
            Converter = this.FindResource("StatusToIconConverter") as IValueConverter,
            FallbackValue = "❓"
        });
        // Column 0 is Auto, so when ShowStatusIcon is false the hidden icon takes no width and the
        // label area shifts left.
        statusIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowStatusIcon"));
        // The colour depends on both the status and the window's actual theme variant, so the
        // converter re-runs when the theme switches between light and dark. The ancestor is
        // searched in the visual tree, so it resolves only after the row is attached under a
        // Window.
        statusIcon.Bind(TextBlock.ForegroundProperty, new MultiBinding
        {
            Converter = this.FindResource("StatusToColorConverter") as IMultiValueConverter,
            Bindings =
            {
                new Binding("Mod.Status"),
                new Binding("ActualThemeVariant")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window),
                        Tree = TreeType.Visual
                    }
                }
            }
        });
        row.Children.Add(statusIcon);

        // Separator row
        var separatorGrid = new Grid
        {
            Margin = new Thickness(5, 0, 5, 0),
            Height = 30
        };
        Grid.SetColumn(separatorGrid, 1);
        // Spanning columns 1 to 3 lets the banner use the width of the label, search and number
        // slots. Whether those other cells also appear is decided by their own visibility
        // bindings.
        Grid.SetColumnSpan(separatorGrid, 3);
        separatorGrid.Bind(Visual.IsVisibleProperty, new Binding("IsSeparator"));

        var separatorBorder = new Border
        {
            Height = 24,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // DynamicResourceExtension keeps the brush live, so it picks up a new value when the
        // theme's resources change.
        separatorBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HubSelectedBrush"));

        var separatorPanel = new Panel();

        // The geometry is a run of parallel diagonal segments spaced 10 units apart. UniformToFill
        // scales it to cover the panel, and the border's ClipToBounds and rounded corners trim the
        // overflow, leaving a hatched band.
        var stripes = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M -10,30 L 10,-10 M 0,30 L 20,-10 M 10,30 L 30,-10 M 20,30 L 40,-10 M 30,30 L 50,-10 M 40,30 L 60,-10 M 50,30 L 70,-10 M 60,30 L 80,-10 M 70,30 L 90,-10 M 80,30 L 100,-10 M 90,30 L 110,-10 M 100,30 L 120,-10 M 110,30 L 130,-10 M 120,30 L 140,-10 M 130,30 L 150,-10 M 140,30 L 160,-10 M 150,30 L 170,-10 M 160,30 L 180,-10 M 170,30 L 190,-10 M 180,30 L 200,-10 M 190,30 L 210,-10 M 200,30 L 220,-10 M 210,30 L 230,-10 M 220,30 L 240,-10 M 230,30 L 250,-10 M 240,30 L 260,-10 M 250,30 L 270,-10 M 260,30 L 280,-10 M 270,30 L 290,-10 M 280,30 L 300,-10 M 290,30 L 310,-10 M 300,30 L 320,-10 M 310,30 L 330,-10 M 320,30 L 340,-10 M 330,30 L 350,-10 M 340,30 L 360,-10 M 350,30 L 370,-10 M 360,30 L 380,-10 M 370,30 L 390,-10 M 380,30 L 400,-10 M 390,30 L 410,-10 M 400,30 L 420,-10 M 410,30 L 430,-10 M 420,30 L 440,-10 M 430,30 L 450,-10 M 440,30 L 460,-10 M 450,30 L 470,-10 M 460,30 L 480,-10 M 470,30 L 490,-10 M 480,30 L 500,-10"),
            StrokeThickness = 8,
            Stretch = Stretch.UniformToFill,
            Opacity = 0.4
        };
        stripes.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("HubPrimaryBrush"));
        separatorPanel.Children.Add(stripes);

        var separatorLabel = new TextBox
        {
            Watermark = "(Separator)",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 14
        };
        // TwoWay writes label edits straight back into the entry's Tag, a separator's label.
        separatorLabel.Bind(TextBox.TextProperty, new Binding("Tag") { Mode = BindingMode.TwoWay });
        separatorLabel.Bind(TextBox.ForegroundProperty, new DynamicResourceExtension("HubPrimaryBrush"));
        separatorLabel.KeyDown += SeparatorLabelTextBox_KeyDown;
        // The label is added after the stripes, and later Panel children draw on top, so the text
        // sits over the hatching.
        separatorPanel.Children.Add(separatorLabel);

        separatorBorder.Child = separatorPanel;
        separatorGrid.Children.Add(separatorBorder);
        row.Children.Add(separatorGrid);

        // Mod row
        var nameGrid = new Grid
        {
            Margin = new Thickness(5, 0, 5, 0)
        };
        Grid.SetColumn(nameGrid, 1);
        // The leading ! negates IsSeparator inside the binding, so for any entry exactly one of
        // this grid and the separator grid is visible.
        nameGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsSeparator"));

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubTextBrush"));
        nameGrid.Children.Add(nameText);
        row.Children.Add(nameGrid);

        // Smart search button
        var searchButton = new Button
        {
            Content = "🔎",
            BorderThickness = new Thickness(1),
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 14,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(searchButton, 2);
        // The row's DataContext is the entry, not the dialog's view model. The command is
        // therefore reached through the owning window's DataContext, found by walking the logical
        // tree.
        searchButton.Bind(Button.CommandProperty, new Binding("DataContext.SmartSearchCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
                Tree = TreeType.Logical
            }
        });
        ToolTip.SetTip(searchButton, "Smart search for replacement mods");
        // The converter derives visibility from the mod status, so the button appears only for
        // statuses it maps to visible.
        searchButton.Bind(Visual.IsVisibleProperty, new Binding("Mod.Status")
        {
            Converter = this.FindResource("StatusToNotFoundVisibilityConverter") as IValueConverter
        });
        searchButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("HubWarningSurfaceBrush"));
        searchButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("HubWarningBrush"));
        // This style and the next target the ContentPresenter inside the button template on hover
        // and press, where the theme would otherwise swap in its own background. Keeping the
        // warning surface brush there stops the button's colour from changing under interaction.
        // Buttons with the accent class are excluded.
        searchButton.Styles.Add(new Style(x => x.OfType<Button>().Not(y => y.Class("accent")).Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HubWarningSurfaceBrush")) }
        });
        searchButton.Styles.Add(new Style(x => x.OfType<Button>().Not(y => y.Class("accent")).Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HubWarningSurfaceBrush")) }
        });
        row.Children.Add(searchButton);

        // Order number
        var indexBorder = new Border
        {
            Width = 30,
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(indexBorder, 3);
        indexBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HubSelectedBrush"));
        // The badge's visibility is bound independently of IsSeparator. If both flags are true,
        // the separator banner and this badge share column 3.
        indexBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowPriorityNumber"));

        var indexText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        indexText.Bind(TextBlock.TextProperty, new Binding("PriorityNumber"));
        indexText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HubTextBrush"));
        indexBorder.Child = indexText;
        row.Children.Add(indexBorder);

        return row;
    }
}
