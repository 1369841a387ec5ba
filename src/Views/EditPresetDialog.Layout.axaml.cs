/*
 * Builds the preset editor window entirely in code. InitializeComponent sets window properties and
 * scoped styles and registers converters as resources. It then lays out a four-row grid: name and
 * curator, description, the available and current mod lists with transfer and reorder buttons, and
 * finally validation and save or cancel actions. Controls bind by path to the window's data
 * context, and colors come through BindResource dynamic references so they re-resolve when
 * resources change. Named controls go into a NameScope that is attached and completed only after
 * the whole tree is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using FCModHub.Converters;
using FCModHub.ViewModels;
using System;

namespace FCModHub.Views
{
    public partial class EditPresetDialog : ReactiveWindow<EditPresetViewModel>, IDisposable
    {
        /// <summary>
        /// Shared by the split button face and the Save menu item, so both show the same glyph.
        /// </summary>
        private const string SaveIconData = "M15,9H5V5H15M12,19A3,3 0 0,1 9,16A3,3 0 0,1 12,13A3,3 0 0,1 15,16A3,3 0 0,1 12,19M17,3H5C3.89,3 3,3.9 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3Z";
        private const string SaveAsIconData = "M17,3H5C3.89,3 3,3.9 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3M17,7V19H5V5H15V7H17M14,10V12H10V16H8V12H4V10H8V6H10V10H14Z";

        /// <summary>
        /// The NameScope is attached at the very end, after CurrentOptionsListBox,
        /// DropIndicatorLine and EditPresetSaveSplitButton are registered. Lookups by those names
        /// rely on that scope, and the styles targeting EditPresetSaveSplitButton match by that
        /// Name.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            // Window settings
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FCModHub/Assets/FCModHub.ico")));
            this.Bind(TitleProperty, new Binding("DialogTitle"));
            BindResource(this, BackgroundProperty, "HubBackgroundBrush");
            Width = 1400;
            Height = 800;
            MinWidth = 1400;
            MinHeight = 800;
            CanResize = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Window styles
            Styles.Add(new Style(x => x.OfType<SplitButton>().Name("EditPresetSaveSplitButton").Template().OfType<Button>().Name("PART_PrimaryButton"))
            {
                Setters = { new Setter(AutomationProperties.AutomationIdProperty, "EditPresetSaveButton") }
            });
            Styles.Add(new Style(x => x.OfType<SplitButton>().Name("EditPresetSaveSplitButton").Template().OfType<Button>().Name("PART_SecondaryButton").Descendant().OfType<PathIcon>())
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, PresenterForegroundBinding()) }
            });
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<Button>().Not(y => y.Class("accent")).Not(y => y.Name("PART_PrimaryButton")).Not(y => y.Name("PART_SecondaryButton")).Class(":pointerover").Template().OfType<ContentPresenter>(), "HubSelectedBrush"));
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<Button>().Not(y => y.Class("accent")).Not(y => y.Name("PART_PrimaryButton")).Not(y => y.Name("PART_SecondaryButton")).Class(":pressed").Template().OfType<ContentPresenter>(), "HubHoverBrush"));
            Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.HeightProperty, 38d)
                }
            });
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(), "HubHoverBrush"));
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(), "HubSelectedBrush"));
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<ComboBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(), "HubHoverBrush"));
            Styles.Add(PresenterBackgroundStyle(x => x.OfType<ComboBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(), "HubSelectedBrush"));

            // Resources
            Resources["StatusToIconConverter"] = new StatusToIconConverter();
            Resources["StatusToColorConverter"] = new StatusToColorConverter();
            Resources["StatusToNotFoundVisibilityConverter"] = new StatusToNotFoundVisibilityConverter();
            Resources["ImagePathConverter"] = new ImagePathConverter();

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(20)
            };
            Grid.SetIsSharedSizeScope(root, true);
            Content = root;

            // Row 0: name and curator
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,6*,10,Auto,4*"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(headerGrid, 0);
            root.Children.Add(headerGrid);

            var nameLabel = CreateLabel("Preset Name:", VerticalAlignment.Center, new Thickness(0, 0, 10, 0));
            Grid.SetColumn(nameLabel, 0);
            headerGrid.Children.Add(nameLabel);

            var nameBox = new TextBox();
            Grid.SetColumn(nameBox, 1);
            nameBox.Bind(TextBox.TextProperty, new Binding("PresetName"));
            headerGrid.Children.Add(nameBox);

            var curatorLabel = CreateLabel("Preset Curator:", VerticalAlignment.Center, new Thickness(0, 0, 10, 0));
            Grid.SetColumn(curatorLabel, 3);
            headerGrid.Children.Add(curatorLabel);

            var curatorBox = new TextBox();
            Grid.SetColumn(curatorBox, 4);
            curatorBox.Bind(TextBox.TextProperty, new Binding("PresetCurator"));
            headerGrid.Children.Add(curatorBox);

            // Row 1: description
            var descriptionGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            descriptionGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "LabelsColumn" });
            descriptionGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            Grid.SetRow(descriptionGrid, 1);
            root.Children.Add(descriptionGrid);

            var descriptionLabel = CreateLabel("Description:", VerticalAlignment.Top, new Thickness(0, 5, 10, 0));
            Grid.SetColumn(descriptionLabel, 0);
            descriptionGrid.Children.Add(descriptionLabel);

            var descriptionBox = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 120
            };
            Grid.SetColumn(descriptionBox, 1);
            descriptionBox.Bind(TextBox.TextProperty, new Binding("PresetDescription"));
            descriptionGrid.Children.Add(descriptionBox);

            // Row 2: mod lists
            var modsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            Grid.SetRow(modsGrid, 2);
            root.Children.Add(modsGrid);

            var sourcePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(sourcePanel, 0);
            modsGrid.Children.Add(sourcePanel);

            var sourceLabel = new TextBlock
            {
                Text = "Mod(s) Source:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            BindResource(sourceLabel, TextBlock.ForegroundProperty, "HubPrimaryBrush");
            sourcePanel.Children.Add(sourceLabel);

            var sourceComboBox = new ComboBox { Width = 442 };
            sourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableProfiles"));
            sourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProfile"));
            sourceComboBox.ItemTemplate = CreateModSourceItemTemplate();
            sourcePanel.Children.Add(sourceComboBox);

            var listHeaderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Margin = new Thickness(0, 0, 0, 5)
            };
            Grid.SetRow(listHeaderGrid, 1);
            modsGrid.Children.Add(listHeaderGrid);

            var searchPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 70, 0),
                Spacing = 4
            };
            Grid.SetColumn(searchPanel, 0);
            listHeaderGrid.Children.Add(searchPanel);

            var searchBox = new TextBox { Watermark = "Search mods..." };
            searchBox.Bind(TextBox.TextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
            var clearSearchButton = new Button
            {
                Content = "✖",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            clearSearchButton.Bind(Button.CommandProperty, new Binding("ClearSearchTextCommand"));
            clearSearchButton.Bind(IsVisibleProperty, new Binding("SearchText") { Converter = StringConverters.IsNotNullOrEmpty });
            BindResource(clearSearchButton, TemplatedControl.ForegroundProperty, "HubMutedBrush");
            searchBox.InnerRightContent = clearSearchButton;
            searchPanel.Children.Add(searchBox);

            var warningBorder = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 4, 0, 0)
            };
            BindResource(warningBorder, Border.BackgroundProperty, "HubWarningSurfaceBrush");
            warningBorder.Bind(IsVisibleProperty, new Binding("SmartSearchStatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            var warningText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            warningText.Bind(TextBlock.TextProperty, new Binding("SmartSearchStatusMessage"));
            BindResource(warningText, TextBlock.ForegroundProperty, "HubTextBrush");
            warningBorder.Child = warningText;
            searchPanel.Children.Add(warningBorder);

            var currentModsLabel = new TextBlock
            {
                Text = "Current Preset Mods (Ctrl/Shift for multi-select, drag/arrows to reorder):",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(40, 0, 0, 0)
            };
            Grid.SetColumn(currentModsLabel, 2);
            BindResource(currentModsLabel, TextBlock.ForegroundProperty, "HubPrimaryBrush");
            listHeaderGrid.Children.Add(currentModsLabel);

            var listsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*,30"),
                Margin = new Thickness(0)
            };
            Grid.SetRow(listsGrid, 2);
            modsGrid.Children.Add(listsGrid);

            // Available options with details
            var availableGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 5, 0)
            };
            Grid.SetColumn(availableGrid, 0);
            listsGrid.Children.Add(availableGrid);

            var availableListBox = new ListBox
            {
                SelectionMode = SelectionMode.Multiple,
                BorderThickness = new Thickness(1)
            };
            Grid.SetRow(availableListBox, 0);
            availableListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredAvailableOptions"));
            availableListBox.Bind(ListBox.SelectedItemsProperty, new Binding("SelectedAvailableOptionsFromListBox"));
            availableListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedAvailableOption"));
            BindResource(availableListBox, TemplatedControl.BackgroundProperty, "HubSurfaceBrush");
            BindResource(availableListBox, TemplatedControl.BorderBrushProperty, "HubBorderBrush");
            ScrollViewer.SetVerticalScrollBarVisibility(availableListBox, ScrollBarVisibility.Visible);
            ScrollViewer.SetAllowAutoHide(availableListBox, false);
            availableListBox.ItemTemplate = CreateAvailableOptionItemTemplate();
            availableGrid.Children.Add(availableListBox);

            var detailsBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 5, 0, 0)
            };
            Grid.SetRow(detailsBorder, 1);
            BindResource(detailsBorder, Border.BackgroundProperty, "HubSurfaceBrush");
            BindResource(detailsBorder, Border.BorderBrushProperty, "HubBorderBrush");
            detailsBorder.Bind(IsVisibleProperty, new Binding("IsAvailableOptionsDetailsPanelVisible"));
            availableGrid.Children.Add(detailsBorder);

            var detailsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            detailsBorder.Child = detailsGrid;

            var detailsHeader = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(10, 8, 10, 8)
            };
            Grid.SetRow(detailsHeader, 0);
            BindResource(detailsHeader, Border.BackgroundProperty, "HubSurfaceBrush");
            detailsGrid.Children.Add(detailsHeader);

            var detailsHeaderPanel = new StackPanel();
            detailsHeader.Child = detailsHeaderPanel;

            var detailsTitle = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            BindResource(detailsTitle, TextBlock.ForegroundProperty, "HubPrimaryBrush");
            detailsTitle.Bind(IsVisibleProperty, new Binding("SelectedAvailableOption.DisplayLabel") { Converter = StringConverters.IsNotNullOrEmpty });
            detailsTitle.Inlines!.Add(new Run("📋 "));
            var detailsTitleRun = new Run();
            detailsTitleRun.Bind(Run.TextProperty, new Binding("SelectedAvailableOption.DisplayLabel") { FallbackValue = "" });
            detailsTitle.Inlines.Add(detailsTitleRun);
            detailsHeaderPanel.Children.Add(detailsTitle);

            var detailsSubtitle = new TextBlock
            {
                FontWeight = FontWeight.Normal,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            BindResource(detailsSubtitle, TextBlock.ForegroundProperty, "HubMutedBrush");
            detailsSubtitle.Bind(TextBlock.TextProperty, new Binding("SelectedAvailableOption.Modder") { FallbackValue = "" });
            detailsSubtitle.Bind(IsVisibleProperty, new Binding("SelectedAvailableOption.Modder") { Converter = StringConverters.IsNotNullOrEmpty });
            detailsHeaderPanel.Children.Add(detailsSubtitle);

            var descriptionBorder = new Border { Padding = new Thickness(15) };
            Grid.SetRow(descriptionBorder, 1);
            descriptionBorder.Bind(IsVisibleProperty, new Binding("IsAvailableOptionsDetailsPanelExpanded"));
            detailsGrid.Children.Add(descriptionBorder);

            var descriptionScroll = new ScrollViewer
            {
                Height = 120,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(5)
            };
            BindResource(descriptionScroll, TemplatedControl.BackgroundProperty, "HubSurfaceBrush");
            BindResource(descriptionScroll, TemplatedControl.BorderBrushProperty, "HubBorderBrush");
            descriptionBorder.Child = descriptionScroll;

            var optionDescription = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18
            };
            optionDescription.Bind(TextBlock.TextProperty, new Binding("SelectedAvailableOption.Comment") { FallbackValue = "No description available" });
            BindResource(optionDescription, TextBlock.ForegroundProperty, "HubMutedBrush");
            descriptionScroll.Content = optionDescription;

            // Transfer buttons
            var transferPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(transferPanel, 1);
            listsGrid.Children.Add(transferPanel);

            var swapButton = new Button
            {
                Margin = new Thickness(0, 0, 0, 5),
                Width = 70
            };
            swapButton.Bind(Button.CommandProperty, new Binding("ReplaceModCommand"));
            ToolTip.SetTip(swapButton, "Replace selected not-found mod with chosen replacement");
            BindResource(swapButton, TemplatedControl.BackgroundProperty, "HubWarningSurfaceBrush");
            swapButton.Bind(IsVisibleProperty, new Binding("IsSmartSearchButtonVisible"));
            swapButton.Styles.Add(DisabledIconStyle());
            swapButton.Styles.Add(PresenterBackgroundStyle(x => x.OfType<Button>().Not(y => y.Class("accent")).Class(":pointerover").Template().OfType<ContentPresenter>(), "HubWarningSurfaceBrush"));
            swapButton.Styles.Add(PresenterBackgroundStyle(x => x.OfType<Button>().Not(y => y.Class("accent")).Class(":pressed").Template().OfType<ContentPresenter>(), "HubWarningSurfaceBrush"));
            var swapContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            var swapText = new TextBlock
            {
                Text = "Swap",
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(swapText, TextBlock.ForegroundProperty, "HubPrimaryBrush");
            swapContent.Children.Add(swapText);
            var swapIcon = new PathIcon
            {
                Data = Geometry.Parse("M4,3 L0,0 L0,6 Z"),
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(swapIcon, TemplatedControl.ForegroundProperty, "HubPrimaryBrush");
            swapContent.Children.Add(swapIcon);
            swapButton.Content = swapContent;
            transferPanel.Children.Add(swapButton);

            var addButton = new Button
            {
                Margin = new Thickness(0, 0, 0, 5),
                Width = 70
            };
            addButton.Bind(Button.CommandProperty, new Binding("AddOptionCommand"));
            ToolTip.SetTip(addButton, "Add selected option(s) to preset");
            BindResource(addButton, TemplatedControl.BackgroundProperty, "HubSelectedBrush");
            addButton.Bind(IsVisibleProperty, new Binding("!IsSmartSearchButtonVisible"));
            addButton.Styles.Add(DisabledIconStyle());
            addButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HubSelectedBrush")) }
            });
            var addIcon = new PathIcon { Data = Geometry.Parse("M4,3 L0,0 L0,6 Z") };
            BindResource(addIcon, TemplatedControl.ForegroundProperty, "HubTextBrush");
            addButton.Content = addIcon;
            transferPanel.Children.Add(addButton);

            var separatorButton = new Button
            {
                Margin = new Thickness(0, 5, 0, 0),
                BorderThickness = new Thickness(1),
                Width = 70,
                Height = 30,
                Padding = new Thickness(0)
            };
            separatorButton.Bind(Button.CommandProperty, new Binding("AddNativeSeparatorCommand"));
            ToolTip.SetTip(separatorButton, "Add a native FIFA Mod Manager separator");
            BindResource(separatorButton, TemplatedControl.BackgroundProperty, "HubSurfaceBrush");
            BindResource(separatorButton, TemplatedControl.BorderBrushProperty, "HubPrimaryBrush");
            separatorButton.Bind(IsVisibleProperty, new Binding("!IsSmartSearchButtonVisible"));
            var separatorContent = new StackPanel
            {
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            var separatorMark = new TextBlock
            {
                Text = "/////",
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12
            };
            BindResource(separatorMark, TextBlock.ForegroundProperty, "HubTextBrush");
            separatorContent.Children.Add(separatorMark);
            var separatorText = new TextBlock
            {
                Text = "Separator",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10
            };
            BindResource(separatorText, TextBlock.ForegroundProperty, "HubMutedBrush");
            separatorContent.Children.Add(separatorText);
            separatorButton.Content = separatorContent;
            transferPanel.Children.Add(separatorButton);

            var removeButton = new Button
            {
                Margin = new Thickness(0, 5, 0, 0),
                Width = 70
            };
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveOptionCommand"));
            AutomationProperties.SetAutomationId(removeButton, "RemovePresetOptionButton");
            ToolTip.SetTip(removeButton, "Remove selected option(s) from preset");
            BindResource(removeButton, TemplatedControl.BackgroundProperty, "HubSelectedBrush");
            removeButton.Styles.Add(DisabledIconStyle());
            removeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HubSelectedBrush")) }
            });
            var removeIcon = new PathIcon { Data = Geometry.Parse("M0,3 L4,0 L4,6 Z") };
            BindResource(removeIcon, TemplatedControl.ForegroundProperty, "HubTextBrush");
            removeButton.Content = removeIcon;
            transferPanel.Children.Add(removeButton);

            // Current preset options
            var currentOptionsListBox = new ListBox
            {
                Name = "CurrentOptionsListBox",
                SelectionMode = SelectionMode.Multiple,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(5, 0, 0, 0)
            };
            Grid.SetColumn(currentOptionsListBox, 2);
            currentOptionsListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("CurrentPresetOptions"));
            currentOptionsListBox.Bind(ListBox.SelectedItemsProperty, new Binding("SelectedItemsFromListBox"));
            BindResource(currentOptionsListBox, TemplatedControl.BackgroundProperty, "HubSurfaceBrush");
            BindResource(currentOptionsListBox, TemplatedControl.BorderBrushProperty, "HubBorderBrush");
            DragDrop.SetAllowDrop(currentOptionsListBox, true);
            nameScope.Register("CurrentOptionsListBox", currentOptionsListBox);
            ScrollViewer.SetVerticalScrollBarVisibility(currentOptionsListBox, ScrollBarVisibility.Visible);
            ScrollViewer.SetAllowAutoHide(currentOptionsListBox, false);
            currentOptionsListBox.ItemTemplate = CreateCurrentOptionItemTemplate();
            listsGrid.Children.Add(currentOptionsListBox);

            var dropIndicatorLine = new Border
            {
                Name = "DropIndicatorLine",
                Height = 2,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = false,
                ZIndex = 100,
                Margin = new Thickness(0)
            };
            Grid.SetColumn(dropIndicatorLine, 2);
            nameScope.Register("DropIndicatorLine", dropIndicatorLine);
            BindResource(dropIndicatorLine, Border.BackgroundProperty, "HubSelectedBrush");
            listsGrid.Children.Add(dropIndicatorLine);

            // Reorder buttons
            var reorderPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            Grid.SetColumn(reorderPanel, 3);
            listsGrid.Children.Add(reorderPanel);

            var moveUpButton = CreateReorderButton("MoveOptionUpCommand", "Move selected option up", "M0,5 L5,0 L10,5 Z");
            moveUpButton.Margin = new Thickness(0, 0, 0, 5);
            reorderPanel.Children.Add(moveUpButton);

            var moveDownButton = CreateReorderButton("MoveOptionDownCommand", "Move selected option down", "M0,0 L5,5 L10,0 Z");
            reorderPanel.Children.Add(moveDownButton);

            // Row 3: validation and actions
            var footerGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 20, 0, 0)
            };
            Grid.SetRow(footerGrid, 3);
            root.Children.Add(footerGrid);

            var validationBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(validationBorder, 0);
            BindResource(validationBorder, Border.BackgroundProperty, "HubDangerSurfaceBrush");
            BindResource(validationBorder, Border.BorderBrushProperty, "HubDangerBrush");
            validationBorder.Bind(IsVisibleProperty, new Binding("HasGameplayValidationError"));
            var validationText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            validationText.Bind(TextBlock.TextProperty, new Binding("GameplayValidationErrorMessage"));
            BindResource(validationText, TextBlock.ForegroundProperty, "HubDangerBrush");
            AutomationProperties.SetAutomationId(validationText, "GameplayEditorValidationError");
            validationBorder.Child = validationText;
            footerGrid.Children.Add(validationBorder);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };
            Grid.SetRow(actionsPanel, 1);
            footerGrid.Children.Add(actionsPanel);

            var saveSplitButton = new SplitButton { Name = "EditPresetSaveSplitButton" };
            nameScope.Register("EditPresetSaveSplitButton", saveSplitButton);
            saveSplitButton.Bind(SplitButton.CommandProperty, new Binding("SaveCommand"));
            AutomationProperties.SetAutomationId(saveSplitButton, "EditPresetSaveButton");

            var saveContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            var saveIcon = new Avalonia.Controls.Shapes.Path
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse(SaveIconData)
            };
            saveIcon.Bind(Shape.FillProperty, PresenterForegroundBinding());
            saveContent.Children.Add(saveIcon);
            saveContent.Children.Add(new TextBlock
            {
                Text = "Save",
                VerticalAlignment = VerticalAlignment.Center
            });
            saveSplitButton.Content = saveContent;

            var saveFlyout = new MenuFlyout();
            saveFlyout.Items.Add(CreateSaveMenuItem("SaveCommand", SaveIconData, "Save"));
            saveFlyout.Items.Add(CreateSaveMenuItem("SaveAsCommand", SaveAsIconData, "Save As"));
            saveSplitButton.Flyout = saveFlyout;
            actionsPanel.Children.Add(saveSplitButton);

            var cancelButton = new Button
            {
                Content = "❌ Cancel",
                IsCancel = true
            };
            AutomationProperties.SetAutomationId(cancelButton, "EditPresetCancelButton");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            actionsPanel.Children.Add(cancelButton);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// A dynamic resource reference is re-resolved whenever the key's value in the resource
        /// tree changes, rather than being read once.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Finds the nearest ContentPresenter ancestor in the visual tree and binds to its
        /// Foreground. The save icon and split arrow therefore take whatever text color the
        /// template gives that presenter in each state.
        /// </summary>
        private static Binding PresenterForegroundBinding()
        {
            return new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ContentPresenter),
                    Tree = TreeType.Visual
                }
            };
        }

        /// <summary>
        /// The selector is expected to reach into a control template and match its
        /// ContentPresenter. The style recolors that presenter's background from the resource key
        /// for states like pointerover, pressed or selected.
        /// </summary>
        private static Style PresenterBackgroundStyle(Func<Selector?, Selector> selector, string key)
        {
            return new Style(selector)
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(key)) }
            };
        }

        /// <summary>
        /// Dims PathIcon descendants to 0.4 opacity while the control is disabled. Because it is
        /// added to each button's own Styles, the match stays scoped to that button.
        /// </summary>
        private static Style DisabledIconStyle()
        {
            return new Style(x => x.Class(":disabled").Descendant().OfType<PathIcon>())
            {
                Setters = { new Setter(OpacityProperty, 0.4) }
            };
        }

        private static TextBlock CreateLabel(string text, VerticalAlignment verticalAlignment, Thickness margin)
        {
            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = verticalAlignment,
                Margin = margin
            };
            BindResource(label, TextBlock.ForegroundProperty, "HubTextBrush");
            return label;
        }

        /// <summary>
        /// The command is bound by path, so the button disables when the command cannot execute,
        /// and DisabledIconStyle then fades the arrow.
        /// </summary>
        private static Button CreateReorderButton(string commandPath, string toolTip, string iconData)
        {
            var button = new Button
            {
                Width = 40,
                Height = 32
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(button, toolTip);
            BindResource(button, TemplatedControl.BackgroundProperty, "HubSelectedBrush");
            button.Styles.Add(DisabledIconStyle());
            var icon = new PathIcon { Data = Geometry.Parse(iconData) };
            BindResource(icon, TemplatedControl.ForegroundProperty, "HubTextBrush");
            button.Content = icon;
            return button;
        }

        /// <summary>
        /// Each flyout item binds its own command path. Its icon fill comes from HubTextBrush
        /// rather than from the presenter-foreground binding used on the split button face.
        /// </summary>
        private static MenuItem CreateSaveMenuItem(string commandPath, string iconData, string text)
        {
            var menuItem = new MenuItem();
            menuItem.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse(iconData)
            };
            BindResource(icon, Shape.FillProperty, "HubTextBrush");
            header.Children.Add(icon);
            header.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            });
            menuItem.Header = header;
            return menuItem;
        }
    }
}
