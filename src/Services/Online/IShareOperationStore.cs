/*
 * Store of share operations: read them all, prune those expired as of a caller-supplied time, add
 * one, or replace one by id through a function that maps the stored record to its new value.
 */
namespace FCModHub.Services.Online;

public interface IShareOperationStore
{
    Task<IReadOnlyList<StoredShareOperation>> ReadAsync(
        CancellationToken cancellationToken = default);

    Task PruneExpiredAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task AddAsync(
        StoredShareOperation operation,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        Guid operationId,
        Func<StoredShareOperation, StoredShareOperation> update,
        CancellationToken cancellationToken = default);
}
