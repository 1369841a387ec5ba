/*
 * Registers the window's value converters under string keys and builds two templates: a horizontal
 * items panel and a 32-pixel rounded logo tile bound to an item's Name and LogoPath. The rest
 * reloads the preset list after a merge or a save and tries to select the resulting preset. It
 * first tries an exact match, then the earliest entry starting with a related name, then the first
 * entry, and sets a status message in every case. The logo template looks up "ImagePathConverter"
 * by key each time it builds a tile, so the converters must be registered where the window can
 * find them first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using FCModHub.Converters;
using FCModHub.Helpers;
using FCModHub.Models;
using FCModHub.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using FCModHub.Services;

namespace FCModHub.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The keys are what bindings and FindResource look up, so renaming one breaks every lookup by
    /// the old name; the image converter is given a packaged placeholder asset as its
    /// FallbackImage.
    /// </summary>
    private static void AddConverterResources(IResourceDictionary resources)
    {
        resources["StatusToIconConverter"] = new StatusToIconConverter();
        resources["StatusToColorConverter"] = new StatusToColorConverter();
        resources["ImagePathConverter"] = new ImagePathConverter
        {
            FallbackImage = "avares://FCModHub/Assets/default_logo_placeholder.png"
        };
        resources["BoolToStringConverter"] = new BoolToStringConverter();
        resources["TextWithPaddingConverter"] = new TextWithPaddingConverter();
    }

    private static ITemplate<Panel?> CreateHorizontalItemsPanel()
    {
        // The func runs per use, so each items control gets its own StackPanel with 4-pixel
        // spacing.
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });
    }

    private IDataTemplate CreateLogoTemplate()
    {
        // The data is typed as object and the bindings resolve Name and LogoPath by name, so any
        // item exposing those properties can use this tile.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true
            };
            border.Bind(ToolTip.TipProperty, new Binding("Name"));

            var image = new Image();
            border.Child = image;
            // If the key is not found, the "as" cast yields null and the binding runs without a
            // converter.
            image.Bind(Image.SourceProperty, new Binding("LogoPath")
            {
                Converter = this.FindResource("ImagePathConverter") as IValueConverter
            });
            // Uniform keeps the logo's aspect ratio inside the 32x32 border, whose ClipToBounds
            // trims it to the 6-pixel rounded corners.
            image.Stretch = Stretch.Uniform;

            return border;
        });
    }

    /// <summary>
    /// Order matters: rename, prepare the profile, save under the safe file name, then refresh and
    /// select that same safe name.
    /// </summary>
    private async Task RefreshAndSelectAfterMergeAsync(MainWindowViewModel vm, FCModHub.Models.Preset result)
    {
        var logger = App.Services?.GetService<ILogger<MainWindow>>();
        
        logger?.LogInformation("Starting preset refresh and selection after merge. Merged preset: {MergedPresetName}", result.Name);
        
        // Ensure a unique versioned name for the merged preset.
        var newPresetName = vm.GetUniqueVersionedPresetName(result.Name);
        // Renaming the result object itself means the status text and the prefix fallback below
        // use the versioned name.
        result.Name = newPresetName;

        // Runs before SavePresetAsync so whatever it changes on the preset is part of what gets
        // saved.
        await vm.PreparePresetTargetFmmProfileForSaveAsync(result);
        await App.Services!.GetRequiredService<IPresetLibraryService>()
            .SavePresetAsync(result, newPresetName.ToSafeFileName());
        
        // The list holds safe file names, the form the preset was just saved under.
        await vm.RefreshPresetListAndSelectAsync(newPresetName.ToSafeFileName());
        
        // Check if selection worked
        if (string.Equals(vm.SelectedPreset, newPresetName.ToSafeFileName(), StringComparison.Ordinal))
        {
            vm.StatusText = $"Preset '{result.Name}' merged successfully and selected.";
        }
        else
        {
            logger?.LogInformation("Primary selection failed, trying fallback strategies");
            
            // Primary selection failed, try fallback
            var found = vm.PresetList.FirstOrDefault(p => p.StartsWith(result.Name ?? "", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(found))
            {
                vm.SelectedPreset = found;
                vm.StatusText = $"Preset '{result.Name}' merged successfully and selected.";
            }
            else if (vm.PresetList.Any())
            {
                // Last resort; the status then leaves out "and selected".
                vm.SelectedPreset = vm.PresetList.First();
                vm.StatusText = $"Preset '{result.Name}' merged successfully.";
            }
            else
            {
                logger?.LogWarning("No preset could be selected after merge");
                vm.StatusText = $"Preset '{result.Name}' merged successfully.";
            }
        }
    }

    /// <summary>
    /// Unlike the merge path this saves nothing itself and passes the name unconverted to the
    /// refresh.
    /// </summary>
    private async Task RefreshAndSelectAfterSaveAsync(MainWindowViewModel vm, FCModHub.Models.Preset result, string originalPresetName)
    {
        var logger = App.Services?.GetService<ILogger<MainWindow>>();
        
        logger?.LogInformation("Starting preset refresh and selection after save. Original: {Original}, Saved: {Saved}", originalPresetName, result.Name);
        
        // First try to select the saved preset
        var presetToSelect = !string.IsNullOrEmpty(result.Name) ? result.Name : originalPresetName;

        // Only select when a non-empty name is available.
        if (!string.IsNullOrEmpty(presetToSelect))
        {
            // Use the refresh and select helper method
            await vm.RefreshPresetListAndSelectAsync(presetToSelect);
            
            // Check if the selection was successful
            if (string.Equals(vm.SelectedPreset, presetToSelect, StringComparison.Ordinal))
            {
                vm.StatusText = $"Preset '{result.Name}' saved successfully and selected.";
            }
            else
            {
                logger?.LogInformation("Primary selection failed, trying fallback strategies");
                
                // Primary selection failed, try fallback methods
				var found = vm.PresetList.FirstOrDefault(p => (!string.IsNullOrEmpty(originalPresetName) && p.StartsWith(originalPresetName, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(result.Name) && p.StartsWith(result.Name, StringComparison.OrdinalIgnoreCase)));
				// An entry matching the original name is just as acceptable as one matching the
				// saved name; the earliest entry matching either wins. An empty name (a new preset
				// has no original name) matches nothing.
				if (!string.IsNullOrEmpty(found))
				{
					vm.SelectedPreset = found;
					vm.StatusText = $"Preset '{result.Name}' saved successfully and selected.";
				}
				else if (vm.PresetList.Any())
				{
					vm.SelectedPreset = vm.PresetList.First();
					vm.StatusText = $"Preset '{result.Name}' saved successfully.";
				}
				else
				{
					logger?.LogWarning("No preset could be selected after save");
					vm.StatusText = $"Preset '{result.Name}' saved successfully.";
				}
            }
        }
        else
        {
            // With neither name available the list is not refreshed and the selection is left
            // unchanged.
            logger?.LogWarning("No preset name available for selection after save");
            vm.StatusText = "Preset saved successfully.";
        }
    }
}
