namespace FCModHub.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// The file name a preset is saved under: every character the file system rejects in a file
    /// name becomes '_' and surrounding spaces are dropped, the same rule as
    /// IFileSystemService.SanitizeFolderName. A name that is already safe comes back unchanged,
    /// so a name read back from a preset file maps to that same file.
    /// </summary>
    public static string ToSafeFileName(this string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
    }
}
