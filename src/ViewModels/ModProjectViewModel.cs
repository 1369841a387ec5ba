namespace FCModHub.ViewModels;

/// <summary>
/// The modder project (active profile) that a mod of the list comes from, as the details panel
/// shows it: the profile's logo and its display name.
/// </summary>
public class ModProjectViewModel : ViewModelBase
{
    public ModProjectViewModel(string title, string artwork)
    {
        Title = title;
        Artwork = artwork;
    }

    public string Title { get; }

    /// <summary>
    /// Path of the profile's logo image; empty when the profile has none, which the image
    /// converter turns into its fallback.
    /// </summary>
    public string Artwork { get; }
}
