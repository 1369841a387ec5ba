/*
 * Reads the product name and version from assembly attributes and formats display strings from
 * them.
 */
using System;
using System.Reflection;

namespace FCModHub;

public static class AppInfo
{
    private static readonly Assembly Assembly = typeof(AppInfo).Assembly;
    /// <summary>
    /// Throws if the attribute is missing.
    /// </summary>
    public static string Name => Assembly.GetCustomAttribute<AssemblyProductAttribute>()!.Product;
    public static string InformationalVersion => Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    /// <summary>
    /// Drops build metadata after '+': "1.2.0+abc" gives "1.2.0". Without a '+', the whole string
    /// is returned.
    /// </summary>
    public static string Version => InformationalVersion.Split('+')[0];
    public static string VersionLabel => "Version " + Version;
    public static string Description => "Manage EA SPORTS FC mod presets for FIFA Mod Manager.";
    public static string Copyright => $"© {DateTime.Now.Year} {Name}";
}
