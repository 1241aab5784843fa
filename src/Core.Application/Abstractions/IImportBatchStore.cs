using Core.Domain.Imports;

namespace Core.Application.Abstractions;

public interface IImportBatchStore
{
    Task<ImportBatchRecord?> GetAsync(string batchId, CancellationToken cancellationToken);

    Task<IReadOnlyList<ImportBatchRecord>> ListAsync(CancellationToken cancellationToken);

    Task<ImportBatchRecord?> GetByMigrationJobIdAsync(string migrationJobId, CancellationToken cancellationToken);

    Task<ImportBatchRecord> SaveAsync(ImportBatchCreateRequest request, CancellationToken cancellationToken);

    Task<ImportBatchRecord> UpdateStatusAsync(string batchId, string status, CancellationToken cancellationToken);

    Task UpdateCommitAsync(string batchId, ImportBatchCommitAudit audit, CancellationToken cancellationToken);
}
