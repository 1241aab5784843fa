namespace Core.Domain.Integrations;

/// <summary>
/// Query is null when no query validation result is returned with the job.
/// </summary>
public sealed record DatabaseImportPreviewJobResult
{
    public bool Submitted { get; init; }
    public string JobId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public MigrationQueryValidationResultDto? Query { get; init; }
}

/// <summary>
/// The query set, version, checksum and validity reported for a validated query, with any issues
/// found.
/// </summary>
public sealed record MigrationQueryValidationResultDto
{
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int Version { get; init; }
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public string Checksum { get; init; } = string.Empty;
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Issues { get; init; } = [];
}
