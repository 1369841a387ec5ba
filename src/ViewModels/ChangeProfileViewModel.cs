using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic; // Required for HashSet
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Threading.Tasks;
using FCModHub.Models;
using FCModHub.Services;
using ReactiveUI;
using System.Reactive.Linq;
using System.Diagnostics.CodeAnalysis;
using DynamicData;
using DynamicData.Binding;



namespace FCModHub.ViewModels;

public class ChangeProfileViewModel : ViewModelBase
{
    private readonly ILogger<ChangeProfileViewModel> _logger;
    private readonly IProfileService _profileService;
    private readonly ISettingsService _settingsService;
    private readonly IDialogService _dialogService;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ICatalogueService _catalogueService; // DLC catalogue service
    private readonly ISquadFileService _squadFileService;
    private readonly ISourcePathResolutionService _sourcePathResolutionService;
    private readonly ISourceSignatureService _sourceSignatureService;


    /// <summary>
    /// This instance is never replaced. Reloads clear it and refill it in the order
    /// GetSortedProfiles returns.
    /// </summary>
    public ObservableCollection<SelectableProfileViewModel> AvailableProfiles { get; } = new ObservableCollection<SelectableProfileViewModel>();

    /// <summary>
    /// The result is the Profile.Name of every selected item, in list order, and is empty when
    /// nothing is selected.
    /// </summary>
    public ReactiveCommand<Unit, List<string>> SaveSelectionCommand { get; } // Returns List<string>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshActiveProfilesCommand { get; }
    
    public Interaction<ConfigureProfileViewModel, bool> ShowConfigureDialogInteraction { get; } = new Interaction<ConfigureProfileViewModel, bool>();
    public Interaction<RefreshProfilesViewModel, Unit> ShowRefreshDialogInteraction { get; } = new Interaction<RefreshProfilesViewModel, Unit>();

    public ChangeProfileViewModel(
        ILogger<ChangeProfileViewModel> logger,
        IProfileService profileService,
        ISettingsService settingsService,
        IDialogService dialogService,
        ILoggerFactory loggerFactory,
        ICatalogueService catalogueService,
        ISquadFileService squadFileService,
        ISourcePathResolutionService sourcePathResolutionService,
        ISourceSignatureService sourceSignatureService)
    {
        _logger = logger;
        _profileService = profileService;
        _settingsService = settingsService;
        _dialogService = dialogService;
        _loggerFactory = loggerFactory;
        _catalogueService = catalogueService;
        _squadFileService = squadFileService;
        _sourcePathResolutionService = sourcePathResolutionService;
        _sourceSignatureService = sourceSignatureService;

        // The list is filled before the commands are created. Nothing in LoadAvailableProfiles
        // depends on them, so this order is fine, but later setup that reads the list must come
        // after this call.
        LoadAvailableProfiles();

        // SaveSelectionCommand now takes no parameters and returns the names of selected profiles.
        SaveSelectionCommand = ReactiveCommand.Create<List<string>>(() =>
        {
            // Ensure the list returned reflects the actual IsSelected state of all viewmodels
            return AvailableProfiles.Where(p => p.IsSelected).Select(p => p.Profile.Name).ToList();
        });
        
        CancelCommand = ReactiveCommand.Create(() => 
        {
            _logger.LogInformation("Cancel selection executed.");
        });

        // Define the CanExecute IObservable<bool> for RefreshActiveProfilesCommand
        // Re-evaluated whenever the list is reloaded or a profile's IsSelected changes.
        IObservable<bool> canRefreshProfiles = AvailableProfiles.ToObservableChangeSet()
            .AutoRefresh(p => p.IsSelected)
            .ToCollection()
            .Select(profiles => profiles.Any(p => p.IsSelected && !string.IsNullOrWhiteSpace(p.Profile.SourcePath))); // Check if any profile is selected AND HAS A SOURCE PATH

        // This check repeats the predicate in the refresh method's filter. If one changes, the
        // other must change with it.
        RefreshActiveProfilesCommand = ReactiveCommand.CreateFromTask(ExecuteRefreshActiveProfilesAsync, canRefreshProfiles);
    }

    private void LoadAvailableProfiles()
    {
        AvailableProfiles.Clear();
        // A null stored list counts as empty, so nothing starts selected. Duplicate names
        // collapse, and matching uses the default ordinal comparison, so "Alpha" and "alpha" are
        // different names.
        var selectedProfileNames = new HashSet<string>(_settingsService.Settings.SelectedProfileNames ?? new List<string>());
        
        foreach (var profileModel in _profileService.GetSortedProfiles())
        {
            // Preselection matches on Profile.Name, the same key SaveSelectionCommand returns. The
            // item's Name property is the display name and would not match stored selections.
            // Setting IsSelected here does not reach the selection handler, because only
            // ToggleSelectionCommand calls it.
            AvailableProfiles.Add(new SelectableProfileViewModel(profileModel, this, _logger)
            {
                IsSelected = selectedProfileNames.Contains(profileModel.Name)
            });
        }
        _logger.LogDebug("Loaded {ProfileCount} available profiles. {SelectedCount} are currently selected.", 
            AvailableProfiles.Count, AvailableProfiles.Count(p => p.IsSelected));
    }

    // This is the core logic called by SelectableProfileViewModel when a user tries to toggle selection.
    public async Task HandleProfileSelectionAttemptAsync(SelectableProfileViewModel profileVM)
    {
        // By this point the bound control has already flipped IsSelected, so this method only
        // confirms the new state or sets it back to false.
        if (profileVM == null)
        {
            _logger.LogWarning("HandleProfileSelectionAttemptAsync called with null profileVM.");
            return;
        }

        // The IsSelected property on profileVM is toggled by UI binding (e.g. CheckBox)
        // before this method is called.

        if (profileVM.IsSelected) // The user wants to select it
        {
            // The actual toggle to true has already occurred from UI. So, we decide if we need to configure.
            _logger.LogInformation("Profile '{ProfileName}' selected via UI toggle. Checking configuration.", profileVM.Name);
            // IsSelected stays true while this check is awaited.
            bool isConfigRequired = await _profileService.IsProfileConfigurationRequiredAsync(profileVM.Profile);

            if (!isConfigRequired)
            {
                _logger.LogInformation("Configuration not required for '{ProfileName}'. Keeping selected.", profileVM.Name);
                // IsSelected remains true from the direct toggle by UI
            }
            else
            {
                // Configuration is required. Try to auto-configure first (e.g. if SourcePath is set)
                _logger.LogInformation("Configuration required for '{ProfileName}'. Attempting auto-assign ProfileOptions.", profileVM.Name);
                bool autoConfigured = _profileService.TryAutoAssignProfileOptionsFromSource(profileVM.Profile);

                if (autoConfigured)
                {
                    _logger.LogInformation("Auto-assigned ProfileOptions for '{ProfileName}'. Keeping selected.", profileVM.Name);
                    // Configuration is no longer required, so IsSelected remains true from direct UI toggle.
                }
                else
                {
                    // Not auto-configured, and configuration is still required. Show dialog.
                    var configureVMLogger = _loggerFactory.CreateLogger<ConfigureProfileViewModel>();
                    var configureVM = new ConfigureProfileViewModel(configureVMLogger, _profileService, _catalogueService, _squadFileService, _sourcePathResolutionService, _sourceSignatureService, profileVM.Profile);
                    
                    try
                    {
                        // A true result keeps the selection and false reverts it. If no view has
                        // registered a handler, Handle throws, and the catch below reverts the
                        // selection.
                        var result = await ShowConfigureDialogInteraction.Handle(configureVM);
                        if (result) // Dialog confirmed configuration
                        {
                            _logger.LogInformation("Configuration successful for '{ProfileName}'. Keeping selected.", profileVM.Name);
                            // Configuration is confirmed, IsSelected remains true (as toggled by UI).
                        }
                        else // Dialog cancelled
                        {
                            _logger.LogInformation("Configuration cancelled for '{ProfileName}'. Reverting selection to false.", profileVM.Name);
                            // Resetting IsSelected only raises a property change and does not call
                            // this method again, because only ToggleSelectionCommand invokes it.
                            profileVM.IsSelected = false; // Revert the UI toggle
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An exception occurred while handling ShowConfigureDialogInteraction. Exception Type: {ExceptionType}", ex.GetType().FullName);
                        profileVM.IsSelected = false; // Revert on error
                    }
                }
            }
        }
        else // User wants to deselect it (IsSelected is already false from the direct UI toggle)
        {
            _logger.LogInformation("Profile '{ProfileName}' deselected via UI toggle. No configuration changes needed.", profileVM.Name);
            // Nothing more to do. The ProfileOptions remain as they were, and it will be removed because IsSelected is false.
            // The SaveSelectionCommand will handle filtering out unselected profiles.
        }
    }
    
    private async Task ExecuteRefreshActiveProfilesAsync()
    {
        var selectedProfiles = AvailableProfiles
                                .Where(p => p.IsSelected && !string.IsNullOrWhiteSpace(p.Profile.SourcePath)) // Also filter by SourcePath for consistency with CanExecute
                                .Select(p => p.Profile)
                                .ToList();

        // With an empty list, the refresh dialog is never created or shown.
        if (!selectedProfiles.Any())
        {
            _logger.LogInformation("No active profiles with saved source paths to refresh.");
            return;
        }



        // After the dialog closes, the list is rebuilt from saved settings, so toggles made here
        // but not yet saved go back to the stored selection. Failures are logged and not rethrown.
        try
        {
            // Create the dialog view model
            var refreshProfilesViewModel = new RefreshProfilesViewModel(
                _profileService,
                _sourcePathResolutionService,
                _settingsService,
                _loggerFactory.CreateLogger<RefreshProfilesViewModel>(),
                selectedProfiles);

            // Show the refresh dialog through the interaction
            await ShowRefreshDialogInteraction.Handle(refreshProfilesViewModel);

            // After dialog is closed, reload profiles to reflect any changes
            LoadAvailableProfiles();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing refresh profiles dialog");
        }

    }
}

// SelectableProfileViewModel - represents a single profile in the "Change Profile" dialog list.
public class SelectableProfileViewModel : ViewModelBase
{
    public Profile Profile { get; }
    /// <summary>
    /// The fallback text is only for display and logging and is never used as a lookup key.
    /// </summary>
    public string Name => Profile.DisplayName ?? "Unnamed Profile"; // Construct from Profile.DisplayName
    public string? LogoPath => Profile.LogoPath; // Exposing LogoPath for the view
    private readonly ILogger _logger;
    private readonly ChangeProfileViewModel _parentViewModel;

    private bool _isSelected;
    public bool IsSelected 
    { 
        get => _isSelected; 
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
    
    public string CreatorsText { get; }

    public ReactiveCommand<Unit, Unit> ToggleSelectionCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenUrlCommand { get; }

    public SelectableProfileViewModel(Profile profile, ChangeProfileViewModel parentViewModel, ILogger logger)
    {
        Profile = profile;
        _parentViewModel = parentViewModel;
        _logger = logger;
        
        // Initialize CreatorsText from the profile's Creator property
        if (!string.IsNullOrWhiteSpace(profile.Creator))
        {
            CreatorsText = "by: " + profile.Creator;
        }
        else
        {
            CreatorsText = "Creator Unknown";
        }
        
        // A ReactiveCommand cannot run again while it is executing, so a second toggle cannot
        // start another check while the configure dialog is open.
        ToggleSelectionCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Call the central handler in ChangeProfileViewModel, passing this instance.
            // It decides on the selection and reverts IsSelected if the user cancels or validation fails.
            await _parentViewModel.HandleProfileSelectionAttemptAsync(this);
        });

        var canOpenUrl = this.WhenAnyValue(x => x.Profile.Url, url => !string.IsNullOrWhiteSpace(url));
        
        OpenUrlCommand = ReactiveCommand.Create(() => 
        {
            // The URL is checked again when the command runs, so an empty URL never reaches
            // Process.Start.
            if (!string.IsNullOrWhiteSpace(Profile.Url))
            {
                try
                {
                    // UseShellExecute must be true to open a URL with the default handler. With
                    // false, .NET tries to run the string as an executable and fails.
                    Process.Start(new ProcessStartInfo(Profile.Url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // A failure to launch is only logged, so the command never faults.
                    _logger.LogError(ex, "Error opening URL '{Url}'", Profile.Url);
                }
            }
        }, canOpenUrl);
    }
}
