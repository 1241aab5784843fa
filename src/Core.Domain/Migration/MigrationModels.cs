using System.Text.Json;
using Core.Domain.Imports;

namespace Core.Domain.Migration;

public static class MigrationQueryStatuses
{
    /// <summary>
    /// Only published queries can run. The match ignores case.
    /// </summary>
    public static IReadOnlySet<string> Executable { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "published" };
}

public static class MigrationDatabaseTypes
{
    /// <summary>
    /// Database type names are compared without regard to case.
    /// </summary>
    public static IReadOnlySet<string> Supported { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "postgresql", "sqlserver", "firebird", "mysql" };
}

public static class MigrationImportTypes
{
    /// <summary>
    /// Reuses the canonical kind constants; because the match ignores case, "PRODUCTPACKAGES" is
    /// accepted as productPackages.
    /// </summary>
    public static IReadOnlySet<string> Supported { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ImportBatchKinds.Products, ImportBatchKinds.ProductPackages };
}

public sealed record MigrationCatalogFilter
{
    public string ProductCode { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public string? Cnpj { get; init; }
}

public sealed record MigrationCatalogResponse
{
    public string ProductCode { get; init; } = string.Empty;
    public IReadOnlyList<LegacyErpCatalogItem> Erps { get; init; } = [];
}

public sealed record LegacyErpCatalogItem
{
    public string LegacyErpId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<LegacyErpVersionCatalogItem> Versions { get; init; } = [];
}

public sealed record LegacyErpVersionCatalogItem
{
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string VersionLabel { get; init; } = string.Empty;
    public IReadOnlyList<string> SupportedDatabaseTypes { get; init; } = [];
    public IReadOnlyList<MigrationQuerySetCatalogItem> QuerySets { get; init; } = [];
}

public sealed record MigrationQuerySetCatalogItem
{
    public string QuerySetId { get; init; } = string.Empty;
    public int CurrentVersion { get; init; }
    public string Status { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
}

public sealed record LegacyErpQueryInfo
{
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string VersionLabel { get; init; } = string.Empty;
}

/// <summary>
/// Holds the full query definition, including its SQL, checksum and preview row limit.
/// </summary>
public sealed record MigrationQueryDetail
{
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int Version { get; init; }
    public string ContractVersion { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; init; }
    public LegacyErpQueryInfo LegacyErp { get; init; } = new();
    public string Checksum { get; init; } = string.Empty;
    public int TimeoutSeconds { get; init; }
    public int MaxRowsPreview { get; init; }
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public object? ParametersSchema { get; init; }
    public object? OutputSchema { get; init; }
    public object? MappingSchema { get; init; }
    public string Sql { get; init; } = string.Empty;
}

public sealed record DatabaseImportPreviewJobRequest
{
    public string QuerySetId { get; init; } = string.Empty;
    public int QueryVersion { get; init; }
    /// <summary>
    /// The idempotency key is optional; when it is null the request carries no key.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public JsonElement? Parameters { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
}

/// <summary>
/// Rows arrive as column-name to raw JSON value maps, one per source row.
/// </summary>
public sealed record DatabaseImportPreviewJobCallbackRequest
{
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int QueryVersion { get; init; }
    public string QueryChecksum { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    /// <summary>
    /// Rows arrive as column-name to raw JSON value maps, one per source row.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> Rows { get; init; } = [];
    public IReadOnlyList<DatabaseImportPreviewJobIssue> Issues { get; init; } = [];
    public JsonElement? Parameters { get; init; }
}

public sealed record DatabaseImportPreviewJobIssue
{
    public int RowNumber { get; init; }
    public string Field { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed record DatabaseImportPreviewBatchResult
{
    public bool Accepted { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string BatchId { get; init; } = string.Empty;
}

public sealed record RemoteEngineJobTicketValidationRequest
{
    public string JobId { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
}

/// <summary>
/// Query is null when no query detail comes with the validation result.
/// </summary>
public sealed record RemoteEngineJobTicketValidation
{
    public bool Valid { get; init; }
    public string Message { get; init; } = string.Empty;
    public MigrationQueryDetail? Query { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string JobId { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public bool TwoFactorVerified { get; init; }
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    /// <summary>
    /// ExpiresAt is nullable, so a validation may carry no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}
