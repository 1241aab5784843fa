/*
 * Records for jobs sent to the remote engine: the job request, its result, a submission that pairs
 * a job with a ticket string, and the request and answer used to obtain that ticket. The ticket
 * request repeats the job's identity, tenant, store, user and query fields. It leaves out the
 * requesting One user, the payload and the expiry, which only the job carries. Payload and Result
 * are JsonElement values, so their JSON passes through without a fixed type.
 */
using System.Text.Json;

namespace Core.Domain.RemoteEngine;

public sealed record RemoteEngineJobRequest
{
    public string JobId { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int RequestedByOneUserId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string? QuerySetId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryVersionId { get; init; }
    public string? QueryChecksum { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
    /// <summary>
    /// Null when the job has no payload; otherwise any JSON, kept as parsed.
    /// </summary>
    public JsonElement? Payload { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed record RemoteEngineJobResult
{
    public string JobId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public JsonElement? Result { get; init; }
}

public sealed record RemoteEngineJobSubmission
{
    public RemoteEngineJobRequest Job { get; init; } = new();
    public string Ticket { get; init; } = string.Empty;
}

public sealed record RemoteEngineJobTicketRequest
{
    public string ProductCode { get; init; } = string.Empty;
    public string JobId { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string? QuerySetId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryVersionId { get; init; }
    public string? QueryChecksum { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
}

public sealed record RemoteEngineJobTicket
{
    public string Ticket { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
}
