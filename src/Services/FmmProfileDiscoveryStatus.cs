namespace FCModHub.Services;

public enum FmmProfileDiscoveryStatus
{
    Ok,
    ExecutableNotFound,
    JsonNotFound,
    JsonUnreadable
}
