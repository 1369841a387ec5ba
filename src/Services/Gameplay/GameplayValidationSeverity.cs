/*
 * Two severity levels for gameplay validation findings: Blocked, or only a Warning.
 */
namespace FCModHub.Services.Gameplay;

public enum GameplayValidationSeverity
{
    Blocked,
    Warning,
}
