/*
 * Pairs a migration query with its SQL validation verdict and issues.
 */
using Core.Domain.Migration;

namespace Core.Application.Migration;

public sealed record MigrationQueryValidationResult(
    MigrationQueryDetail Query,
    bool IsValid,
    IReadOnlyList<string> Issues);
