/*
 * Pairs Protect and Unprotect over raw byte arrays for share data.
 */
namespace FCModHub.Services.Online;

public interface IShareDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
