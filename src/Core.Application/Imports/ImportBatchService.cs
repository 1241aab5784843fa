using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.Migration;
using Core.Application.One;
using Core.Domain.Imports;
using Core.Domain.Migration;

namespace Core.Application.Imports;

public sealed class ImportBatchService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IImportBatchStore _store;
    private readonly CsvImportService _csv;

    public ImportBatchService(IImportBatchStore store, CsvImportService csv)
    {
        _store = store;
        _csv = csv;
    }

    public async Task<ImportBatchRecord> CreateCsvPreviewAsync(
        Stream stream,
        string kind,
        string fileName,
        ImportBatchActor actor,
        CancellationToken cancellationToken)
    {
        var normalizedKind = ImportBatchKinds.Normalize(kind);
        if (!MigrationImportTypes.Supported.Contains(normalizedKind))
        {
            throw new InvalidOperationException($"Tipo de importacao nao suportado: {kind}.");
        }

        object preview = normalizedKind == ImportBatchKinds.Products
            ? _csv.PreviewProducts(stream)
            : _csv.PreviewProductPackages(stream);
        var (totalRows, validRows, errorRows) = DatabaseImportPreviewResultService.CountRows(preview);

        return await _store.SaveAsync(new ImportBatchCreateRequest
        {
            Kind = normalizedKind,
            Source = "csv",
            FileName = fileName,
            BusinessGroupId = actor.BusinessGroupId,
            OriginBusinessGroupId = actor.OriginBusinessGroupId,
            TargetBusinessGroupId = actor.TargetBusinessGroupId,
            StaffCrossTenantAccess = actor.StaffCrossTenantAccess,
            Cnpj = actor.Cnpj,
            StoreId = actor.StoreId,
            BranchId = actor.BranchId,
            AccessMode = actor.AccessMode,
            OneUserId = actor.OneUserId,
            OneUserEmail = actor.OneUserEmail,
            GestoresUserId = actor.GestoresUserId,
            GestoresLogin = actor.GestoresLogin,
            TotalRows = totalRows,
            ValidRows = validRows,
            ErrorRows = errorRows,
            Preview = JsonSerializer.SerializeToElement(preview, JsonOptions)
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<ImportBatchRecord>> ListAsync(CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batches = await _store.ListAsync(cancellationToken);
        return batches.Where(batch => CanAccess(batch, user)).ToArray();
    }

    public async Task<ImportBatchRecord?> GetAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await _store.GetAsync(batchId, cancellationToken);
        return batch is not null && CanAccess(batch, user) ? batch : null;
    }

    public async Task EnsureCanAccessAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        await RequireAccessibleAsync(batchId, user, cancellationToken);
    }

    public async Task<ImportBatchRecord> MarkWaitingConfirmationAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await RequireAccessibleAsync(batchId, user, cancellationToken);
        if (batch.Status is not ("preview" or "waiting_confirmation"))
        {
            throw new InvalidOperationException($"Lote em status {batch.Status} nao pode ser confirmado.");
        }

        return await _store.UpdateStatusAsync(batchId, "waiting_confirmation", cancellationToken);
    }

    public async Task<ImportBatchRecord> CancelAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await RequireAccessibleAsync(batchId, user, cancellationToken);
        if (batch.Status == "committed")
        {
            throw new InvalidOperationException("Lote ja gravado no Gestores nao pode ser cancelado.");
        }

        return await _store.UpdateStatusAsync(batchId, "cancelled", cancellationToken);
    }

    private async Task<ImportBatchRecord> RequireAccessibleAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await _store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        if (!CanAccess(batch, user))
        {
            throw new UnauthorizedAccessException("Lote de importacao fora do escopo autorizado no One.");
        }

        return batch;
    }

    private static bool CanAccess(ImportBatchRecord batch, CoreWriteUser user)
    {
        if (user.IsStaff)
        {
            return true;
        }

        var batchGroup = batch.TargetBusinessGroupId ?? batch.BusinessGroupId;
        if (batchGroup.HasValue && batchGroup == user.BusinessGroupId)
        {
            return true;
        }

        var cnpj = OnlyDigits(batch.Cnpj);
        return cnpj.Length > 0 && user.AuthorizedCnpjs.Select(OnlyDigits).Contains(cnpj);
    }

    private static string OnlyDigits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
