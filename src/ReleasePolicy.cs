namespace FCModHub;

/// <summary>Compile-time switch for experimental features.</summary>
public static class ReleasePolicy
{
    /// <summary>False in this build, so experimental features are not offered.</summary>
    public static bool ExperimentalFeaturesAvailable => false;
}
