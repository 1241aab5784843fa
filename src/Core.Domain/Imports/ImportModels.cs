using System.Text.Json;

namespace Core.Domain.Imports;

public static class ImportBatchKinds
{
    public const string Products = "products";
    public const string ProductPackages = "productPackages";

    /// <summary>
    /// Maps import type aliases to the canonical kind constants.
    /// </summary>
    public static string Normalize(string importType)
    {
        // Keeps only letters and digits in lower case, so "Product_Packages" and "product
        // packages" both become "productpackages". Null is treated as empty.
        var key = new string((importType ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return key switch
        {
            "products" or "product" or "produtos" or "produto" => Products,
            "productpackages" or "productpackage" or "packages" or "embalagens" or "embalagem" => ProductPackages,
            _ => (importType ?? string.Empty).Trim()
        };
    }
}

/// <summary>
/// Records who created a batch and in which tenant context.
/// </summary>
public sealed record ImportBatchActor
{
    public string AccessMode { get; init; } = string.Empty;
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
}

/// <summary>
/// Unlike ImportBatchRecord, the optional text fields here default to empty strings rather than
/// null.
/// </summary>
public sealed record ImportBatchCreateRequest
{
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public string AccessMode { get; init; } = string.Empty;
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    /// <summary>
    /// The preview is stored as raw JSON. For products batches it must deserialize as
    /// CsvImportPreview.
    /// </summary>
    public JsonElement Preview { get; init; }
    public string MigrationJobId { get; init; } = string.Empty;
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string LegacyErpName { get; init; } = string.Empty;
    public string LegacyErpVersionLabel { get; init; } = string.Empty;
    public string QueryContractVersion { get; init; } = string.Empty;
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int QueryVersion { get; init; }
    public string QueryChecksum { get; init; } = string.Empty;
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public JsonElement? Parameters { get; init; }
}

/// <summary>
/// This is the stored batch. The migration and query fields are null when the batch did not come
/// from a migration job.
/// </summary>
public sealed record ImportBatchRecord
{
    public string BatchId { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public string AccessMode { get; init; } = string.Empty;
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? GestoresUserId { get; init; }
    public string? GestoresLogin { get; init; }
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    /// <summary>
    /// For products batches this is read back as CsvImportPreview; if it deserializes to null, the
    /// fiscal review throws.
    /// </summary>
    public JsonElement Preview { get; init; }
    public string? MigrationJobId { get; init; }
    public string? LegacyErpId { get; init; }
    public string? LegacyErpVersionId { get; init; }
    public string? LegacyErpName { get; init; }
    public string? LegacyErpVersionLabel { get; init; }
    public string? QueryContractVersion { get; init; }
    public string? QuerySetId { get; init; }
    public string? QueryVersionId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryChecksum { get; init; }
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
    public JsonElement? Parameters { get; init; }
    /// <summary>
    /// Each commit attempt appends an audit entry. The list defaults to empty for batches never
    /// committed.
    /// </summary>
    public IReadOnlyList<ImportBatchCommitAudit> CommitAttempts { get; init; } = [];
}

public sealed record ImportBatchCommitAction
{
    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int AffectedRows { get; init; }
}

/// <summary>
/// CanCommit is reported together with the blockers and warnings behind it, and the required and
/// missing sequence tables are shown separately.
/// </summary>
public sealed record ImportBatchCommitPlan
{
    public string BatchId { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public bool CanCommit { get; init; }
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    public int OperationalBranch { get; init; }
    public int CadastroBranch { get; init; }
    public bool SharedCadastro { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string AuditUser { get; init; } = string.Empty;
    public IReadOnlyList<string> RequiredSequenceTables { get; init; } = [];
    public IReadOnlyList<string> MissingSequenceTables { get; init; } = [];
    public IReadOnlyList<string> Blockers { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<ImportBatchCommitAction> Actions { get; init; } = [];
}

/// <summary>
/// FailedRows holds row-level failure messages, so the call can return a result while some rows
/// fail.
/// </summary>
public sealed record ImportBatchCommitResult
{
    public bool Success { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public int WrittenRows { get; init; }
    public IReadOnlyList<string> FailedRows { get; init; } = [];
    public ImportBatchCommitPlan? Plan { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Captures both branches and both user identities at the moment of each commit attempt.
/// </summary>
public sealed record ImportBatchCommitAudit
{
    public string Status { get; init; } = string.Empty;
    public string BatchStatus { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset CommittedAt { get; init; }
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string AuditUser { get; init; } = string.Empty;
    public int OperationalBranch { get; init; }
    public int CadastroBranch { get; init; }
}
