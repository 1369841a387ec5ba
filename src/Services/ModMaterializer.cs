using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// With LinkModsIntoFmm on, tries an existing symbolic link to the same entry, then a hard link,
/// then a symbolic link, and copies only when neither link can be made. With it off, it copies.
/// Each new file is made under a temporary name beside the destination and then moved over it, so
/// a failure never leaves a half-written mod and writing never goes through an old link into the
/// catalogue entry itself. Failures come back as a result with Succeeded false.
/// </summary>
public class ModMaterializer : IModMaterializer
{
    private readonly ILogger<ModMaterializer> _logger;
    private readonly ISettingsService _settingsService;

    public ModMaterializer(ILogger<ModMaterializer> logger, ISettingsService settingsService)
    {
        _logger = logger;
        _settingsService = settingsService;
    }

    public async Task<MaterializationResult> MaterializeAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        var source = new FileInfo(sourcePath);
        if (!source.Exists)
            return new MaterializationResult(false, MaterializationStrategy.Copy, sourcePath, destinationPath, 0,
                $"Source file not found: {sourcePath}");

        long bytes = source.Length;
        bool linkMods = _settingsService.Settings.LinkModsIntoFmm;
        if (linkMods && IsSymbolicLinkTo(destinationPath, source.FullName))
            return new MaterializationResult(true, MaterializationStrategy.AlreadyLinked, sourcePath, destinationPath, bytes, string.Empty);

        string tempPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            MaterializationStrategy strategy;
            string reason;
            if (!linkMods)
            {
                strategy = MaterializationStrategy.Copy;
                reason = "Linking mods into FMM is off in Settings";
                await Task.Run(() => File.Copy(source.FullName, tempPath), cancellationToken);
            }
            else if (TryCreateHardLink(source.FullName, tempPath, out int error))
            {
                strategy = MaterializationStrategy.HardLink;
                reason = string.Empty;
            }
            else
            {
                reason = $"Hard link failed (error {error})";
                try
                {
                    File.CreateSymbolicLink(tempPath, source.FullName);
                    strategy = MaterializationStrategy.SymbolicLink;
                }
                catch (Exception linkEx) when (linkEx is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(linkEx, "Symbolic link to {Source} failed, copying instead", sourcePath);
                    strategy = MaterializationStrategy.Copy;
                    reason = "Links are not possible here, so the mod was copied";
                    await Task.Run(() => File.Copy(source.FullName, tempPath), cancellationToken);
                }
            }

            File.Move(tempPath, destinationPath, overwrite: true);
            return new MaterializationResult(true, strategy, sourcePath, destinationPath, bytes, reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new MaterializationResult(false, MaterializationStrategy.Copy, sourcePath, destinationPath, bytes,
                "Could not place the mod file", ex);
        }
        finally
        {
            // Gone after a successful move, unless it was already the same file as the destination.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static bool IsSymbolicLinkTo(string destinationPath, string sourceFullPath)
    {
        var destination = new FileInfo(destinationPath);
        if (destination.LinkTarget is null)
            return false;
        var target = destination.ResolveLinkTarget(returnFinalTarget: false);
        return target is not null && string.Equals(target.FullName, sourceFullPath,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// .NET has no managed hard-link call, so this uses link(2) on Unix and CreateHardLinkW on
    /// Windows. error is the OS error code when it returns false, or -1 when the call is missing.
    /// </summary>
    private static bool TryCreateHardLink(string existingPath, string newPath, out int error)
    {
        try
        {
            bool created = OperatingSystem.IsWindows()
                ? CreateHardLink(newPath, existingPath, IntPtr.Zero)
                : UnixLink(existingPath, newPath) == 0;
            error = created ? 0 : Marshal.GetLastPInvokeError();
            return created;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A platform without these calls falls through to the next strategy.
            error = -1;
            return false;
        }
    }

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int UnixLink(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string existingPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath);

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLink(string newPath, string existingPath, IntPtr securityAttributes);
}
