namespace FCModHub.ViewModels;

/// <summary>
/// The file a mod of the list resolved to, as the details panel shows it.
/// </summary>
public class ModFileViewModel : ViewModelBase
{
    public ModFileViewModel(string fileName, string relativePath)
    {
        FileName = fileName;
        RelativePath = relativePath;
    }

    public string FileName { get; }

    /// <summary>
    /// The folder holding the file, relative to its project's content root; empty when the file
    /// lies at the root or no project holds it.
    /// </summary>
    public string RelativePath { get; }
}
