/*
 * Preset sharing contract: PrepareAsync sets up an operation for a preset, UploadAsync and
 * RevokeAsync act on an operation by its Guid, FetchAsync retrieves a shared preset by code, and
 * GetMySharesAsync lists share summaries, each wrapped in an OnlineResult.
 */
using FCModHub.Models;
using FCModHub.Models.Online;

namespace FCModHub.Services.Online;

public interface IPresetShareService
{
    Task<OnlineResult<ShareOperationSummary>> PrepareAsync(
        Preset preset,
        CancellationToken cancellationToken = default);

    Task<OnlineResult<ShareReceipt>> UploadAsync(
        Guid operationId,
        CancellationToken cancellationToken = default);

    Task<OnlineResult<SharedPresetResponse>> FetchAsync(
        string code,
        CancellationToken cancellationToken = default);

    Task<OnlineResult<bool>> RevokeAsync(
        Guid operationId,
        CancellationToken cancellationToken = default);

    Task<OnlineResult<IReadOnlyList<ShareOperationSummary>>> GetMySharesAsync(
        CancellationToken cancellationToken = default);
}
