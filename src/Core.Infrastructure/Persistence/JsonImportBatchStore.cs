/*
 * Keeps import batches as one indented JSON file per batch, named after the batch id, in an
 * import-batches folder under the data root. New batches start with status "preview" and a fresh
 * GUID id. Status updates and commit audits read the batch, build a changed copy with a
 * with-expression and write it back whole. Writes pass one at a time through a semaphore, while
 * reads take no lock. Listing reads every file and sorts newest first, and the lookup by migration
 * job scans that list.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Imports;

namespace Core.Infrastructure.Persistence;

public sealed class JsonImportBatchStore : IImportBatchStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Allows one file write at a time within this instance; reads, including those inside the
    /// update methods, are not gated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _folder;

    public JsonImportBatchStore(CoreDataPath dataPath)
    {
        // The folder is not created here but at the first write, so listing before any save
        // returns empty.
        _folder = Path.Combine(dataPath.Root, "import-batches");
    }

    public async Task<ImportBatchRecord?> GetAsync(string batchId, CancellationToken cancellationToken)
    {
        var path = BatchPath(batchId);
        // A missing file gives null, while an unreadable one throws from ReadAsync.
        return File.Exists(path) ? await ReadAsync(path, cancellationToken) : null;
    }

    public async Task<IReadOnlyList<ImportBatchRecord>> ListAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_folder))
        {
            return [];
        }

        var batches = new List<ImportBatchRecord>();
        // Every .json file in the folder must deserialize; one unreadable file makes the whole
        // listing throw.
        foreach (var path in Directory.EnumerateFiles(_folder, "*.json"))
        {
            batches.Add(await ReadAsync(path, cancellationToken));
        }

        return batches.OrderByDescending(batch => batch.CreatedAt).ToArray();
    }

    public async Task<ImportBatchRecord?> GetByMigrationJobIdAsync(string migrationJobId, CancellationToken cancellationToken)
    {
        var batches = await ListAsync(cancellationToken);
        // The match ignores case, and with the list sorted newest first the newest matching batch
        // wins; a null id matches the newest batch that has no migration job id.
        return batches.FirstOrDefault(batch => string.Equals(batch.MigrationJobId, migrationJobId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<ImportBatchRecord> SaveAsync(ImportBatchCreateRequest request, CancellationToken cancellationToken)
    {
        var batch = new ImportBatchRecord
        {
            BatchId = Guid.NewGuid().ToString("N"),
            Kind = request.Kind,
            Source = request.Source,
            FileName = request.FileName,
            Status = "preview",
            CreatedAt = DateTimeOffset.UtcNow,
            BusinessGroupId = request.BusinessGroupId,
            OriginBusinessGroupId = request.OriginBusinessGroupId,
            TargetBusinessGroupId = request.TargetBusinessGroupId,
            StaffCrossTenantAccess = request.StaffCrossTenantAccess,
            Cnpj = request.Cnpj,
            StoreId = request.StoreId,
            BranchId = request.BranchId,
            AccessMode = request.AccessMode,
            OneUserId = request.OneUserId,
            OneUserEmail = request.OneUserEmail,
            GestoresUserId = request.GestoresUserId,
            GestoresLogin = request.GestoresLogin,
            TotalRows = request.TotalRows,
            ValidRows = request.ValidRows,
            ErrorRows = request.ErrorRows,
            Preview = request.Preview,
            MigrationJobId = request.MigrationJobId,
            LegacyErpId = request.LegacyErpId,
            LegacyErpVersionId = request.LegacyErpVersionId,
            LegacyErpName = request.LegacyErpName,
            LegacyErpVersionLabel = request.LegacyErpVersionLabel,
            QueryContractVersion = request.QueryContractVersion,
            QuerySetId = request.QuerySetId,
            QueryVersionId = request.QueryVersionId,
            QueryVersion = request.QueryVersion,
            QueryChecksum = request.QueryChecksum,
            QueryPublishedAt = request.QueryPublishedAt,
            DatabaseType = request.DatabaseType,
            ImportType = request.ImportType,
            Parameters = request.Parameters
        };
        await WriteAsync(batch, cancellationToken);
        return batch;
    }

    public async Task<ImportBatchRecord> UpdateStatusAsync(string batchId, string status, CancellationToken cancellationToken)
    {
        var batch = await GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        // The copy keeps every other field, including earlier commit attempts.
        var updated = batch with { Status = status };
        await WriteAsync(updated, cancellationToken);
        return updated;
    }

    public async Task UpdateCommitAsync(string batchId, ImportBatchCommitAudit audit, CancellationToken cancellationToken)
    {
        var batch = await GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        // The audit decides the new status and is appended after the earlier attempts, so the
        // attempt history only grows.
        await WriteAsync(batch with
        {
            Status = audit.BatchStatus,
            CommitAttempts = [.. batch.CommitAttempts, audit]
        }, cancellationToken);
    }

    private string BatchPath(string batchId)
    {
        // Only letters and digits survive, e.g. "../ab-12" becomes "ab12.json", so the file always
        // sits directly in the folder; a null or fully stripped id maps to ".json".
        var safeId = new string((batchId ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(_folder, safeId + ".json");
    }

    private static async Task<ImportBatchRecord> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // A file holding JSON null throws with that file's name.
        return await JsonSerializer.DeserializeAsync<ImportBatchRecord>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException($"Lote de importacao ilegivel: {Path.GetFileName(path)}.");
    }

    private async Task WriteAsync(ImportBatchRecord batch, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The folder is created on the first write and left in place afterwards.
            Directory.CreateDirectory(_folder);
            await File.WriteAllTextAsync(BatchPath(batch.BatchId), JsonSerializer.Serialize(batch, JsonOptions), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
