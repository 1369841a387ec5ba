namespace FCModHub.Services;

/// <summary>
/// Holds the session logging helpers that the main window imports statically; the window calls
/// none of them yet.
/// </summary>
public static class HubSessionLogger
{
}
