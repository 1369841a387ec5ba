/*
 * Code-behind for the main window: it builds parts of the layout in code, fits the window to the
 * screen it opens on, and keeps a dark/light switch in step with the app theme. When the data
 * context becomes a MainWindowViewModel, it subscribes to that view model's commands and
 * interactions and answers each one by opening a modal dialog, then hands the dialog's result back
 * to the view model. Experimental sharing and gameplay-recipe flows are wired only when the
 * release policy allows. Their subscriptions sit in two CompositeDisposable fields that are
 * replaced on each context change and disposed when the window closes. These flows capture a
 * feature gate's generation before awaiting, and they drop their work if the gate was switched off
 * or its generation moved on in the meantime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using FCModHub.Helpers;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.Theme;
using FCModHub.ViewModels;
using FCModHub.ViewModels.Experimental;
using FCModHub.Views.Experimental;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace FCModHub.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the three sharing command subscriptions. AttachSharingHandlers disposes and replaces
    /// it, so only the current view model's sharing commands stay wired.
    /// </summary>
    private CompositeDisposable _sharingSubscriptions = new();
    /// <summary>
    /// Holds the gameplay builder command subscription. AttachGameplayBuilderHandler disposes and
    /// replaces it in the same way as the sharing set.
    /// </summary>
    private CompositeDisposable _gameplayBuilderSubscriptions = new();

    public MainWindow()
    {
        // The converters go in first: the code-built templates look them up by key.
        AddConverterResources(Resources);
        // Creates the named controls that JoinLayoutBuilders and the ThemeSwitch handlers touch,
        // so it has to run before both.
        InitializeComponent();
        JoinLayoutBuilders();
        // Runs after InitializeComponent because it reads the Width, Height, MinWidth and
        // MinHeight set by the markup as the preferred and minimum sizes.
        FitToStartupScreen();

        DataContextChanged += MainWindow_DataContextChanged;
        // Each time the window gains focus, the FMM profile list is read again, so it reflects the
        // current state whenever the user comes back to the window.
        Activated += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
                await viewModel.RefreshFmmProfilesAsync();
        };
        Closed += (_, _) =>
        {
            // Ends the experimental subscriptions together with the window.
            _sharingSubscriptions.Dispose();
            _gameplayBuilderSubscriptions.Dispose();
        };
        // Initialize the switch from a state that is guaranteed to be resolved.
        Opened += (_, _) => SynchronizeThemeSwitch();
        ActualThemeVariantChanged += (_, _) => SynchronizeThemeSwitch();
        // Turns the switch state into a theme variant and applies it to the whole application, not
        // just this window.
        ThemeSwitch.IsCheckedChanged += (_, _) =>
        {
            var app = Application.Current;
            if (app is null)
                return;

            var variant = ThemeSwitch.IsChecked == true
                ? ThemeVariant.Dark
                : ThemeVariant.Light;

            // When SynchronizeThemeSwitch sets IsChecked to match the theme already in effect,
            // this handler fires, but the variants are equal, so syncing the switch never changes
            // the theme or saves a preference.
            if (variant == app.ActualThemeVariant)
                return;

            app.RequestedThemeVariant = variant;
            // The variant reaches AppearancePreference.Save only after the app's requested variant
            // has actually changed.
            AppearancePreference.Save(variant);
        };
    }

    private void SynchronizeThemeSwitch()
    {
        // Any resolved variant other than Dark leaves the switch unchecked.
        ThemeSwitch.IsChecked = ActualThemeVariant == ThemeVariant.Dark;
    }

    private void FitToStartupScreen()
    {
        // Picks the screen under the window's position and falls back to the primary screen. If
        // there is no screen at all, the sizes from the markup are kept.
        var screen = Screens.ScreenFromPoint(Position) ?? Screens.Primary;
        if (screen is null)
            return;

        var (initialSize, minimumSize) = GetStartupSizes(
            new Avalonia.Size(Width, Height),
            new Avalonia.Size(MinWidth, MinHeight),
            screen.WorkingArea.Size,
            screen.Scaling);

        MinWidth = minimumSize.Width;
        MinHeight = minimumSize.Height;
        Width = initialSize.Width;
        Height = initialSize.Height;
    }

    /// <summary>
    /// Converts the working area from physical pixels to logical units by dividing by scaling,
    /// keeps a margin of 24 horizontally and 64 vertically, and clamps both sizes to the result
    /// with Size.Constrain. Example: a 1920x1080 area at scaling 1.5 becomes 1280x720, which leaves
    /// 1256x656 after the margins. A preferred size of 1400x900 shrinks to 1256x656, while a
    /// minimum of 800x600 stays as it is. Math.Max keeps each side at 1 or more on very small
    /// screens.
    /// </summary>
    internal static (Avalonia.Size Initial, Avalonia.Size Minimum) GetStartupSizes(
        Avalonia.Size preferred,
        Avalonia.Size minimum,
        Avalonia.PixelSize workingArea,
        double scaling)
    {
        var availableLogicalSize = new Avalonia.Size(
            Math.Max(1, Math.Floor(workingArea.Width / scaling) - 24),
            Math.Max(1, Math.Floor(workingArea.Height / scaling) - 64));

        return (preferred.Constrain(availableLogicalSize),
            minimum.Constrain(availableLogicalSize));
    }

    /// <summary>
    /// Runs on every DataContext change. Each attach method checks for a MainWindowViewModel on its
    /// own; the experimental ones first drop their previous subscriptions.
    /// </summary>
    private void MainWindow_DataContextChanged(object? sender, EventArgs e)
    {
        AttachChangeProfileHandler();
        AttachEditPresetHandler();
        AttachMergePresetsHandler();
        AttachFilePickerHandler();
        AttachWindowCommandHandlers();
        // Experimental handlers are wired only when the build is allowed to show
        // experimental UI. A normal Release build skips this entirely.
        if (ReleasePolicy.ExperimentalFeaturesAvailable)
        {
            AttachSharingHandlers();
            AttachGameplayBuilderHandler();
        }
    }

    private void AttachGameplayBuilderHandler()
    {
        // The old subscription is disposed before the context check, so switching to a context
        // that is not a MainWindowViewModel still unwires the previous builder command.
        _gameplayBuilderSubscriptions.Dispose();
        _gameplayBuilderSubscriptions = new CompositeDisposable();

        if (DataContext is not MainWindowViewModel vm)
            return;

        _gameplayBuilderSubscriptions.Add(vm.GameplayRecipeBuilderCommand
            .Subscribe(async _ => await ShowGameplayRecipeBuilderAsync(vm)));
    }

    private void AttachSharingHandlers()
    {
        // Disposed before the context check, for the same reason as the builder subscriptions.
        _sharingSubscriptions.Dispose();
        _sharingSubscriptions = new CompositeDisposable();

        if (DataContext is not MainWindowViewModel vm)
            return;

        // Each sharing command is routed through RunExperimentalDialogAsync, so a runtime-disabled
        // feature does nothing and a failure becomes a status message instead of an unobserved
        // exception.
        _sharingSubscriptions.Add(vm.SharePresetByCodeCommand
            .Subscribe(async _ => await RunExperimentalDialogAsync(vm, () => ShowSharePresetByCodeAsync(vm))));
        _sharingSubscriptions.Add(vm.ImportPresetByCodeCommand
            .Subscribe(async _ => await RunExperimentalDialogAsync(vm, () => ShowImportPresetByCodeAsync(vm))));
        _sharingSubscriptions.Add(vm.MySharedCodesCommand
            .Subscribe(async _ => await RunExperimentalDialogAsync(vm, ShowMySharedCodesAsync)));
    }

    /// <summary>
    /// Runs an experimental dialog flow, logging only control-flow-safe
    /// exception metadata and leaving the visible state untouched on failure.
    /// </summary>
    private async Task RunExperimentalDialogAsync(
        MainWindowViewModel vm, Func<Task> action)
    {
        // This is the view model's runtime switch, separate from the build-level ReleasePolicy
        // check inside each dialog method.
        if (!vm.IsExperimentalEnabled)
            return;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message. If App.Services or the
            // logger is unavailable, logging is skipped but the status text is still set.
            App.Services?.GetService<Microsoft.Extensions.Logging.ILogger<MainWindow>>()
                ?.LogWarning("Sharing dialog failed ({ExceptionType})",
                    ex.GetType().Name);
            vm.StatusText = "Sharing could not complete. Your presets are unchanged unless you confirmed an import.";
        }
    }

    private async Task ShowSharePresetByCodeAsync(MainWindowViewModel vm)
    {
        // Besides the build check, a selected preset is required. The gate's generation is
        // captured before the load so the state after the await can be compared with it.
        if (!ReleasePolicy.ExperimentalFeaturesAvailable) return;
        var services = App.Services;
        if (services is null || string.IsNullOrEmpty(vm.SelectedPreset))
            return;
        var gate = services.GetRequiredService<IExperimentalFeatureGate>();
        var generation = gate.Generation;

        var pathService = services.GetRequiredService<IPathService>();
        var presetLibrary = services.GetRequiredService<IPresetLibraryService>();
        // The preset file is found by the selected name's safe file name plus .json inside the
        // presets directory. The edit and builder flows use the same pattern.
        var presetPath = Path.Combine(pathService.PresetsDir,
            vm.SelectedPreset.ToSafeFileName() + ".json");
        var preset = await presetLibrary.LoadPresetAsync(presetPath);
        // No dialog opens if the file yields nothing, or if the gate was turned off or moved to a
        // new generation while the preset loaded.
        if (preset is null || !gate.IsEnabled || gate.Generation != generation)
            return;

        // The using declaration disposes the dialog view model when the method returns, which is
        // after the modal dialog has closed.
        using var dialogVm = services.GetRequiredService<SharePresetCodeViewModel>();
        dialogVm.Initialize(preset);

        var dialog = new SharePresetCodeDialog
        {
            DataContext = dialogVm,
            Icon = Icon,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        await dialog.ShowDialog(this);
    }

    private async Task ShowImportPresetByCodeAsync(MainWindowViewModel vm)
    {
        if (!ReleasePolicy.ExperimentalFeaturesAvailable) return;
        var services = App.Services;
        if (services is null) return;
        var gate = services.GetRequiredService<IExperimentalFeatureGate>();
        var generation = gate.Generation;

        using var dialogVm = services.GetRequiredService<ImportPresetByCodeViewModel>();
        // The dialog receives a copy of the FMM profile list. When the list is empty, it also gets
        // a message to show instead.
        dialogVm.Initialize(
            profiles: vm.AvailableFmmProfiles.ToList(),
            preset: null,
            emptyMessage: vm.AvailableFmmProfiles.Count == 0 ? "No FMM profiles found." : null);

        var dialog = new ImportPresetByCodeDialog
        {
            DataContext = dialogVm,
            Icon = Icon,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // A non-null result is the preset the user accepted. It is passed on only if the gate is
        // still enabled with the generation captured before the dialog opened, and that generation
        // goes along with it.
        var acceptedPreset = await dialog.ShowDialog<Models.Preset?>(this);
        if (acceptedPreset is not null && gate.IsEnabled && gate.Generation == generation)
            await vm.AcceptImportedPresetAsync(
                acceptedPreset, "a shared code", generation);
    }

    private async Task ShowMySharedCodesAsync()
    {
        if (!ReleasePolicy.ExperimentalFeaturesAvailable) return;
        var services = App.Services;
        if (services is null) return;
        // Unlike the other two sharing flows, this one takes no view model and checks no gate
        // generation. InitializeAsync completes before the window is created, so a failure there
        // reaches RunExperimentalDialogAsync before anything is shown.
        using var dialogVm = services.GetRequiredService<MySharedCodesViewModel>();
        await dialogVm.InitializeAsync();

        var dialog = new MySharedCodesDialog
        {
            DataContext = dialogVm,
            Icon = Icon,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        await dialog.ShowDialog(this);
    }

    private async Task ShowGameplayRecipeBuilderAsync(MainWindowViewModel vm)
    {
        if (!ReleasePolicy.ExperimentalFeaturesAvailable) return;
        var services = App.Services;
        if (services is null)
            return;

        // The builder has its own gate. Its DisabledToken cancels each await below, and its
        // generation is compared after every await.
        var gameplayBuilderGate = services.GetRequiredService<IGameplayBuilderFeatureGate>();
        if (!gameplayBuilderGate.IsEnabled)
            return;
        var generation = gameplayBuilderGate.Generation;

        var presetLibrary = services.GetRequiredService<IPresetLibraryService>();
        var pathService = services.GetRequiredService<IPathService>();
        var dialogService = services.GetRequiredService<IDialogService>();
        var logger = services.GetService<ILogger<MainWindow>>();

        Models.Preset? selectedPreset = null;
        if (!string.IsNullOrWhiteSpace(vm.SelectedPreset))
        {
            try
            {
                var selectedPresetPath = Path.Combine(
                    pathService.PresetsDir,
                    vm.SelectedPreset.ToSafeFileName() + ".json");
                // If loading fails because the gate turned off or changed generation, the flow
                // ends. Any other failure, including a cancellation while the gate is unchanged,
                // is logged, and the builder opens with no selected preset.
                selectedPreset = await presetLibrary.LoadPresetAsync(
                    selectedPresetPath,
                    cancellationToken: gameplayBuilderGate.DisabledToken);
            }
            catch (OperationCanceledException) when (
                !gameplayBuilderGate.IsEnabled ||
                gameplayBuilderGate.Generation != generation)
            {
                return;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(
                    "The selected preset could not be loaded for the gameplay builder ({ExceptionType}).",
                    ex.GetType().Name);
            }
        }

        // Checked again because the gate may have turned off even though the load succeeded.
        if (!gameplayBuilderGate.IsEnabled ||
            gameplayBuilderGate.Generation != generation)
        {
            return;
        }

        // The profile collections are copied so the builder works on fixed lists while the dialog
        // is open.
        var activeProfiles = vm.ActiveProfiles.ToList();
        var availableFmmProfiles = vm.AvailableFmmProfiles.ToList();
        var builderViewModel = services
            .GetRequiredService<GameplayRecipeBuilderViewModel>();
        var dialog = new GameplayRecipeBuilderDialog
        {
            DataContext = builderViewModel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            CanResize = true,
            ShowInTaskbar = false
        };

        GameplayRecipeBuilderResult? builderResult;
        try
        {
            // The dialog is shown without being awaited, and the view model is initialised while
            // it is already open. The dialog's task is awaited only after initialisation
            // completes, which is why both catch blocks close the dialog.
            var dialogTask = dialog.ShowDialog<GameplayRecipeBuilderResult?>(this);
            await builderViewModel.InitializeAsync(
                activeProfiles, availableFmmProfiles, selectedPreset,
                cancellationToken: gameplayBuilderGate.DisabledToken);
            builderResult = await dialogTask;
        }
        catch (OperationCanceledException) when (
            !gameplayBuilderGate.IsEnabled ||
            gameplayBuilderGate.Generation != generation)
        {
            dialog.Close();
            return;
        }
        catch (Exception ex)
        {
            // The dialog is already shown, so it is closed instead of staying open half set up.
            dialog.Close();
            logger?.LogWarning(
                "The Gameplay Recipes screen could not be opened ({ExceptionType}).",
                ex.GetType().Name);
            vm.StatusText =
                "Gameplay Recipes could not be opened. No presets were changed.";
            return;
        }

        // A null result means the builder closed without producing a recipe.
        if (builderResult is null)
        {
            vm.StatusText = "Gameplay recipe cancelled. No presets were changed.";
            return;
        }

        // Checked once more, since the gate could have switched off while the builder dialog was
        // open.
        if (!gameplayBuilderGate.IsEnabled ||
            gameplayBuilderGate.Generation != generation)
        {
            vm.StatusText =
                "Gameplay Recipes was turned off. The recipe was discarded.";
            return;
        }

        try
        {
            // A generated recipe is a new choice model. Do not allow a prior
            // hidden binding or expanded preview to be saved with it.
            foreach (var option in builderResult.Draft.Options)
            {
                option.RecipeBinding = null;
                option.SourcePath = string.Empty;
                option.Status = Models.ModStatus.Unknown;
                option.StatusDetail = string.Empty;
            }

            // Builds a map from name to active profile for ProcessPresetAsync, skipping blank
            // names. Names are grouped ordinally and the first profile of each group wins, so
            // duplicate names cannot make ToDictionary throw.
            var profileSelectionResults = vm.ActiveProfiles
                .Where(profile => !string.IsNullOrWhiteSpace(profile.Name))
                .GroupBy(profile => profile.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.Ordinal);
            var processedOptions = await presetLibrary.ProcessPresetAsync(
                builderResult.Draft,
                profileSelectionResults,
                cancellationToken: gameplayBuilderGate.DisabledToken);
            // A gate change during processing ends the flow without opening the editor.
            if (!gameplayBuilderGate.IsEnabled ||
                gameplayBuilderGate.Generation != generation)
            {
                return;
            }
            // The processed options replace the draft's options before naming and editing.
            builderResult.Draft.Options = processedOptions;

            // A generated recipe must never overwrite a different existing
            // preset. Let the standard dialog validate and explicitly replace a
            // deliberately selected existing name through its own confirmation.
            if (!builderResult.UsesExistingPreset &&
                vm.PresetList.Any(name => string.Equals(
                    name, builderResult.Draft.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Starts from the draft's name and feeds each candidate back into
                // GetUniqueVersionedPresetName until one does not match any entry in PresetList,
                // ignoring case. Only then is it written to the draft.
                var uniqueName = builderResult.Draft.Name;
                do
                {
                    uniqueName = vm.GetUniqueVersionedPresetName(uniqueName);
                } while (vm.PresetList.Any(name => string.Equals(
                    name, uniqueName, StringComparison.OrdinalIgnoreCase)));
                builderResult.Draft.Name = uniqueName;
            }

            // These view models become the editor's option list instead of null, so the editor
            // works with the processed recipe options.
            var filteredOptions = processedOptions
                .Select(option => new ModOptionViewModel(option))
                .ToList();

            await ShowPresetEditorAsync(
                vm,
                builderResult.Draft,
                builderResult.Draft.Name,
                filteredOptions,
                "Gameplay recipe editor cancelled. No presets were changed.",
                builderResult.EditorContext);
        }
        catch (OperationCanceledException) when (
            !gameplayBuilderGate.IsEnabled ||
            gameplayBuilderGate.Generation != generation)
        {
            vm.StatusText =
                "Gameplay Recipes was turned off. The recipe was discarded.";
        }
        catch (Exception ex)
        {
            logger?.LogWarning(
                "Gameplay recipe preparation failed ({ExceptionType}).",
                ex.GetType().Name);
            await dialogService.ShowConfirmationDialogAsync(
                "Gameplay Recipes",
                "The recipe could not be prepared for the editor. No preset was changed.",
                "OK",
                string.Empty);
        }
    }

    private void AttachChangeProfileHandler()
    {
        // Routes ChangeProfileCommand to the profile dialog.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ChangeProfileCommand.Subscribe(async _ =>
            {
                await ShowChangeProfileDialogAsync(vm);
            });
        }
    }

    private async Task ShowChangeProfileDialogAsync(MainWindowViewModel vm)
    {
        var services = App.Services;
        if (services is null) return;

        var dialogService = services.GetRequiredService<IDialogService>();
        var dialogVm = services.GetRequiredService<ChangeProfileViewModel>();

        var dialog = new ChangeProfileDialog
        {
            DataContext = dialogVm,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            ShowInTaskbar = false
        };

        // The result, which may be null, goes to the view model unchanged, so the view model
        // decides what a cancel means.
        var result = await dialog.ShowDialog<List<string>?>(this);
        await vm.ProcessProfileSelectionResultAsync(result);
    }

    private void AttachEditPresetHandler()
    {
        // Routes EditPresetCommand to the edit flow.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.EditPresetCommand.Subscribe(async _ =>
            {
                await ShowEditPresetDialogAsync(vm);
            });
        }
    }

    private void AttachMergePresetsHandler()
    {
        // Routes MergePresetsCommand to the merge flow.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.MergePresetsCommand.Subscribe(async _ =>
            {
                await ShowMergePresetsDialogAsync(vm);
            });
        }
    }

    private void AttachFilePickerHandler()
    {
        if (DataContext is MainWindowViewModel vm)
        {
            // Answers the view model's open-file interaction. Without a top level the handler
            // still sets a null output, so the awaiting view model always receives an answer.
            vm.ShowOpenFileDialogInteraction.RegisterHandler(async interaction =>
            {
                var topLevel = GetTopLevel(this);
                if (topLevel != null)
                {
                    var result = await topLevel.StorageProvider.OpenFilePickerAsync(interaction.Input);
                    // The picker returns a list and only its first entry is used. An empty list,
                    // as after a cancel, yields null.
                    interaction.SetOutput(result?.FirstOrDefault());
                }
                else
                {
                    interaction.SetOutput(null);
                }
            });

            // Answers the save-file interaction with the chosen file, or with null when there is
            // no top level.
            vm.ShowSaveFileDialogInteraction.RegisterHandler(async interaction =>
            {
                var topLevel = GetTopLevel(this);
                if (topLevel != null)
                {
                    var result = await topLevel.StorageProvider.SaveFilePickerAsync(interaction.Input);
                    interaction.SetOutput(result);
                }
                else
                {
                    interaction.SetOutput(null);
                }
            });
        }
    }

    private async Task ShowMergePresetsDialogAsync(MainWindowViewModel vm)
    {
        var services = App.Services;
        if (services is null) return;

        var dialogVm = services.GetRequiredService<MergePresetsViewModel>();
        var pathService = services.GetRequiredService<IPathService>();
        var dialogService = services.GetRequiredService<IDialogService>();

        // The dialog is offered every preset name the main view model currently lists.
        dialogVm.LoadAvailablePresets(vm.PresetList);

        // Add current preset if one is selected
        if (!string.IsNullOrEmpty(vm.SelectedPreset))
        {
            dialogVm.AddInitialPreset(vm.SelectedPreset);
        }

        var dialog = new MergePresetsDialog
        {
            DataContext = dialogVm,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            CanResize = true,
            ShowInTaskbar = false
        };

        // A non-null result is the merged preset produced by the dialog, and it is not yet open in
        // an editor.
        var result = await dialog.ShowDialog<Models.Preset?>(this);

        if (result != null)
        {
            // Set up the preset for editing and open the PresetEditorDialog
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The refresh and selection finish before the editor opens, so the merged preset
                // is already listed and selected while it is edited.
                await RefreshAndSelectAfterMergeAsync(vm, result);
                await ShowPresetEditorAsync(
                    vm,
                    result,
                    result.Name,
                    null, // null = the editor loads the merged preset's own options
                    "Preset merge cancelled.",
                    gameplayRecipeContext: null);
            });
        }
        else
        {
            vm.StatusText = "Merge presets cancelled.";
        }
    }

    private async Task ShowEditPresetDialogAsync(MainWindowViewModel vm)
    {
        if (string.IsNullOrEmpty(vm.SelectedPreset))
            return;

        var services = App.Services;
        if (services is null) return;

        var presetLibrary = services.GetRequiredService<IPresetLibraryService>();
        var pathService = services.GetRequiredService<IPathService>();
        var dialogService = services.GetRequiredService<IDialogService>();

        // The selected name is captured before the load and passed as the original name, so the
        // editor knows which existing preset it is editing.
        var originalPresetName = vm.SelectedPreset;

        // Load the selected preset
        var presetPath = Path.Combine(pathService.PresetsDir, vm.SelectedPreset.ToSafeFileName() + ".json");
        Models.Preset? preset = null;
        // Any failure to load and a null result each show an error dialog naming the preset and
        // end the flow without opening the editor.
        try
        {
            preset = await presetLibrary.LoadPresetAsync(presetPath);
        }
        catch
        {
            await dialogService.ShowConfirmationDialogAsync("Error", "Failed to load preset: " + vm.SelectedPreset, "OK", "");
            return;
        }

        if (preset == null)
        {
            await dialogService.ShowConfirmationDialogAsync("Error", "Preset not found: " + vm.SelectedPreset, "OK", "");
            return;
        }

        // Use current profile selections if available, otherwise use empty filtered options
        var filteredOptions = vm.ModList.Any() && string.Equals(vm.SelectedPreset, preset.Name, StringComparison.OrdinalIgnoreCase)
            ? vm.ModList.ToList()
            : null; // null = use all available options

        await ShowPresetEditorAsync(vm, preset, originalPresetName, filteredOptions,
            "Preset edit cancelled.", null);
    }

    /// <summary>
    /// Places what the code-built parts return into the named containers of MainWindow.axaml:
    /// the profile selector bar, the logo strip of the active profiles, the mod rows and the
    /// details panel's project and file entries.
    /// </summary>
    private void JoinLayoutBuilders()
    {
        ProfileSelectorBarHost.Child = BuildProfileSelectorBar();
        ActiveProfileLogos.ItemTemplate = CreateLogoTemplate();
        ActiveProfileLogos.ItemsPanel = CreateHorizontalItemsPanel();
        // The template lambdas ignore the item and name scope and build a fresh view each time.
        // The built controls reach the item through the data context they are given.
        ModListBox.ItemTemplate = new FuncDataTemplate<ModOptionViewModel>((_, _) => BuildModItemView());
        SelectedModProjectHost.ContentTemplate = new FuncDataTemplate<ModProjectViewModel>((_, _) => BuildProjectItem());
        SelectedModFileHost.ContentTemplate = new FuncDataTemplate<ModFileViewModel>((_, _) => BuildFileItem());
    }

    private void AttachWindowCommandHandlers()
    {
        // Wires the New, Settings and Apply commands. A context that is not a MainWindowViewModel
        // leaves them unwired.
        if (DataContext is not MainWindowViewModel vm)
            return;

        // An empty original name tells the editor and ShowPresetEditorAsync that this is a new
        // preset.
        vm.NewPresetCommand.Subscribe(async _ =>
            await ShowPresetEditorAsync(vm, new Preset(), string.Empty, null, "New preset cancelled."));
        // Each command opens its dialog on the window's own flow, so these results always go back
        // through the view model.
        vm.SettingsCommand.Subscribe(async _ => await ShowSettingsDialogAsync(vm));
        vm.ApplyModsCommand.Subscribe(async _ => await ShowApplyModsDialogAsync(vm));
    }

    private async Task ShowSettingsDialogAsync(MainWindowViewModel vm)
    {
        var services = App.Services;
        if (services is null) return;

        var dialog = new SettingsDialog
        {
            DataContext = services.GetRequiredService<SettingsViewModel>(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            ShowInTaskbar = false
        };

        // The dialog closes with true only after the settings were saved.
        if (await dialog.ShowDialog<bool>(this))
            await vm.ReloadAfterSettingsSavedAsync();
    }

    /// <summary>
    /// Apply button: the dialog picks the FMM profile, the squad file and the clean-up options,
    /// then the view model hands the mod list to FMM. With CloseAppAfterFmmApply set, the app
    /// closes once FMM took the mods.
    /// </summary>
    private async Task ShowApplyModsDialogAsync(MainWindowViewModel vm)
    {
        var services = App.Services;
        if (services is null) return;

        var dialogVm = services.GetRequiredService<ApplyModsDialogViewModel>();
        // The view model may refuse to open the dialog, for example after filling the dialog view
        // model fails, and in that case nothing is shown.
        if (!await vm.PrepareApplyModsDialogAsync(dialogVm))
            return;

        var dialog = new ApplyModsDialog
        {
            DataContext = dialogVm,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            ShowInTaskbar = false
        };
        // The result, which may be null after a cancel, goes to ApplyModsToFmmAsync unchanged.
        var result = await dialog.ShowDialog<ApplyModsDialogResult?>(this);

        // The setting is read only after a successful apply, and the window closes only when both
        // conditions hold.
        if (await vm.ApplyModsToFmmAsync(result) &&
            services.GetRequiredService<ISettingsService>().Settings.CloseAppAfterFmmApply)
            Close();
    }
}
