/*
 * Builds the dialog's list item visuals in code: value converters are stored as window resources,
 * and templates create a new row control for each item. The logo row looks up ImagePathConverter
 * by resource key, so AddConverterResources must run before any logo row is built. The event
 * handlers pass combo box choices and button clicks to the view model, then clear the combo box
 * selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using FCModHub.Converters;
using FCModHub.ViewModels;
using System;

namespace FCModHub.Views;

public partial class EditPresetDialog : ReactiveWindow<EditPresetViewModel>
{
  private void AddConverterResources()
  {
    Resources["StatusToIconConverter"] = new StatusToIconConverter();
    Resources["StatusToColorConverter"] = new StatusToColorConverter();
    Resources["StatusToNotFoundVisibilityConverter"] = new StatusToNotFoundVisibilityConverter();
    // Images whose path cannot be converted fall back to the bundled placeholder logo.
    Resources["ImagePathConverter"] = new ImagePathConverter
    {
      FallbackImage = "avares://FCModHub/Assets/default_logo_placeholder.png"
    };
  }

  private void AddTemplateResources()
  {
    // Both template arguments are ignored, so each item gets a fresh control whose bindings
    // resolve against the DataContext its host assigns.
    Resources["LogoItemTemplate"] = new FuncDataTemplate<object>((_, _) => BuildLogoItem());
    Resources["AvailableOptionItemTemplate"] = new FuncDataTemplate<object>((_, _) => BuildAvailableOptionItem());
  }

  private IDataTemplate CreateModSourceItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildLogoItem());

  private IDataTemplate CreateAvailableOptionItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildAvailableOptionItem());

  private IDataTemplate CreateCurrentOptionItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildEntryRow());

  private Control BuildLogoItem()
  {
    var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

    var logo = new Image { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };
    // If the converter resource is missing, the cast yields null and the binding runs without a
    // converter.
    logo.Bind(Image.SourceProperty, new Binding("LogoPath")
    {
      Converter = this.FindResource("ImagePathConverter") as IValueConverter
    });
    panel.Children.Add(logo);

    var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    name.Bind(TextBlock.TextProperty, new Binding("ProfileDisplayName"));
    // A resource observable rather than a one-time lookup, so the text follows later changes to
    // HubTextBrush.
    name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("HubTextBrush"));
    panel.Children.Add(name);

    return panel;
  }

  private Control BuildAvailableOptionItem()
  {
    // The transparent background makes the whole padded area hit-testable, so presses beside the
    // text still reach the handler.
    var border = new Border
    {
      Background = Brushes.Transparent,
      Padding = new Thickness(10, 0, 10, 0)
    };
    border.PointerPressed += AvailableOptionsItem_PointerPressed;

    var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    text.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
    text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("HubTextBrush"));
    border.Child = text;

    return border;
  }

  private void OnCardSelected(object? sender, SelectionChangedEventArgs e)
  {
    if (ViewModel?.SelectedAvailableOption != null && sender is ComboBox comboBox)
    {
      ViewModel.IsAvailableOptionsDetailsPanelVisible = false;
      comboBox.IsDropDownOpen = false;
      comboBox.SelectedItem = null;
    }
  }

  private void ModSelect_DropDownClosed(object? sender, EventArgs e)
  {
    if (ViewModel?.SelectedNotFoundMod != null && sender is ComboBox comboBox)
    {
      // A selected item that is not a string is passed on as null.
      ViewModel.SelectModByName(comboBox.SelectedItem as string);
      comboBox.SelectedItem = null;
    }
  }

  private void FetchAppInfo_Click(object? sender, RoutedEventArgs? e)
  {
    if (ViewModel?.SelectedNotFoundMod != null)
    {
      ViewModel.FetchDisplayNameAndLogo(ViewModel.SelectedNotFoundMod);
    }
  }
}
