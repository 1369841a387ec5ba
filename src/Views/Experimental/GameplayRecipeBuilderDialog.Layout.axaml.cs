/*
 * Builds the whole Gameplay Recipes beta dialog in code instead of loading its markup. The layout
 * has a header for choosing the football style and the mod and recipe collections, and a
 * three-column body: the variant list with placement choices, the selected variant's details, and
 * the options that will be installed. A footer holds progress, status and the Cancel and editor
 * buttons. Every dynamic value is a binding by property name against the DataContext, and each
 * combo writes its Selected* property back two-way. Item templates come from small builder methods
 * that bind to each item's own properties, so reused containers pick up new items.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;

namespace FCModHub.Views.Experimental;

public partial class GameplayRecipeBuilderDialog : ReactiveWindow<GameplayRecipeBuilderViewModel>
{
    /// <summary>
    /// Sets the window's fixed properties and then builds the full visual tree as its Content. The
    /// window Title is a constant string, while the header's large title binds the view model's
    /// Title, so the two can differ. CenterOwner places the window over the owner it is shown with.
    /// ShowInTaskbar false keeps it from adding its own taskbar entry. The root grid puts a 6-pixel
    /// decorative rail to the left of the content column. The content column stacks header, body
    /// and footer in the rows Auto, * and Auto, so the body takes whatever height the header and
    /// footer leave.
    /// </summary>
    private void InitializeComponent()
    {
        Classes.Add("experimental-shell");
        AutomationProperties.SetAutomationId(this, "GameplayRecipeBuilderDialog");
        Title = "Gameplay Recipes — Beta";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FCModHub/Assets/FCModHub.ico")));
        Width = 1260;
        Height = 820;
        MinWidth = 1050;
        MinHeight = 700;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Styles.Add(new StyleInclude(new Uri("avares://FCModHub/Views/Experimental/GameplayRecipeBuilderDialog.axaml"))
        {
            Source = new Uri("avares://FCModHub/Styles/ExperimentalStyles.axaml"),
        });

        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("6,*"),
            Children =
            {
                new Border
                {
                    [Grid.ColumnProperty] = 0,
                    Classes = { "experimental-rail" },
                },
                new Grid
                {
                    [Grid.ColumnProperty] = 1,
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        BuildHeader(),
                        BuildBody(),
                        BuildFooter(),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the header. Its left side holds step 1, which is choosing a football style and
    /// reading its description. Its right side is a fixed 290-pixel panel for the mod collection,
    /// the optional recipe collection and the provenance pills. The combos bind to different
    /// view-model properties, so changing one selection reaches the view model only through its own
    /// SelectedFamily, SelectedProfile or SelectedCollection setter.
    /// </summary>
    private Border BuildHeader()
    {
        // The header sits in the content grid's Auto row, so its height follows the taller of its
        // two columns. For example, it grows when HasMultipleCollections reveals the recipe
        // collection label and combo, or when the pills wrap onto extra rows.
        return new Border
        {
            [Grid.RowProperty] = 0,
            Classes = { "experimental-header" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,290"),
                Children =
                {
                    new StackPanel
                    {
                        // This stack takes the star column, which is all the width the 290-pixel
                        // panel leaves. At the default width of 1260 that is about 1254 − 290 =
                        // 964 pixels, less the header's styled padding. The 24-pixel right margin
                        // keeps the text away from the panel.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 6,
                        Margin = new Thickness(0, 0, 24, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                // The eyebrow text and the beta badge share one horizontal row 8
                                // pixels apart, so the badge follows directly after the step
                                // label.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Below this row, the family combo is disabled whenever
                                        // IsBusy is true, through the negated "!IsBusy" binding
                                        // path. The style description under it keeps to three
                                        // lines and shows the full text in its tooltip, so a long
                                        // description cannot push the header taller than three
                                        // lines.
                                        Text = "STEP 1 · STYLE",
                                        Classes = { "experimental-eyebrow" },
                                    },
                                    new Border
                                    {
                                        Classes = { "beta-badge" },
                                        Child = new TextBlock(),
                                    },
                                },
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Title"),
                                Classes = { "experimental-title" },
                            },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Families"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedFamily") { Mode = BindingMode.TwoWay },
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                Classes = { "experimental-input" },
                                [AutomationProperties.AutomationIdProperty] = "GameplayFamilyCombo",
                                [AutomationProperties.NameProperty] = "Football style",
                                ItemTemplate = new FuncDataTemplate<GameplayFamilyChoice>((choice, _) => BuildFamilyChoiceItem(choice)),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("StyleDescription"),
                                TextWrapping = TextWrapping.Wrap,
                                MaxLines = 3,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                [!ToolTip.TipProperty] = new Binding("StyleDescription"),
                                Classes = { "experimental-note" },
                                [AutomationProperties.AutomationIdProperty] = "GameplayStyleDescription",
                            },
                        },
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "experimental-panel" },
                        Padding = new Thickness(12, 10, 12, 10),
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    // SelectedProfileName is shown separately above the profile
                                    // combo and is limited to two lines with an ellipsis. The
                                    // recipe collection label and its combo are both bound to
                                    // HasMultipleCollections, so they appear and disappear together.
                                    // The provenance pills always show, whatever their count.
                                    Text = "MOD COLLECTION",
                                    Classes = { "experimental-eyebrow-muted" },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedProfileName"),
                                    Classes = { "experimental-section-title" },
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxLines = 2,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new ComboBox
                                {
                                    Classes = { "experimental-input" },
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Profiles"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProfile") { Mode = BindingMode.TwoWay },
                                    [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                    [AutomationProperties.AutomationIdProperty] = "GameplayProfileCombo",
                                    [AutomationProperties.NameProperty] = "Mod collection",
                                    ItemTemplate = new FuncDataTemplate<GameplayBuilderProfileChoice>((choice, _) => BuildProfileChoiceItem(choice)),
                                },
                                new TextBlock
                                {
                                    Text = "RECIPE COLLECTION",
                                    Classes = { "experimental-eyebrow-muted" },
                                    [!Visual.IsVisibleProperty] = new Binding("HasMultipleCollections"),
                                    Margin = new Thickness(0, 3, 0, 0),
                                },
                                new ComboBox
                                {
                                    Classes = { "experimental-input" },
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Collections"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCollection") { Mode = BindingMode.TwoWay },
                                    [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasMultipleCollections"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                    [AutomationProperties.AutomationIdProperty] = "GameplayCollectionCombo",
                                    [AutomationProperties.NameProperty] = "Recipe collection",
                                    ItemTemplate = new FuncDataTemplate<GameplayCollectionChoice>((choice, _) => BuildCollectionChoiceItem(choice)),
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("ProvenancePills"),
                                    Margin = new Thickness(0, 2, 0, 0),
                                    [AutomationProperties.NameProperty] = "Recipe provenance",
                                    ItemsPanel = new FuncTemplate<Panel?>(() => BuildProvenancePanel()),
                                    ItemTemplate = new FuncDataTemplate<GameplayPillViewModel>((pill, _) => BuildPillItem(pill)),
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the main working area. The recipe column, the details column and the install rail are
    /// separated by two 1-pixel divider borders, each in its own grid column.
    /// </summary>
    private Grid BuildBody()
    {
        // Only the middle column stretches. The columns 310, 1, 1 and 320 take 632 fixed pixels,
        // so at the default width (1260 − 6 rail = 1254) the details column gets 622 pixels. At
        // the 1050 minimum it gets 1044 − 632 = 412 pixels, before its own 20-pixel side margins.
        return new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("310,1,*,1,320"),
            Children =
            {
                BuildRecipeColumn(),
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "experimental-vdivider" },
                },
                BuildDetailsColumn(),
                new Border
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "experimental-vdivider" },
                },
                BuildInstallRail(),
            },
        };
    }

    /// <summary>
    /// Builds the left column, which holds step 2 (pick a variant from the recipe list) above step
    /// 3 (where and how to place it). Selecting a list item writes SelectedRecipe back to the view
    /// model.
    /// </summary>
    private Grid BuildRecipeColumn()
    {
        // The rows are Auto, * and Auto, so the heading and the step 3 block keep their natural
        // heights and the recipe list takes the rest. A long list scrolls inside the ListBox while
        // the placement controls stay pinned at the bottom. The column has no bottom margin
        // because the step 3 block adds its own 16 pixels.
        return new Grid
        {
            [Grid.ColumnProperty] = 0,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 16, 18, 0),
            Children =
            {
                new TextBlock
                {
                    // The list in row 1 has no IsEnabled binding, unlike the combos in this
                    // dialog, so the variant selection is not locked by IsBusy here.
                    [Grid.RowProperty] = 0,
                    Text = "STEP 2 · CHOOSE A VARIANT",
                    Classes = { "experimental-eyebrow-muted" },
                    Margin = new Thickness(0, 0, 0, 11),
                },
                new ListBox
                {
                    [Grid.RowProperty] = 1,
                    Classes = { "experimental-plain-list" },
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Recipes"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedRecipe") { Mode = BindingMode.TwoWay },
                    [AutomationProperties.AutomationIdProperty] = "GameplayRecipeList",
                    [AutomationProperties.NameProperty] = "Gameplay recipes",
                    ItemsPanel = new FuncTemplate<Panel?>(() => BuildRecipeListPanel()),
                    ItemTemplate = new FuncDataTemplate<GameplayRecipeChoiceViewModel>((recipe, _) => BuildRecipeChoiceItem(recipe)),
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 2,
                    Spacing = 9,
                    Margin = new Thickness(0, 14, 0, 16),
                    Children =
                    {
                        new Border
                        {
                            // In this block, Destination and "Add options at" are locked by
                            // !IsBusy. "FMM target" takes its enabled state only from
                            // CanChooseTarget, so busy state affects it only through
                            // whatever that property covers.
                            Classes = { "experimental-divider" },
                        },
                        new TextBlock
                        {
                            Text = "STEP 3 · PLACE IT",
                            Classes = { "experimental-eyebrow-muted" },
                            Margin = new Thickness(0, 3, 0, 2),
                        },
                        BuildLabeledRow("Destination", new ComboBox
                        {
                            Classes = { "experimental-input" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Destinations"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDestination") { Mode = BindingMode.TwoWay },
                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                            [AutomationProperties.AutomationIdProperty] = "GameplayDestinationCombo",
                            ItemTemplate = new FuncDataTemplate<GameplayDestinationChoice>((choice, _) => BuildDestinationChoiceItem(choice)),
                        }),
                        BuildLabeledRow("FMM target", new ComboBox
                        {
                            Classes = { "experimental-input" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("TargetProfiles"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTargetProfile") { Mode = BindingMode.TwoWay },
                            [!InputElement.IsEnabledProperty] = new Binding("CanChooseTarget"),
                            [AutomationProperties.AutomationIdProperty] = "GameplayTargetProfileCombo",
                            ItemTemplate = new FuncDataTemplate<GameplayTargetChoice>((choice, _) => BuildTargetChoiceItem(choice)),
                        }),
                        BuildLabeledRow("Add options at", new ComboBox
                        {
                            Classes = { "experimental-input" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("InsertionChoices"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedInsertion") { Mode = BindingMode.TwoWay },
                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                            [AutomationProperties.AutomationIdProperty] = "GameplayInsertionCombo",
                            ItemTemplate = new FuncDataTemplate<GameplayInsertionChoice>((choice, _) => BuildInsertionChoiceItem(choice)),
                        }),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Pairs a caption with an input on one line. The label column is Auto-sized and the field
    /// fills the rest. Each call creates its own grid, so labels of different lengths
    /// ("Destination", "FMM target", "Add options at") give fields that start at different
    /// horizontal positions.
    /// </summary>
    private static Grid BuildLabeledRow(string label, Control field)
    {
        // This writes the column directly onto the passed control before it is added. The caller's
        // control is changed, and must not already have a parent, because it becomes a child of
        // the new grid.
        field[Grid.ColumnProperty] = 1;
        // No row is set, so both children share the grid's single implicit row. The row height is
        // the taller of the label and the field.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new TextBlock
                {
                    // The 12-pixel right margin is the only gap between the caption and its input,
                    // since the Auto column fits the text exactly.
                    [Grid.ColumnProperty] = 0,
                    Text = label,
                    Classes = { "experimental-note" },
                    Margin = new Thickness(0, 0, 12, 0),
                },
                field,
            },
        };
    }

    /// <summary>
    /// Builds the center column, which shows the selected variant's title, description, position on
    /// the style axis, strengths, trade-offs, the in-game settings checklist and the optional
    /// tuning alternatives. All of it is read-only text except the copy button, the tuning combo
    /// and the tuning button.
    /// </summary>
    private ScrollViewer BuildDetailsColumn()
    {
        // The details are wrapped in a vertical ScrollViewer with an Auto scroll bar, so the bar
        // appears only when the stacked sections are taller than the body row. The stack's
        // 13-pixel spacing separates each section.
        return new ScrollViewer
        {
            [Grid.ColumnProperty] = 2,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(20, 16, 20, 0),
            Content = new StackPanel
            {
                Spacing = 13,
                Children =
                {
                    new StackPanel
                    {
                        // This horizontal stack holds just the variant title, so its 10-pixel
                        // spacing does not change the layout as it stands.
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                // FontSize 18 is a local value, so it takes precedence over any
                                // font size that the experimental-section-title style sets. The
                                // title is larger here than in the variant cards, which use the
                                // same class.
                                [!TextBlock.TextProperty] = new Binding("SelectedVariantTitle"),
                                Classes = { "experimental-section-title" },
                                FontSize = 18,
                            },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("RecipeDescription"),
                        Classes = { "experimental-note" },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("150,130,*"),
                        Margin = new Thickness(0, 2, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                // The axis row uses three columns: a 150-pixel wrapping label, a
                                // 130-pixel meter and the summary in the remaining width. The
                                // meter's 12-pixel right margin leaves 118 pixels for its
                                // segments, so five segments would be about 23.6 pixels each under
                                // the equal split that BuildMeterPanel describes.
                                [Grid.ColumnProperty] = 0,
                                [!TextBlock.TextProperty] = new Binding("AxisMeterLabel"),
                                Classes = { "experimental-chip-text" },
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new ItemsControl
                            {
                                [Grid.ColumnProperty] = 1,
                                [!ItemsControl.ItemsSourceProperty] = new Binding("AxisMeter"),
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 12, 0),
                                [AutomationProperties.NameProperty] = "Position on the style axis",
                                ItemsPanel = new FuncTemplate<Panel?>(() => BuildMeterPanel()),
                                ItemTemplate = new FuncDataTemplate<GameplayMeterSegmentViewModel>((segment, _) => BuildMeterSegmentItem(segment)),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                [!TextBlock.TextProperty] = new Binding("AxisSummary"),
                                Classes = { "experimental-body" },
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // The strengths list binds plain strings, so each item's
                                // DataContext is the string itself and not an object with named
                                // properties.
                                Text = "STRENGTHS",
                                Classes = { "experimental-eyebrow-muted" },
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Strengths"),
                                ItemTemplate = new FuncDataTemplate<string>((text, _) => BuildStrengthItem(text)),
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // Trade-offs are built exactly like strengths. The two lists
                                // differ only in their heading text and in which collection they
                                // bind.
                                Text = "TRADE-OFFS",
                                Classes = { "experimental-eyebrow-muted" },
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Tradeoffs"),
                                ItemTemplate = new FuncDataTemplate<string>((text, _) => BuildTradeOffItem(text)),
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "experimental-panel" },
                        Padding = new Thickness(14, 12, 14, 12),
                        Child = new StackPanel
                        {
                            Spacing = 11,
                            Children =
                            {
                                new Grid
                                {
                                    // The settings header uses the columns Auto, * and Auto. The
                                    // title keeps its natural width, the count text takes the
                                    // middle, and the copy button stays pinned to the right edge
                                    // whatever the count text's length.
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The copy button's caption comes from
                                            // CopyChecklistLabel, so the view model can change the
                                            // text, for example after a copy. The button's enabled
                                            // state comes only from CopyChecklistCommand's
                                            // CanExecute, because no IsEnabled binding is set.
                                            [Grid.ColumnProperty] = 0,
                                            Text = "IN-GAME SETTINGS",
                                            Classes = { "experimental-eyebrow" },
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            [!TextBlock.TextProperty] = new Binding("SettingsCountText"),
                                            Classes = { "experimental-note" },
                                            Margin = new Thickness(10, 0, 0, 0),
                                        },
                                        new Button
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Classes = { "experimental-ghost" },
                                            [!ContentControl.ContentProperty] = new Binding("CopyChecklistLabel"),
                                            [!Button.CommandProperty] = new Binding("CopyChecklistCommand"),
                                            [AutomationProperties.AutomationIdProperty] = "GameplayCopyChecklistButton",
                                            [AutomationProperties.NameProperty] = "Copy the in-game settings checklist",
                                        },
                                    },
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Settings"),
                                    ItemsPanel = new FuncTemplate<Panel?>(() => BuildSettingsPanel()),
                                    ItemTemplate = new FuncDataTemplate<GameplaySettingViewModel>((setting, _) => BuildSettingItem(setting)),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SettingsFootnote"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasSettingsFootnote"),
                                    Classes = { "experimental-note" },
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        [!Visual.IsVisibleProperty] = new Binding("HasTuning"),
                        Margin = new Thickness(0, 0, 0, 18),
                        Children =
                        {
                            new TextBlock
                            {
                                // The whole tuning block is hidden unless HasTuning is
                                // true. Its 18-pixel bottom margin is the last item in the scroll
                                // area, so it is the space left below the content when scrolled to
                                // the end. The combo is locked by !IsBusy. The select button's
                                // enabled state comes only from its command's CanExecute.
                                Text = "TUNING ALTERNATIVES",
                                Classes = { "experimental-eyebrow-muted" },
                            },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("TuningChoices"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTuning") { Mode = BindingMode.TwoWay },
                                Classes = { "experimental-input" },
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                [AutomationProperties.AutomationIdProperty] = "GameplayTuningCombo",
                                ItemTemplate = new FuncDataTemplate<GameplayTuningChoice>((choice, _) => BuildTuningChoiceItem(choice)),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TuningDescription"),
                                Classes = { "experimental-note" },
                            },
                            new Button
                            {
                                Content = "Select complete tuning alternative",
                                [!Button.CommandProperty] = new Binding("SelectTuningCommand"),
                                Classes = { "experimental-secondary" },
                                HorizontalAlignment = HorizontalAlignment.Left,
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the right rail that lists the mod options in the selected recipe, with a count at the
    /// top and a caution box at the bottom.
    /// </summary>
    private Border BuildInstallRail()
    {
        // The rail is 320 pixels wide, and the 18-pixel side margins leave 284 pixels for the
        // entry cards. Its rows are Auto, * and Auto, so the entries list scrolls between the
        // fixed header and the caution box.
        return new Border
        {
            [Grid.ColumnProperty] = 4,
            Classes = { "experimental-rail-surface" },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(18, 16, 18, 16),
                Children =
                {
                    new Grid
                    {
                        // The rail's heading row uses the columns * and Auto. The selected-count
                        // text is right-aligned in its own Auto column and the heading takes the
                        // rest.
                        [Grid.RowProperty] = 0,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 0, 0, 11),
                        Children =
                        {
                            new TextBlock
                            {
                                // Below this heading, the count's foreground is a dynamic resource
                                // and not a static brush, so it follows changes to
                                // HubPrimaryBrush, such as a theme switch, while the dialog is
                                // open.
                                [Grid.ColumnProperty] = 0,
                                Text = "WHAT GETS INSTALLED",
                                Classes = { "experimental-eyebrow-muted" },
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("SelectedOptionCountText"),
                                Classes = { "experimental-chip-text" },
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("HubPrimaryBrush"),
                            },
                        },
                    },
                    new ListBox
                    {
                        [Grid.RowProperty] = 1,
                        Classes = { "experimental-plain-list" },
                        [!ItemsControl.ItemsSourceProperty] = new Binding("RecipeEntries"),
                        SelectionMode = SelectionMode.Single,
                        [AutomationProperties.AutomationIdProperty] = "GameplayRecipeEntries",
                        [AutomationProperties.NameProperty] = "Mod options in selected recipe",
                        ItemsPanel = new FuncTemplate<Panel?>(() => BuildEntriesPanel()),
                        ItemTemplate = new FuncDataTemplate<GameplayRecipeEntryViewModel>((entry, _) => BuildRecipeEntryItem(entry)),
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 2,
                        Classes = { "experimental-caution" },
                        Margin = new Thickness(0, 14, 0, 0),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("CautionText"),
                            Classes = { "experimental-caution-text" },
                            MaxLines = 6,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!ToolTip.TipProperty] = new Binding("CautionText"),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the footer. It is static because it reads no instance state, and everything it shows
    /// comes through bindings resolved once the footer is in the window.
    /// </summary>
    private static Border BuildFooter()
    {
        // The footer grid has two Auto rows: the progress bar above, and the messages and buttons
        // below. When IsBusy is false the hidden bar takes no space, so the first row collapses to
        // zero height.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "experimental-footer" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    new ProgressBar
                    {
                        // The indeterminate progress bar spans both columns, so it runs the full
                        // footer width while any busy operation is in progress.
                        [Grid.RowProperty] = 0,
                        [Grid.ColumnSpanProperty] = 2,
                        IsIndeterminate = true,
                        Classes = { "experimental-progress" },
                        [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 0,
                        Spacing = 4,
                        Margin = new Thickness(0, 8, 18, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // The summary line always shows. The error and status lines under
                                // it appear only when HasError or HasStatus is true, so with
                                // neither set only the summary takes space.
                                [!TextBlock.TextProperty] = new Binding("FooterSummary"),
                                Classes = { "experimental-note" },
                                [AutomationProperties.AutomationIdProperty] = "GameplayFooterSummaryText",
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                                Classes = { "experimental-error" },
                                [!Visual.IsVisibleProperty] = new Binding("HasError"),
                                [AutomationProperties.AutomationIdProperty] = "GameplayBuilderErrorText",
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                                Classes = { "experimental-status" },
                                [!Visual.IsVisibleProperty] = new Binding("HasStatus"),
                                [AutomationProperties.AutomationIdProperty] = "GameplayBuilderStatusText",
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                // Both buttons take their enabled state from their command's
                                // CanExecute, since neither has an IsEnabled binding. Closing the
                                // window on Cancel is left to whatever CancelCommand does.
                                Content = "Cancel",
                                Classes = { "experimental-secondary" },
                                [!Button.CommandProperty] = new Binding("CancelCommand"),
                                [AutomationProperties.AutomationIdProperty] = "GameplayBuilderCancelButton",
                            },
                            new Button
                            {
                                Content = "Open in editor",
                                Classes = { "experimental-primary" },
                                [!Button.CommandProperty] = new Binding("OpenEditorCommand"),
                                [AutomationProperties.AutomationIdProperty] = "OpenGameplayDraftEditorButton",
                            },
                        },
                    },
                },
            },
        };
    }

    // The item builders below bind to the item's properties instead of reading the item passed
    // in, because a container can be reused for another item and then gets a new DataContext.
    // Combo items show their DisplayName, trimmed to the combo's width with the full text in the
    // tooltip.
    private static Control BuildFamilyChoiceItem(GameplayFamilyChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the mod collection combo in the header. Its display names have to fit the narrow
    /// 290-pixel panel, so the trimming and tooltip matter most here.
    /// </summary>
    private static Control BuildProfileChoiceItem(GameplayBuilderProfileChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the recipe collection combo, which is visible only when HasMultipleCollections is
    /// true.
    /// </summary>
    private static Control BuildCollectionChoiceItem(GameplayCollectionChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the step 3 Destination combo, which is locked while IsBusy is true.
    /// </summary>
    private static Control BuildDestinationChoiceItem(GameplayDestinationChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the FMM target combo, which, unlike its neighbours, is enabled through
    /// CanChooseTarget.
    /// </summary>
    private static Control BuildTargetChoiceItem(GameplayTargetChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the "Add options at" combo, which writes SelectedInsertion back two-way.
    /// </summary>
    private static Control BuildInsertionChoiceItem(GameplayInsertionChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Used by the tuning combo, which is shown only when HasTuning is true.
    /// </summary>
    private static Control BuildTuningChoiceItem(GameplayTuningChoice choice) => BuildTrimmedTextWithTip("DisplayName");

    /// <summary>
    /// Pills flow left to right and wrap onto a new row once the 290-pixel panel is full.
    /// </summary>
    private static Panel BuildProvenancePanel() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
    };

    /// <summary>
    /// The accent class sits on top of the always-present pill class and follows IsAccent.
    /// </summary>
    private static Control BuildPillItem(GameplayPillViewModel pill)
    {
        // Each pill is a bordered text bound to the item's Text. The DataContext is the pill view
        // model set on the container, not the pill argument.
        var border = new Border
        {
            Classes = { "experimental-pill" },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Text"),
                Classes = { "experimental-pill-text" },
            },
        };
        // BindClass adds the accent class while IsAccent is true and removes it when it turns
        // false. The class therefore changes in place if the same pill object's IsAccent changes,
        // with no need to rebuild the item.
        border.BindClass("experimental-pill-accent", new Binding("IsAccent"), null!);
        return border;
    }

    /// <summary>
    /// Only the variants in view get containers, so a long recipe list stays cheap.
    /// </summary>
    private static Panel BuildRecipeListPanel() => new VirtualizingStackPanel();

    /// <summary>
    /// The option entries use a virtualizing panel as well, so only the cards scrolled into the
    /// rail's visible height are built.
    /// </summary>
    private static Panel BuildEntriesPanel() => new VirtualizingStackPanel();

    /// <summary>
    /// One variant card: the number, the title and a two-line summary, then the axis chip with its
    /// meter and position (shown only when the recipe has an axis) and the mod count.
    /// </summary>
    private static Control BuildRecipeChoiceItem(GameplayRecipeChoiceViewModel recipe)
    {
        // ClipToBounds keeps the colored strip's negative margins from drawing outside the card's
        // rounded bounds.
        return new Border
        {
            Classes = { "experimental-variant-card" },
            ClipToBounds = true,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3,Auto,*"),
                Children =
                {
                    new Border
                    {
                        // The strip sits in the fixed 3-pixel first column. Its negative margins
                        // pull it 11 pixels left and 9 pixels up and down past the grid, so it
                        // reaches the card's edges through the card's padding instead of stopping
                        // at the content area.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "experimental-variant-strip" },
                        Margin = new Thickness(-11, -9, 0, -9),
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("NumberText"),
                        Classes = { "experimental-mono-value" },
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(9, 1, 10, 0),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                // The title shows on one line with an ellipsis and the full title
                                // in its tooltip. The description line under it shows Description,
                                // but its tooltip binds Summary, so hovering shows a different
                                // property from the one displayed.
                                [!TextBlock.TextProperty] = new Binding("DisplayTitle"),
                                [!ToolTip.TipProperty] = new Binding("DisplayTitle"),
                                Classes = { "experimental-section-title" },
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Description"),
                                [!ToolTip.TipProperty] = new Binding("Summary"),
                                Classes = { "experimental-note" },
                                TextWrapping = TextWrapping.Wrap,
                                MaxLines = 2,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The axis chip, the mini meter and the position text all
                                        // bind their visibility to HasAxis, so they show and hide
                                        // together. The mod count always shows, and stays alone on
                                        // the row when the recipe has no axis.
                                        [!TextBlock.TextProperty] = new Binding("AxisChipText"),
                                        [!Visual.IsVisibleProperty] = new Binding("HasAxis"),
                                        Classes = { "experimental-chip-text" },
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("MeterSegments"),
                                        [!Visual.IsVisibleProperty] = new Binding("HasAxis"),
                                        Width = 60,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        ItemsPanel = new FuncTemplate<Panel?>(() => BuildMeterPanel()),
                                        ItemTemplate = new FuncDataTemplate<GameplayMeterSegmentViewModel>((segment, _) => BuildMeterSegmentItem(segment)),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("PositionText"),
                                        [!Visual.IsVisibleProperty] = new Binding("HasAxis"),
                                        Classes = { "experimental-chip-text" },
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("ModCountText"),
                                        Classes = { "experimental-chip-text" },
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Segments share one row in equal widths, so more segments make each one narrower.
    /// </summary>
    private static Panel BuildMeterPanel() => BuildSingleRowPanel();

    /// <summary>
    /// The item argument is not read. Each segment takes its filled state from the "Filled"
    /// property of its own DataContext, and the same builder serves both the card meter and the
    /// details meter.
    /// </summary>
    private static Control BuildMeterSegmentItem(GameplayMeterSegmentViewModel segment) => BuildMeterSegment("Filled");

    /// <summary>
    /// The string argument is not read. The bullet line is built from its container, whose
    /// DataContext is the string.
    /// </summary>
    private static Control BuildStrengthItem(string text) => BuildBulletLine();

    /// <summary>
    /// Built the same way as a strength line, so trade-off entries differ only in which collection
    /// supplies them.
    /// </summary>
    private static Control BuildTradeOffItem(string text) => BuildBulletLine();

    /// <summary>
    /// Settings fill two columns, label on the left of each cell and the value on its right.
    /// </summary>
    private static Panel BuildSettingsPanel() => BuildTwoColumnPanel();

    /// <summary>
    /// Each setting item binds its Label and Value properties by name. The setting argument is not
    /// read, in keeping with the other item builders.
    /// </summary>
    private static Control BuildSettingItem(GameplaySettingViewModel setting) => BuildLabelValueRow("Label", "Value");

    /// <summary>
    /// One entry card. Required entries show no check box, since they cannot be deselected. The
    /// badge is accented for required entries, and the last line shows the file check result.
    /// </summary>
    private static Control BuildRecipeEntryItem(GameplayRecipeEntryViewModel entry)
    {
        // The badge is created first as a local so that the accent class binding can be attached
        // before the badge is placed in column 1 of the card's top row.
        var badge = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "experimental-badge" },
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("RoleBadgeText"),
                Classes = { "experimental-badge-text" },
            },
        };
        // The accent class follows IsRequired, which is separate from CanToggle. An entry's badge
        // accent and the presence of its check box are driven by two different view-model
        // properties.
        badge.BindClass("experimental-badge-accent", new Binding("IsRequired"), null!);
        // Each card stacks four parts: a top row with the check box, role badge and name, then the
        // detail line, the reason and the verification text, 7 pixels apart. The detail and reason
        // text wrap, but the verification line does not.
        return new Border
        {
            Classes = { "experimental-card" },
            Child = new StackPanel
            {
                Spacing = 7,
                Children =
                {
                    new Grid
                    {
                        // The first column is Auto-sized. When the check box is hidden it
                        // contributes no width, so the badge moves to the card's left edge without
                        // the check box's 6-pixel margin.
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                        Children =
                        {
                            new CheckBox
                            {
                                // IsSelected is bound two-way, so ticking the box changes the
                                // entry in the view model. This selection is separate from the
                                // ListBox's own single-item selection, which is not bound. The
                                // same CanToggle value both hides and disables the box, and its
                                // accessible name comes from SelectionAccessibilityName.
                                [Grid.ColumnProperty] = 0,
                                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                                [!InputElement.IsEnabledProperty] = new Binding("CanToggle"),
                                [!Visual.IsVisibleProperty] = new Binding("CanToggle"),
                                [!AutomationProperties.NameProperty] = new Binding("SelectionAccessibilityName"),
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 6, 0),
                            },
                            badge,
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                [!TextBlock.TextProperty] = new Binding("DisplayName"),
                                Classes = { "experimental-section-title" },
                                FontSize = 13.5,
                                Margin = new Thickness(8, 0, 0, 0),
                            },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("DetailLine"),
                        Classes = { "experimental-note" },
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Reason"),
                        Classes = { "experimental-body" },
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("VerificationText"),
                        Classes = { "experimental-chip-text" },
                    },
                },
            },
        };
    }
}
