/*
 * Keeps share operations in a single file encrypted by the injected protector. Every read and
 * change first takes an in-process semaphore and then a lock file, so callers in this and other
 * processes see one consistent vault. Changes are read-modify-write: load and validate the current
 * list, apply a delegate, validate again, serialize, protect, and replace the file through a
 * temporary copy. Any failure other than cancellation surfaces as a bare ShareStoreException.
 * Decrypted bytes are wiped after use.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FCModHub.Models.Online;

namespace FCModHub.Services.Online;

public sealed class ProtectedShareOperationStore : IShareOperationStore
{
    /// <summary>
    /// A 64 MiB cap applied alike to the file on disk, the decrypted JSON and newly protected
    /// bytes.
    /// </summary>
    private const int MaxVaultBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Unknown JSON properties are rejected rather than ignored, and nesting deeper than 32 levels
    /// fails, so a vault with an unexpected shape never loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
    private sealed class Vault
    {
        /// <summary>
        /// JsonRequired makes both properties mandatory when reading, so a vault without them fails
        /// deserialization.
        /// </summary>
        [JsonRequired] public int Version { get; init; } = 1;
        [JsonRequired] public List<StoredShareOperation> Operations { get; init; } = [];
    }

    private readonly string _path;
    private readonly IShareDataProtector _protector;
    /// <summary>
    /// Serializes callers within this process, while the .lock file covers other processes. It is
    /// always taken before the file lock and released after it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    public ProtectedShareOperationStore(IPathService paths, IShareDataProtector protector)
        : this(Path.Combine(paths.SettingsDir, "shared_presets.dat"), protector) { }

    internal ProtectedShareOperationStore(string path, IShareDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public async Task<IReadOnlyList<StoredShareOperation>> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Errors other than cancellation, including decryption and validation failures, are
        // replaced by a ShareStoreException that drops the original cause.
        try
        {
            await using var fileLock = await AcquireFileLockAsync(cancellationToken).ConfigureAwait(false);
            return await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new ShareStoreException(); }
        finally { _mutex.Release(); }
    }
    /// <summary>
    /// Drops operations whose receipt expired at or before now. Operations that never received a
    /// receipt are kept.
    /// </summary>
    public Task PruneExpiredAsync(DateTimeOffset now, CancellationToken cancellationToken = default) =>
        ChangeAsync(items => items.RemoveAll(item => item.Receipt != null && item.Receipt.ExpiresAt <= now), cancellationToken);
    public Task AddAsync(StoredShareOperation operation, CancellationToken cancellationToken = default) =>
        ChangeAsync(items =>
        {
            // Duplicate ids are refused here and again by Validate.
            if (items.Any(item => item.OperationId == operation.OperationId)) throw new ShareStoreException();
            items.Add(operation);
        }, cancellationToken);
    public Task UpdateAsync(Guid operationId, Func<StoredShareOperation, StoredShareOperation> update,
                            CancellationToken cancellationToken = default) =>
        ChangeAsync(items =>
        {
            int index = items.FindIndex(item => item.OperationId == operationId);
            if (index < 0) throw new ShareStoreException();
            var previous = items[index];
            var updated = update(previous);
            // The delegate may change other fields, but the id, origin, revocation secret and
            // snapshot bytes must stay identical. The snapshot is compared by content, so an equal
            // copy passes.
            if (updated.OperationId != previous.OperationId || updated.Origin != previous.Origin
                || updated.RevocationSecret != previous.RevocationSecret
                || !updated.UploadSnapshot.AsSpan().SequenceEqual(previous.UploadSnapshot)) throw new ShareStoreException();
            items[index] = updated;
        }, cancellationToken);

    private async Task ChangeAsync(Action<List<StoredShareOperation>> update, CancellationToken token)
    {
        await _mutex.WaitAsync(token).ConfigureAwait(false);
        string? temporary = null;
        byte[]? plaintext = null;
        try
        {
            await using var fileLock = await AcquireFileLockAsync(token).ConfigureAwait(false);
            // The file is reread under the lock so that changes made by other processes are not
            // lost.
            var operations = await ReadCoreAsync(token).ConfigureAwait(false);
            update(operations);
            Validate(operations);
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new Vault { Operations = operations }, JsonOptions);
            // Both the plaintext and the protected output are capped, so any vault written here
            // fits the limits ReadCoreAsync enforces.
            if (plaintext.Length > MaxVaultBytes) throw new ShareStoreException();
            var protectedBytes = _protector.Protect(plaintext);
            if (protectedBytes.Length > MaxVaultBytes) throw new ShareStoreException();
            // Cancellation is checked before touching disk and again before the move, so a
            // cancelled change never replaces the vault.
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A fresh random name opened with CreateNew cannot collide with another writer's
            // leftover temporary file.
            temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                                     8192, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(protectedBytes, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                // flushToDisk asks the OS to commit the bytes before the move, so the vault is
                // only ever replaced by a fully written file.
                stream.Flush(flushToDisk: true);
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary, _path, overwrite: true);
            // Cleared so the finally block does not delete the file that is now the vault.
            temporary = null;
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new ShareStoreException(); }
        finally
        {
            // Plaintext is wiped whether the change succeeded or failed. A leftover temporary file
            // is removed on a best-effort basis.
            if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
            if (temporary != null) try { File.Delete(temporary); } catch { }
            _mutex.Release();
        }
    }

    private async Task<List<StoredShareOperation>> ReadCoreAsync(CancellationToken token)
    {
        byte[]? plaintext = null;
        try
        {
            await using var stream = OpenExistingVault();
            // A missing file or directory means an empty store, not an error.
            if (stream == null) return [];
            if (stream.Length > MaxVaultBytes) throw new ShareStoreException();
            using var encrypted = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                int read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) break;
                // The length check above can be outrun if the file grows while it is read;
                // counting bytes here enforces the same cap.
                if (encrypted.Length + read > MaxVaultBytes) throw new ShareStoreException();
                encrypted.Write(buffer, 0, read);
            }
            plaintext = _protector.Unprotect(encrypted.ToArray());
            if (plaintext.Length > MaxVaultBytes) throw new ShareStoreException();
            var vault = JsonSerializer.Deserialize<Vault>(plaintext, JsonOptions);
            // Only version 1 is accepted, and a null vault or list fails.
            if (vault?.Version != 1 || vault.Operations == null) throw new ShareStoreException();
            Validate(vault.Operations);
            return vault.Operations;
        }
        finally { if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext); }
    }

    private FileStream? OpenExistingVault()
    {
        try
        {
            return new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192,
                                   FileOptions.Asynchronous);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private async Task<FileStream> AcquireFileLockAsync(CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string lockPath = _path + ".lock";
        // Up to 81 tries. An IOException on any of the first 80 waits 25 ms and retries, about two
        // seconds in total; a failure on the 81st propagates and the caller turns it into a
        // ShareStoreException.
        for (int attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes this handle exclusive, and holding it until disposal is
                // what forms the lock.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 80)
            {
                await Task.Delay(25, token).ConfigureAwait(false);
            }
        }
    }

    private static void Validate(List<StoredShareOperation> operations)
    {
        var ids = new HashSet<Guid>();
        foreach (var operation in operations)
        {
            // Each operation needs a non-empty unique id, a parsable origin, a set PreparedAt and
            // a snapshot within the sharing size limit. It also needs a 43-character revocation
            // secret made only of ASCII letters, digits, '-' and '_'.
            if (operation == null || operation.OperationId == Guid.Empty || !ids.Add(operation.OperationId)
                || !OnlineServiceAddress.Parse(operation.Origin).IsSuccess
                || operation.PreparedAt == default || operation.UploadSnapshot == null
                || operation.UploadSnapshot.Length > SharingContract.MaxUploadBytes
                || operation.RevocationSecret == null || operation.RevocationSecret.Length != 43
                || operation.RevocationSecret.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
                throw new ShareStoreException();
            // The snapshot must decode as a create request that names the same operation and
            // carries the hash of the stored secret, which ties the secret to what was uploaded.
            var request = SharingContract.Deserialize<ShareCreateRequest>(operation.UploadSnapshot);
            if (request.OperationId != operation.OperationId || request.RevocationHash
                != SharingContract.HashRevocationSecret(operation.RevocationSecret)) throw new ShareStoreException();
            // A receipt is serialized and read back with the sharing contract's options, so one
            // that cannot round-trip makes the whole vault invalid.
            if (operation.Receipt != null)
                SharingContract.Deserialize<ShareReceipt>(
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(operation.Receipt,
                        SharingContract.JsonOptions));
        }
    }
}
