/*
 * Holds the staging preset API base address as a compile-time constant.
 */
namespace FCModHub.Services.Online;

public static class StagingEndpoint
{
    public const string BaseUrl =
        "https://fc26-preset-api-staging.example/";
}
