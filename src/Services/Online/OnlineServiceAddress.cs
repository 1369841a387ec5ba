/*
 * Validates and normalizes the sharing service base address. Resolve uses the configured setting,
 * or the built-in default when that setting is blank. Parse accepts only an absolute HTTPS address
 * that has a host and nothing beyond a bare root path.
 */
namespace FCModHub.Services.Online;

internal static class OnlineServiceAddress
{
    public static OnlineResult<Uri?> Resolve(ISettingsService settings)
    {
        var configured = settings.Settings.Experimental.ServiceBaseUrl;
        return Parse(string.IsNullOrWhiteSpace(configured)
            ? "https://preset-api.example/"
            : configured);
    }

    public static OnlineResult<Uri?> Parse(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsolutePath != "/" ||
            string.IsNullOrEmpty(uri.Host))
            return Invalid();
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            return Invalid();
        return OnlineResult<Uri?>.Success(new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"));
    }

    public static string Origin(Uri uri) => uri.GetLeftPart(UriPartial.Authority);

    private static OnlineResult<Uri?> Invalid() =>
        OnlineResult<Uri?>.Failure(OnlineErrorCode.NotConfigured,
            "The sharing service address is not valid. It must be an HTTPS address with no path or credentials.");
}
