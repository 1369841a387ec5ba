/*
 * Builds, in code, the main window's bar that shows the active file name and lets the user pick an
 * FMM profile. A three-column grid holds an icon, the file name and a combo box. Each child binds
 * by property name to the window's DataContext, which the view-model constructor sets. Colours
 * come from resource observables, so the bar updates when those brush resources change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FCModHub.ViewModels;
using static FCModHub.Services.HubSessionLogger;

namespace FCModHub.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the parameterless constructor before assigning the view model, so every name-based
    /// binding in the bar resolves against it.
    /// </summary>
    public MainWindow(MainWindowViewModel viewModel) : this() => DataContext = viewModel;

    private Grid BuildProfileSelectorBar()
    {
        // The icon column sizes to its content and the file name takes the remaining space. The
        // last column is 172 pixels to match the combo box Width, so the box is never squeezed.
        var profileBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,172"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 5, 0)
        };

        var fileIcon = new PathIcon
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(12, 0, 4, 0),
            Data = Geometry.Parse("M4,3H15L20,8V21H4Z M6,5V19H18V10H13V5Z M15,5.8V8H17.2Z")
        };
        Grid.SetColumn(fileIcon, 0);
        fileIcon.Bind(TemplatedControl.ForegroundProperty, fileIcon.GetResourceObservable("HubMutedBrush"));
        profileBar.Children.Add(fileIcon);

        var fileNameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(5, 0, 10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(fileNameText, 1);
        fileNameText.Bind(TextBlock.TextProperty, new Binding("ActiveFileName"));
        fileNameText.Bind(TextBlock.ForegroundProperty, fileNameText.GetResourceObservable("HubTextBrush"));
        // The tooltip repeats the name so the full text stays readable when CharacterEllipsis
        // trims it in a narrow column.
        fileNameText.Bind(ToolTip.TipProperty, new Binding("ActiveFileName"));
        profileBar.Children.Add(fileNameText);

        var profileComboBox = new ComboBox
        {
            PlaceholderText = "Select FMM profile",
            Width = 172,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 12,
            MaxDropDownHeight = 200,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(profileComboBox, 2);
        profileComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("FmmProfiles"));
        // TwoWay pushes the user's pick back into SelectedFmmProfile and also lets the view model
        // change the shown selection.
        profileComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFmmProfile") { Mode = BindingMode.TwoWay });
        // The box is disabled whenever CanSelectFmmProfile is false.
        profileComboBox.Bind(InputElement.IsEnabledProperty, new Binding("CanSelectFmmProfile"));
        ToolTip.SetTip(profileComboBox, "Profiles saved in FIFA Mod Manager update when you return here or switch presets.");
        AutomationProperties.SetName(profileComboBox, "Target FMM profile");
        profileComboBox.Bind(TemplatedControl.BackgroundProperty, profileComboBox.GetResourceObservable("HubSurfaceBrush"));
        profileComboBox.Bind(TemplatedControl.ForegroundProperty, profileComboBox.GetResourceObservable("HubTextBrush"));
        profileComboBox.Bind(TemplatedControl.BorderBrushProperty, profileComboBox.GetResourceObservable("HubBorderBrush"));
        profileBar.Children.Add(profileComboBox);

        return profileBar;
    }
}
