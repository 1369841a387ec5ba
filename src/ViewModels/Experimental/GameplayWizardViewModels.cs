/*
 * View models for the gameplay wizard. A recipe entry wraps a recipe entry and its option as one
 * selectable row: it shows a role badge and a verification status, and it raises SelectionChanged
 * whenever its selection really changes. Settings rows, combined priority rows and validation
 * notes are read-only projections of their models. The family and tuning records supply the text
 * that choice lists display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FCModHub.Models;
using FCModHub.Models.Gameplay;
using FCModHub.Models.Online;
using FCModHub.Services;
using FCModHub.Services.Gameplay;
using FCModHub.Services.Online;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

public sealed class GameplayRecipeEntryViewModel : ViewModelBase
{
    /// <summary>
    /// Entries start selected. Required entries can never become unselected, because the IsSelected
    /// setter coerces the value.
    /// </summary>
    private bool _isSelected = true;
    private string _verificationText = "Not checked";

    public GameplayRecipeEntryViewModel(
        GameplayRecipeEntry entry,
        GameplayOption option,
        string modder)
    {
        Entry = entry;
        Option = option;
        Modder = modder;
    }

    public event EventHandler? SelectionChanged;

    public GameplayRecipeEntry Entry { get; }

    public GameplayOption Option { get; }

    public string OptionId => Entry.OptionId;

    public string DisplayName => Option.DisplayName;

    public string OriginalName => Option.Name;

    public string Reason => Entry.Reason;

    public string Modder { get; }

    public string Summary => Option.Summary;

    public bool IsBaseRole => Option.Role == "base";

    public string RoleLabel => RoleBadgeText;

    /// <summary>
    /// Known roles map to fixed badges whether or not the entry is required. Any other role shows
    /// OPTIONAL when the entry is not required and OPTION when it is.
    /// </summary>
    public string RoleBadgeText => Option.Role switch
    {
        "base" => "BASE",
        "block_component" => "BLOCK",
        "preset_bundle" => "BUNDLE",
        "cosmetic" => "COSMETIC",
        _ when !IsRequired => "OPTIONAL",
        _ => "OPTION",
    };

    public bool IsRequired => Entry.Required;

    public bool CanToggle => !IsRequired;

    public string DetailLine => $"{OriginalName} · {Modder}";

    public string SelectionAccessibilityName => IsRequired
        ? $"{DisplayName}, required"
        : $"{DisplayName}, optional";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A required entry is forced to true. For example, setting false on a required entry
            // leaves it true, so the early return below fires and no event is raised.
            var selected = IsRequired || value;
            if (_isSelected == selected)
                return;

            this.RaiseAndSetIfChanged(ref _isSelected, selected);
            // The event is raised only after the backing field and the property notification are
            // updated, so handlers read the new value.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string VerificationText
    {
        get => _verificationText;
        private set => this.RaiseAndSetIfChanged(ref _verificationText, value);
    }

    public void ApplyResolution(GameplayRecipeEntryResolution? resolution)
    {
        // With a null resolution the text is "Not checked". A verified resolution gives "Found".
        // Anything else is described by its file status.
        VerificationText = resolution is null
            ? "Not checked"
            : resolution.IsVerified
                ? "Found"
                : FormatStatus(resolution.Status);
    }

    public void ClearVerification()
    {
        VerificationText = "Not checked";
    }

    /// <summary>
    /// A status not listed here falls back to the generic "Missing or changed" text.
    /// </summary>
    private static string FormatStatus(GameplayRecipeFileStatus status) => status switch
    {
        GameplayRecipeFileStatus.CatalogueEntryMissing => "Not in catalogue",
        GameplayRecipeFileStatus.CatalogueAmbiguous => "Ambiguous",
        GameplayRecipeFileStatus.CatalogueStale => "Catalogue changed",
        GameplayRecipeFileStatus.FileMissing => "File missing",
        GameplayRecipeFileStatus.SizeMismatch => "Wrong size",
        GameplayRecipeFileStatus.HashMismatch => "Wrong version",
        GameplayRecipeFileStatus.FileChanged => "File changed",
        GameplayRecipeFileStatus.ContentRootUnavailable => "Source unavailable",
        _ => "Missing or changed",
    };
}

public sealed class GameplaySettingViewModel
{
    public GameplaySettingViewModel(GameplayRecipeSetting setting)
    {
        Key = setting.Key;
        Value = setting.Value;
        // The label is looked up from the key. The raw key stays available alongside it.
        Label = GameplaySettingLabels.ForKey(setting.Key);
    }

    public string Key { get; }

    public string Label { get; }

    public string Value { get; }
}

public sealed class GameplayCombinedRowViewModel
{
    public GameplayCombinedRowViewModel(ModOption option, int priorityNumber, bool isRecipeEntry)
    {
        DisplayLabel = option.DisplayLabel;
        // A null modder becomes empty, which is what DetailLine's blank check relies on.
        Modder = option.Modder ?? string.Empty;
        IsSeparator = option.Separator;
        PriorityNumber = priorityNumber;
        IsRecipeEntry = isRecipeEntry;
    }

    public string DisplayLabel { get; }

    public string Modder { get; }

    public bool IsSeparator { get; }

    public bool IsRecipeEntry { get; }

    public int PriorityNumber { get; }

    /// <summary>
    /// With modder "X" on a recipe row this gives "X · Recipe". With a blank modder it gives only
    /// "Recipe" or "Existing".
    /// </summary>
    public string DetailLine =>
        !string.IsNullOrWhiteSpace(Modder)
            ? $"{Modder} · {(IsRecipeEntry ? "Recipe" : "Existing")}"
            : IsRecipeEntry ? "Recipe" : "Existing";

    public string PriorityAccessibilityName => $"FMM priority {PriorityNumber}";
}

public sealed class GameplayValidationIssueViewModel
{
    public GameplayValidationIssueViewModel(GameplayValidationIssue issue)
    {
        Issue = issue;
    }

    public GameplayValidationIssue Issue { get; }

    public string Message => Issue.Message;

    /// <summary>
    /// Every issue shown through this wrapper is treated as non-blocking and labelled NOTE,
    /// whatever the issue itself contains.
    /// </summary>
    public bool IsBlocking => false;

    public string LevelText => "NOTE";
}

public sealed record GameplayFamilyChoice(GameplayFamily Family)
{
    public string DisplayName => Family.Title;

    /// <summary>
    /// ToString returns the title so that list controls bound to the record show readable text.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed record GameplayTuningChoice(
    GameplayTuning Tuning,
    GameplayRecipe Target,
    IReadOnlyList<string> Changes)
{
    public string DisplayName => Tuning.When;

    /// <summary>
    /// Builds the advice, then "Target:" with the target title, then each change on its own line.
    /// </summary>
    public string Description => Tuning.Advice + "\nTarget: " + Target.Title + "\n" + string.Join("\n", Changes);

    public override string ToString() => DisplayName;
}
