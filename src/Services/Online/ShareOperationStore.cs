/*
 * Defines records for shared-code operations: a display summary, and a stored entry holding
 * secrets and an upload snapshot with an optional receipt. Also defines an exception with a fixed
 * message for history read or save failures.
 */
using System.Text.Json;
using FCModHub.Models.Online;

namespace FCModHub.Services.Online;

public sealed record ShareOperationSummary(
    Guid OperationId,
    string PresetName,
    string? Code,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ExpiresAt,
    ShareOperationState State)
{
    /// <summary>
    /// Shows "Pending" until a code exists; otherwise the code goes through
    /// SharingContract.FormatCode.
    /// </summary>
    public string DisplayCode => Code is null ? "Pending" : SharingContract.FormatCode(Code);
}

public sealed record StoredShareOperation
{
    public required Guid OperationId { get; init; }
    public required string Origin { get; init; }
    public required string RevocationSecret { get; init; }
    public required byte[] UploadSnapshot { get; init; }
    public required DateTimeOffset PreparedAt { get; init; }
    public ShareReceipt? Receipt { get; init; }
    public bool Revoked { get; init; }

    /// <summary>Secrets stay out of reports and UI text.</summary>
    public override string ToString() => "Protected sharing operation";
}

public sealed class ShareStoreException : Exception
{
    /// <summary>
    /// Carries no inner exception or details, so the message reveals nothing stored.
    /// </summary>
    public ShareStoreException()
        : base("The protected shared-code history could not be read or saved.")
    {
    }
}
