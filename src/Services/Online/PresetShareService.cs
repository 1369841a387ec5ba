/*
 * Prepares, uploads, fetches and revokes shared presets against an online sharing service, and
 * keeps a local record of each share so uploads and revocations can be retried. Every public
 * operation except GetMySharesAsync first calls Start, which captures the feature gate's
 * generation, its disabled token and the resolved service address in an OperationContext.
 * CheckCurrent then compares that snapshot before and after each network or store step, so work
 * that outlives a disable or an endpoint change is reported as a failure. PrepareAsync stores a
 * serialized upload snapshot with a revocation secret. UploadAsync sends that exact snapshot and
 * saves the returned receipt, and RevokeAsync presents the stored secret. Upload and revoke share
 * one semaphore, so their read, check and write sequences never interleave within one instance.
 */
using FCModHub.Models;
using FCModHub.Models.Online;
using System.Text.Json;

namespace FCModHub.Services.Online;

/// <summary>Coordinates explicit preset shares and recoverable revocations.</summary>
public sealed class PresetShareService : IPresetShareService
{
    /// <summary>
    /// Snapshot taken by Start and passed through each operation. Generation is compared with the
    /// gate's current generation, and DisabledToken is linked into every operation's cancellation,
    /// so disabling the feature cancels in-flight work.
    /// </summary>
    private sealed record OperationContext(
        Uri Address, long Generation, CancellationToken DisabledToken);

    private readonly IExperimentalFeatureGate _gate;
    private readonly ISettingsService _settings;
    private readonly IOnlineTransport _transport;
    private readonly IShareOperationStore _store;
    /// <summary>
    /// Clock used for PreparedAt, receipt expiry and the pending retry window. The internal
    /// constructor lets a fixed clock be supplied instead of DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Single-permit lock held across the whole read, send and update sequence of UploadAsync and
    /// RevokeAsync, so two calls cannot both see a record as pending or unrevoked.
    /// </summary>
    private readonly SemaphoreSlim _writeOperation = new(1, 1);
    public PresetShareService(IExperimentalFeatureGate gate, ISettingsService settings,
        IOnlineTransport transport, IShareOperationStore store)
        : this(gate, settings, transport, store, () => DateTimeOffset.UtcNow)
    {
    }
    internal PresetShareService(IExperimentalFeatureGate gate, ISettingsService settings,
        IOnlineTransport transport, IShareOperationStore store, Func<DateTimeOffset> utcNow)
    { _gate = gate; _settings = settings; _transport = transport; _store = store; _utcNow = utcNow; }

    public async Task<OnlineResult<ShareOperationSummary>> PrepareAsync(Preset preset,
        CancellationToken cancellationToken = default)
    {
        var started = Start();
        if (!started.IsSuccess) return OnlineResult<ShareOperationSummary>.Failure(started.Error!);
        var context = started.Value!;
        // The linked token cancels when either the caller cancels or the gate's disabled token
        // fires.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, context.DisabledToken);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            var request = SharingContract.FromPreset(preset);
            // The plain secret stays only in the local record; the request carries just its hash,
            // and RevokeAsync later proves ownership with the secret itself.
            var secret = SharingContract.CreateRevocationSecret();
            var operationId = Guid.NewGuid();
            // The request is serialized once here and stored verbatim. Every later upload retry
            // therefore sends byte-identical content with the same OperationId and revocation
            // hash.
            var uploadSnapshot = SharingContract.SerializeCreateRequest(new ShareCreateRequest
            {
                SchemaVersion = SharingContract.SchemaVersion,
                OperationId = operationId, RevocationHash = SharingContract.HashRevocationSecret(secret),
                Preset = request
            });
            var operation = new StoredShareOperation
            {
                OperationId = operationId, Origin = OnlineServiceAddress.Origin(context.Address),
                RevocationSecret = secret, UploadSnapshot = uploadSnapshot,
                PreparedAt = _utcNow()
            };
            // The record is added before the currency check. If the gate or address changed during
            // the write, the stored record remains, but the caller receives that change as a
            // failure.
            await _store.AddAsync(operation, linked.Token).ConfigureAwait(false);
            var changed = CheckCurrent(context);
            if (changed is not null) return OnlineResult<ShareOperationSummary>.Failure(changed);
            return OnlineResult<ShareOperationSummary>.Success(Summarize(operation));
        }
        catch (SharingContractException contractException)
        {
            return OnlineResult<ShareOperationSummary>.Failure(
                OnlineErrorCode.InvalidRequest, contractException.Message);
        }
        catch (ArgumentException)
        {
            // ArgumentException raised inside the try is reported with a generic invalid-preset
            // message rather than its own text.
            return OnlineResult<ShareOperationSummary>.Failure(
                OnlineErrorCode.InvalidRequest, "Choose a valid preset before sharing.");
        }
        catch (OperationCanceledException)
        {
            // CancellationError reports Disabled when the cancellation came from the gate, and
            // Cancelled otherwise.
            return OnlineResult<ShareOperationSummary>.Failure(CancellationError(context));
        }
        catch (ShareStoreException)
        {
            return OnlineResult<ShareOperationSummary>.Failure(OnlineErrors.Storage);
        }
    }

    public async Task<OnlineResult<ShareReceipt>> UploadAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var started = Start();
        if (!started.IsSuccess) return OnlineResult<ShareReceipt>.Failure(started.Error!);
        var context = started.Value!;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, context.DisabledToken);
        try
        {
            // The wait uses the linked token, so a disable or caller cancel abandons it. The
            // release in the inner finally runs only after the wait has succeeded.
            await _writeOperation.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
            var operation = await FindAsync(operationId, linked.Token).ConfigureAwait(false);
            if (operation is null) return Missing<ShareReceipt>();
            // A record prepared against one service origin is never sent to another.
            if (operation.Origin != OnlineServiceAddress.Origin(context.Address))
                return OnlineResult<ShareReceipt>.Failure(OnlineErrors.ChangedEndpoint);
            if (operation.Revoked) return OnlineResult<ShareReceipt>.Failure(
                OnlineErrorCode.Revoked, "Sharing has already been stopped for this code.");
            // An existing receipt means the server already accepted this snapshot. It is returned
            // without any network call, unless it has expired; an ExpiresAt equal to now counts as
            // expired.
            if (operation.Receipt is not null)
            {
                var changed = CheckCurrent(context);
                if (changed is not null) return OnlineResult<ShareReceipt>.Failure(changed);
                return operation.Receipt.ExpiresAt <= _utcNow() ? OnlineResult<ShareReceipt>.Failure(
                    OnlineErrorCode.Expired, "This shared code has expired. Prepare a new share to upload again.")
                    : OnlineResult<ShareReceipt>.Success(operation.Receipt);
            }
            // Reached only for records without a receipt. Once the retry window has passed, the
            // snapshot is never sent again.
            if (PendingRetryExpired(operation))
                return OnlineResult<ShareReceipt>.Failure(
                    OnlineErrorCode.Expired,
                    "This pending upload is outside its seven-day retry window, or the device clock moved backwards. "
                    + "It will not be uploaded again. Prepare a new share explicitly if needed.");
            var config = await GetConfigAsync(context, linked.Token).ConfigureAwait(false);
            if (!config.IsSuccess) return OnlineResult<ShareReceipt>.Failure(config.Error!);
            // A stored snapshot that cannot be deserialized throws SharingContractException, which
            // the outer catch reports as a storage error.
            var snapshot = SharingContract.Deserialize<ShareCreateRequest>(operation.UploadSnapshot);
            // Both limits come from the server's config. For example, with MaxOptions 200, a
            // preset carrying 201 options is rejected locally before any upload.
            if (operation.UploadSnapshot.Length > config.Value!.MaxUploadBytes
                || snapshot.Preset.Options.Count > config.Value.MaxOptions)
                return OnlineResult<ShareReceipt>.Failure(OnlineErrorCode.PayloadTooLarge,
                    "This preset is too large to share. Shorten its description or comments, or remove some mods.");
            var changedBeforeUpload = CheckCurrent(context);
            if (changedBeforeUpload is not null) return OnlineResult<ShareReceipt>.Failure(changedBeforeUpload);
            var uploaded = await _transport.SendAsync<ShareReceipt>(new(
                context.Address, HttpMethod.Post, "v1/presets", operation.UploadSnapshot), linked.Token).ConfigureAwait(false);
            // A transport failure is returned unchanged and no receipt is stored. The record stays
            // pending and can be retried while it is inside the window.
            if (!uploaded.IsSuccess) return uploaded;
            var changedAfterUpload = CheckCurrent(context);
            if (changedAfterUpload is not null)
                return OnlineResult<ShareReceipt>.Failure(changedAfterUpload);
            try
            {
                // The update replaces the stored record with a copy of the previous one that
                // carries the receipt, leaving its other fields unchanged.
                await _store.UpdateAsync(operationId, previous => previous with { Receipt = uploaded.Value }, linked.Token).ConfigureAwait(false);
            }
            catch (ShareStoreException)
            {
                // Without a saved receipt the record is still pending, so a later UploadAsync
                // resends the same snapshot and OperationId.
                return OnlineResult<ShareReceipt>.Failure(OnlineErrorCode.StorageError,
                    "The server accepted the share, but its receipt could not be saved locally. Your protected pending upload is retained. Retry it from My shared codes to recover the same code.");
            }
            var changedAfterSave = CheckCurrent(context);
            return changedAfterSave is not null ? OnlineResult<ShareReceipt>.Failure(changedAfterSave) : uploaded;
            }
            finally { _writeOperation.Release(); }
        }
        catch (OperationCanceledException) { return OnlineResult<ShareReceipt>.Failure(CancellationError(context)); }
        catch (ShareStoreException) { return OnlineResult<ShareReceipt>.Failure(OnlineErrors.Storage); }
        catch (SharingContractException) { return OnlineResult<ShareReceipt>.Failure(OnlineErrors.Storage); }
    }

    public async Task<OnlineResult<SharedPresetResponse>> FetchAsync(string code, CancellationToken cancellationToken = default)
    {
        var started = Start();
        if (!started.IsSuccess) return OnlineResult<SharedPresetResponse>.Failure(started.Error!);
        var context = started.Value!;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, context.DisabledToken);
        try
        {
            // Any SharingContractException raised in this try, including one from normalizing the
            // code, is reported with the expected code format.
            var normalized = SharingContract.NormalizeCode(code);
            var config = await GetConfigAsync(context, linked.Token).ConfigureAwait(false);
            if (!config.IsSuccess) return OnlineResult<SharedPresetResponse>.Failure(config.Error!);
            var changed = CheckCurrent(context);
            if (changed is not null) return OnlineResult<SharedPresetResponse>.Failure(changed);
            var response = await _transport.SendAsync<SharedPresetResponse>(new(
                context.Address, HttpMethod.Get, "v1/presets/" + normalized), linked.Token).ConfigureAwait(false);
            changed = CheckCurrent(context);
            if (changed is not null) return OnlineResult<SharedPresetResponse>.Failure(changed);
            // A successful response is accepted only if it echoes the normalized code that was
            // requested.
            if (response.IsSuccess && response.Value!.Code != normalized)
                return OnlineResult<SharedPresetResponse>.Failure(
                    OnlineErrorCode.InvalidResponse, "The service returned a different code than the one requested.");
            return response;
        }
        catch (SharingContractException) { return OnlineResult<SharedPresetResponse>.Failure(
            OnlineErrorCode.InvalidRequest, "Enter an eight-character sharing code, for example ABCD-2345."); }
        catch (OperationCanceledException) { return OnlineResult<SharedPresetResponse>.Failure(CancellationError(context)); }
    }

    public async Task<OnlineResult<bool>> RevokeAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var started = Start();
        if (!started.IsSuccess) return OnlineResult<bool>.Failure(started.Error!);
        var context = started.Value!;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, context.DisabledToken);
        try
        {
            await _writeOperation.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
            var operation = await FindAsync(operationId, linked.Token).ConfigureAwait(false);
            if (operation is null) return Missing<bool>();
            if (operation.Origin != OnlineServiceAddress.Origin(context.Address))
                return OnlineResult<bool>.Failure(OnlineErrors.ChangedEndpoint);
            // Revoking twice is idempotent: an already revoked record succeeds without contacting
            // the server.
            if (operation.Revoked) return OnlineResult<bool>.Success(true);
            // Without a receipt there is no server code to delete, so the pending upload must be
            // completed first.
            if (operation.Receipt is null)
                return OnlineResult<bool>.Failure(OnlineErrorCode.InvalidRequest,
                    "Retry this pending upload to recover its code before stopping sharing.");
            var changed = CheckCurrent(context);
            if (changed is not null) return OnlineResult<bool>.Failure(changed);
            // Revocation skips GetConfigAsync, so stopping a share still works while the config
            // reports sharing as disabled.
            var result = await _transport.SendAsync<bool>(new(context.Address, HttpMethod.Delete,
                "v1/presets/" + operation.Receipt.Code, BearerToken: operation.RevocationSecret), linked.Token).ConfigureAwait(false);
            // On failure the record is not marked revoked, so a retry repeats the DELETE.
            if (!result.IsSuccess) return result;
            changed = CheckCurrent(context);
            if (changed is not null) return OnlineResult<bool>.Failure(changed);
            try
            {
                // Revoked is set only after the server confirmed the deletion.
                await _store.UpdateAsync(operationId, previous => previous with { Revoked = true }, linked.Token).ConfigureAwait(false);
            }
            catch (ShareStoreException)
            {
                return OnlineResult<bool>.Failure(OnlineErrorCode.StorageError,
                    "The server stopped sharing, but the local status could not be saved. The code is no longer retrievable; retry Stop sharing to update your history.");
            }
            changed = CheckCurrent(context);
            return changed is not null ? OnlineResult<bool>.Failure(changed) : OnlineResult<bool>.Success(true);
            }
            finally { _writeOperation.Release(); }
        }
        catch (OperationCanceledException) { return OnlineResult<bool>.Failure(CancellationError(context)); }
        catch (ShareStoreException) { return OnlineResult<bool>.Failure(OnlineErrors.Storage); }
    }

    /// <summary>
    /// Uses no Start or CheckCurrent, so history stays readable while the gate is disabled or the
    /// address cannot resolve. Expired records are pruned first, and the rest are listed newest
    /// first by PreparedAt.
    /// </summary>
    public async Task<OnlineResult<IReadOnlyList<ShareOperationSummary>>> GetMySharesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _store.PruneExpiredAsync(_utcNow(), cancellationToken).ConfigureAwait(false);
            var operations = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            return OnlineResult<IReadOnlyList<ShareOperationSummary>>.Success([.. operations
                .OrderByDescending(item => item.PreparedAt).Select(Summarize)]);
        }
        catch (OperationCanceledException)
        {
            return OnlineResult<IReadOnlyList<ShareOperationSummary>>.Failure(OnlineErrors.Cancelled);
        }
        catch (Exception exception) when (exception is ShareStoreException or SharingContractException)
        {
            return OnlineResult<IReadOnlyList<ShareOperationSummary>>.Failure(OnlineErrors.Storage);
        }
    }

    /// <summary>
    /// Fetches the server's sharing config, checking currency on both sides of the request. A
    /// successful response with SharingEnabled false is turned into a SharingUnavailable failure.
    /// </summary>
    private async Task<OnlineResult<SharingConfig>> GetConfigAsync(OperationContext context, CancellationToken token)
    {
        var changed = CheckCurrent(context);
        if (changed is not null) return OnlineResult<SharingConfig>.Failure(changed);
        var config = await _transport.SendAsync<SharingConfig>(new(
            context.Address, HttpMethod.Get, "v1/config"), token).ConfigureAwait(false);
        changed = CheckCurrent(context);
        if (changed is not null) return OnlineResult<SharingConfig>.Failure(changed);
        return config.IsSuccess && !config.Value!.SharingEnabled
            ? OnlineResult<SharingConfig>.Failure(OnlineErrorCode.SharingUnavailable,
                "Sharing is temporarily unavailable. You can still stop sharing your existing codes.")
            : config;
    }

    /// <summary>
    /// Reads the generation and token, then rechecks IsEnabled and the generation. If the gate
    /// toggled between these reads, Start fails instead of pairing a token with the wrong
    /// generation.
    /// </summary>
    private OnlineResult<OperationContext> Start()
    {
        if (!_gate.IsEnabled) return OnlineResult<OperationContext>.Failure(OnlineErrors.Disabled);
        var observedGeneration = _gate.Generation;
        var disabledToken = _gate.DisabledToken;
        if (!_gate.IsEnabled || observedGeneration != _gate.Generation)
            return OnlineResult<OperationContext>.Failure(OnlineErrors.Disabled);
        var url = OnlineServiceAddress.Resolve(_settings);
        return url.IsSuccess
            ? OnlineResult<OperationContext>.Success(new(url.Value!, observedGeneration, disabledToken))
            : OnlineResult<OperationContext>.Failure(url.Error!);
    }
    /// <summary>
    /// Returns null while the gate is still enabled at the captured generation and the address
    /// still resolves to the captured one. Disable wins over an endpoint change, and a resolution
    /// failure returns its own error.
    /// </summary>
    private OnlineError? CheckCurrent(OperationContext context)
    {
        if (!_gate.IsEnabled || context.Generation != _gate.Generation)
            return OnlineErrors.Disabled;
        var current = OnlineServiceAddress.Resolve(_settings);
        return current.IsSuccess ? current.Value != context.Address ? OnlineErrors.ChangedEndpoint : null : current.Error;
    }
    private OnlineError CancellationError(OperationContext context) =>
        _gate.IsEnabled && context.Generation == _gate.Generation ? OnlineErrors.Cancelled : OnlineErrors.Disabled;
    /// <summary>
    /// Reads the whole store and selects the record by id; SingleOrDefault returns null when no
    /// record matches.
    /// </summary>
    private async Task<StoredShareOperation?> FindAsync(Guid operationId, CancellationToken token) =>
        (await _store.ReadAsync(token).ConfigureAwait(false)).SingleOrDefault(item => item.OperationId == operationId);
    /// <summary>
    /// State precedence: Revoked first, then a record without a receipt is Pending or Expired by
    /// its retry window, and a record with a receipt is Shared until ExpiresAt reaches now.
    /// </summary>
    private ShareOperationSummary Summarize(StoredShareOperation operation)
    {
        var snapshot = SharingContract.Deserialize<ShareCreateRequest>(operation.UploadSnapshot);
        var state = operation.Revoked ? ShareOperationState.Revoked
            : operation.Receipt is null ? PendingRetryExpired(operation)
                ? ShareOperationState.Expired : ShareOperationState.Pending
            : operation.Receipt.ExpiresAt <= _utcNow() ? ShareOperationState.Expired : ShareOperationState.Shared;
        return new(operation.OperationId, snapshot.Preset.Name, operation.Receipt?.Code,
            operation.Receipt?.CreatedAt, operation.Receipt?.ExpiresAt, state);
    }
    /// <summary>
    /// A negative age, which happens when the clock moved behind PreparedAt, counts as expired. The
    /// limit is 604,800 seconds, seven days of 86,400 seconds each, so a record prepared exactly
    /// seven days ago is already expired.
    /// </summary>
    private bool PendingRetryExpired(StoredShareOperation operation)
    {
        var age = _utcNow() - operation.PreparedAt;
        return age < TimeSpan.Zero || age >= TimeSpan.FromSeconds(604_800L);
    }
    /// <summary>
    /// Shared failure for ids absent from the local store, used by both UploadAsync and
    /// RevokeAsync.
    /// </summary>
    private static OnlineResult<T> Missing<T>() => OnlineResult<T>.Failure(
        OnlineErrorCode.NotFound, "This operation was not found in this installation's protected shared-code history.");
}
