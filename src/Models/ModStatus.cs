namespace FCModHub.Models;

public enum ModStatus
{
    Unknown,
    Copied,
    NotFound,
    Error
}
