namespace FCModHub.Models;

public enum SourcePathResolutionMethod
{
    ExistingPath,
    Marker,
    CatalogueFingerprint,
    SiblingSearch,
    VersionDiscovery
}
