namespace FCModHub.Services;

public enum FmmProfileDiscoveryStatus
{
    Ok
}
