/*
 * Encrypts and decrypts shared-code bytes with Windows DPAPI under the current user's scope, and
 * throws PlatformNotSupportedException on other systems before any call.
 */
using System.Security.Cryptography;
using System.Text;

namespace FCModHub.Services.Online;

public sealed class DpapiShareDataProtector : IShareDataProtector
{
    /// <summary>
    /// Passed as DPAPI entropy to both calls; data protected with one value cannot be unprotected
    /// with another.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("FC26 Preset Loader shared codes v1");

    public byte[] Protect(byte[] plaintext)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Shared-code storage requires Windows DPAPI.");
        return ProtectedData.Protect(plaintext, Purpose, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Shared-code storage requires Windows DPAPI.");
        return ProtectedData.Unprotect(protectedData, Purpose, DataProtectionScope.CurrentUser);
    }
}
