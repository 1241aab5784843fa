/*
 * Describes the outcome of a write-permission check and the user it applies to. Strings default to
 * empty and lists to empty collections, so a default CoreWriteUser is non-staff, has no group, and
 * has no authorized CNPJs or stores.
 */
namespace Core.Application.One;

public sealed record CoreWriteAuthorization
{
    public bool Allowed { get; init; }
    public string Permission { get; init; } = string.Empty;
    public IReadOnlyList<string> Messages { get; init; } = [];
    public CoreWriteUser User { get; init; } = new();
}

public sealed record CoreWriteUser
{
    public int OneUserId { get; init; }
    public string Email { get; init; } = string.Empty;
    public bool IsStaff { get; init; }
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    /// <summary>
    /// Matched exactly, string for string, by the preview job scope check for non-staff users.
    /// </summary>
    public IReadOnlyList<string> AuthorizedCnpjs { get; init; } = [];
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public int? GestoresUserId { get; init; }
    public int? GestoresPersonId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
}
