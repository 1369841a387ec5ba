/*
 * Builds the visual tree for one row of the mod list in code, as part of the main window class. A
 * transparent, padded border holds a three-column grid. The first column shows a status glyph. The
 * middle area shows either the mod's label or a striped busy bar in the same space. The last
 * column shows a priority badge. Text, colours and visibility come from DataContext bindings or
 * theme resource observables, so a built row follows data and theme changes, and presses on the
 * row go to ModItem_PointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FCModHub.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parallel diagonal segments, each running from y=30 to y=-10 and spaced 10 units apart
        /// along x from -10 to 480; stroked at thickness 10 they form the slanted stripes of the
        /// busy bar.
        /// </summary>
        private const string BusyStripesPathData = "M -10,30 L 10,-10 M 0,30 L 20,-10 M 10,30 L 30,-10 M 20,30 L 40,-10 M 30,30 L 50,-10 M 40,30 L 60,-10 M 50,30 L 70,-10 M 60,30 L 80,-10 M 70,30 L 90,-10 M 80,30 L 100,-10 M 90,30 L 110,-10 M 100,30 L 120,-10 M 110,30 L 130,-10 M 120,30 L 140,-10 M 130,30 L 150,-10 M 140,30 L 160,-10 M 150,30 L 170,-10 M 160,30 L 180,-10 M 170,30 L 190,-10 M 180,30 L 200,-10 M 190,30 L 210,-10 M 200,30 L 220,-10 M 210,30 L 230,-10 M 220,30 L 240,-10 M 230,30 L 250,-10 M 240,30 L 260,-10 M 250,30 L 270,-10 M 260,30 L 280,-10 M 270,30 L 290,-10 M 280,30 L 300,-10 M 290,30 L 310,-10 M 300,30 L 320,-10 M 310,30 L 330,-10 M 320,30 L 340,-10 M 330,30 L 350,-10 M 340,30 L 360,-10 M 350,30 L 370,-10 M 360,30 L 380,-10 M 370,30 L 390,-10 M 380,30 L 400,-10 M 390,30 L 410,-10 M 400,30 L 420,-10 M 410,30 L 430,-10 M 420,30 L 440,-10 M 430,30 L 450,-10 M 440,30 L 460,-10 M 450,30 L 470,-10 M 460,30 L 480,-10 M 470,30 L 490,-10 M 480,30 L 500,-10";

        /// <summary>
        /// Builds one mod-list row. All bindings resolve against the row's DataContext, which must
        /// expose Mod.Status, ShowStatusIcon, IsBusy, DisplayLabel, ShowPriorityNumber and PriorityNumber.
        /// </summary>
        private Control BuildModItemView()
        {
            // A transparent brush, unlike a null background, makes the whole padded area
            // hit-testable, so a press anywhere in the row raises PointerPressed.
            var root = new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                Padding = new Thickness(3)
            };
            root.PointerPressed += ModItem_PointerPressed;

            // Auto sizes to the 25-wide icon, the star column takes the remaining width for the
            // name, and the fixed 35 leaves slack around the 30-wide badge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,35"),
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Child = grid;

            // Status icon
            var statusIcon = new TextBlock
            {
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 25
            };
            Grid.SetColumn(statusIcon, 0);
            grid.Children.Add(statusIcon);
            // The converter is looked up by key when the row is built; FallbackValue is shown when
            // the Mod.Status path cannot be resolved, for example while Mod is null.
            statusIcon.Bind(TextBlock.TextProperty, new Binding("Mod.Status")
            {
                Converter = this.FindResource("StatusToIconConverter") as IValueConverter,
                FallbackValue = "❓"
            });
            statusIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowStatusIcon"));
            // The colour depends on both the status and the theme variant; the second binding
            // climbs to the hosting Window so a theme switch re-runs the converter.
            statusIcon.Bind(TextBlock.ForegroundProperty, new MultiBinding
            {
                Converter = this.FindResource("StatusToColorConverter") as IMultiValueConverter,
                Bindings =
                {
                    new Binding("Mod.Status"),
                    new Binding("ActualThemeVariant")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                    }
                }
            });

            // Busy bar
            var busyGrid = new Grid
            {
                Margin = new Thickness(5, 0, 5, 0),
                Height = 30
            };
            Grid.SetColumn(busyGrid, 1);
            // Spanning both columns lets the bar take the badge space too, but the badge is added
            // later, so when ShowPriorityNumber is true it draws over the bar's right end.
            Grid.SetColumnSpan(busyGrid, 2);
            grid.Children.Add(busyGrid);
            busyGrid.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

            var busyBar = new Border
            {
                Height = 24,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            busyGrid.Children.Add(busyBar);
            // GetResourceObservable re-resolves the key, so the brush changes along with the
            // active theme instead of being read once.
            busyBar.Bind(Border.BackgroundProperty, busyBar.GetResourceObservable("HubSelectedBrush"));

            var busyPanel = new Panel();
            busyBar.Child = busyPanel;

            // UniformToFill scales the geometry to cover the bar while keeping its aspect ratio,
            // and the bar's ClipToBounds crops whatever overflows.
            var stripes = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(BusyStripesPathData),
                StrokeThickness = 10,
                Stretch = Stretch.UniformToFill,
                Opacity = 0.4
            };
            busyPanel.Children.Add(stripes);
            stripes.Bind(Shape.StrokeProperty, stripes.GetResourceObservable("HubPrimaryBrush"));

            // Added after the stripes in the same Panel, so the label is drawn on top of them.
            var busyText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14
            };
            busyPanel.Children.Add(busyText);
            busyText.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
            busyText.Bind(TextBlock.ForegroundProperty, busyText.GetResourceObservable("HubPrimaryBrush"));

            // Name
            var nameGrid = new Grid
            {
                Margin = new Thickness(5, 0, 5, 0)
            };
            Grid.SetColumn(nameGrid, 1);
            grid.Children.Add(nameGrid);
            // The inverse of the busy bar's binding, so exactly one of the name and the busy bar
            // shows DisplayLabel.
            nameGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsBusy"));

            // CharacterEllipsis cuts long labels to fit the star column instead of widening the
            // row.
            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameGrid.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("HubTextBrush"));

            // Badge
            var badge = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Width = 30,
                Height = 25,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The badge shares the star-free third column only, so it never shifts the name's
            // width when hidden.
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("HubSelectedBrush"));
            badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("HubBorderBrush"));
            badge.Bind(Visual.IsVisibleProperty, new Binding("ShowPriorityNumber"));

            var badgeText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new Binding("PriorityNumber"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("HubTextBrush"));

            // The row sets no DataContext of its own; it uses whatever context it gets where root
            // is placed.
            return root;
        }
    }
}
