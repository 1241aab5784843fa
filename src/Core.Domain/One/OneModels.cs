/*
 * Records that carry sign-in to the One service and its answers: credentials, a two-factor code, a
 * business group choice, then an auth response with the token, whether a second factor is pending,
 * the user, the licensed apps and the ERP context. The user info and the ERP context each hold the
 * tenant, store, company and permission fields. CoreAccessValidation folds those fields into one
 * access context plus a set of capability flags. OneIntegrationException carries the HTTP status
 * of a failed call. Lists default to empty and nested records to new instances, so an object built
 * without them reads as empty rather than null.
 */
namespace Core.Domain.One;

public sealed record OneLoginRequest
{
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}

public sealed record OneTwoFactorVerifyRequest
{
    public string Code { get; init; } = string.Empty;
}

public sealed record OneContextRequest
{
    public int? BusinessGroupId { get; init; }
}

/// <summary>
/// AccessToken, ChallengeId, User and ErpContext are nullable, so a reader checks RequiresTwoFactor
/// and these nulls before using any of them.
/// </summary>
public sealed record OneAuthResponse
{
    public string? AccessToken { get; init; }
    public bool RequiresTwoFactor { get; init; }
    public string? ChallengeId { get; init; }
    public OneUserInfo? User { get; init; }
    public IReadOnlyList<OneLicensedApp> LicensedApps { get; init; } = [];
    public OneErpContext? ErpContext { get; init; }
}

/// <summary>
/// Holds the tenant, store, company and permission fields at user level, beside the two-factor
/// flags and a nested ErpContext of its own.
/// </summary>
public sealed record OneUserInfo
{
    public int Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string? Role { get; init; }
    public string? Level { get; init; }
    public string? Type { get; init; }
    public OneErpContext? ErpContext { get; init; }
    /// <summary>
    /// Defaults to true, so a user record that doesn't set it allows operational access;
    /// OneErpContext has the same default.
    /// </summary>
    public bool OperationalAccessAllowed { get; init; } = true;
    public bool TwoFactorVerified { get; init; }
    public bool RequiresTwoFactor { get; init; }
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = [];
    public IReadOnlyList<OneAuthorizedCompany> AuthorizedCompanies { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public int? GestoresUserId { get; init; }
    public int? IdUsuarioGestores { get; init; }
    public int? GestoresPersonId { get; init; }
    public int? IdPessoaGestores { get; init; }
    public string? GestoresLogin { get; init; }
}

public sealed record OneErpContext
{
    public bool IsStaff { get; init; }
    public bool OperationalAccessAllowed { get; init; } = true;
    public string? Message { get; init; }
    public bool RequiresTenantSelection { get; init; }
    public int? TenantId { get; init; }
    public int? BusinessGroupId { get; init; }
    public string? BusinessGroupName { get; init; }
    public string? PrincipalCnpj { get; init; }
    public int? StoreId { get; init; }
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = [];
    public IReadOnlyList<OneAuthorizedCompany> AuthorizedCompanies { get; init; } = [];
    public IReadOnlyList<OneAvailableTenant> AvailableTenants { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public int? GestoresUserId { get; init; }
    public int? IdUsuarioGestores { get; init; }
    public int? GestoresPersonId { get; init; }
    public int? IdPessoaGestores { get; init; }
    public string? GestoresLogin { get; init; }
    public string? GestoresDisplayName { get; init; }
}

public sealed record OneLicensedApp
{
    public string Status { get; init; } = string.Empty;
    public string? Code { get; init; }
    public string? ProductCode { get; init; }
    public string? AppCode { get; init; }
    public int? ContractedQuantity { get; init; }
    public IReadOnlyList<OneLicensedStore> Stores { get; init; } = [];
}

public sealed record OneLicensedStore
{
    public string Status { get; init; } = string.Empty;
    public int StoreId { get; init; }
    public string StoreName { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
    public int BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
}

public sealed record OneAuthorizedStore
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string LegalName { get; init; } = string.Empty;
    public int? CompanyId { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public string? City { get; init; }
    public string? Uf { get; init; }
    public string? TaxRegime { get; init; }
}

public sealed record OneAuthorizedCompany
{
    public string Cnpj { get; init; } = string.Empty;
}

public sealed record OneAvailableTenant
{
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
}

/// <summary>
/// Keeps the HTTP status beside the message so a caller can tell a failure worth retrying from a
/// final one.
/// </summary>
public sealed class OneIntegrationException : Exception
{
    public OneIntegrationException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }

    /// <summary>
    /// True for 429 and for any status of 500 or more: 503 gives true, while 404, 401 or 0 give
    /// false.
    /// </summary>
    public bool RetryRecommended => StatusCode == 429 || StatusCode >= 500;
}

/// <summary>
/// Allowed and Messages give the verdict; Context and Capabilities start as new instances, so they
/// are not null on a record built without them.
/// </summary>
public sealed record CoreAccessValidation
{
    public bool Allowed { get; init; }
    public string AccessMode { get; init; } = string.Empty;
    public bool RequiresTwoFactor { get; init; }
    public bool RequiresTenantSelection { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
    public CoreAccessContext Context { get; init; } = new();
    public CoreAccessCapabilities Capabilities { get; init; } = new();
}

public sealed record CoreAccessContext
{
    public string ProductCode { get; init; } = string.Empty;
    public int OneUserId { get; init; }
    public string Email { get; init; } = string.Empty;
    public bool IsStaff { get; init; }
    public string AccessMode { get; init; } = string.Empty;
    public int? TenantId { get; init; }
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    /// <summary>
    /// Holds the CNPJs as plain strings, where the One records carry them as OneAuthorizedCompany
    /// items.
    /// </summary>
    public IReadOnlyList<string> AuthorizedCnpjs { get; init; } = [];
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = [];
    public IReadOnlyList<OneAvailableTenant> AvailableTenants { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public int? GestoresUserId { get; init; }
    public int? GestoresPersonId { get; init; }
    /// <summary>
    /// Unlike the One records, GestoresLogin here is non-nullable and defaults to empty, and only
    /// one Gestores user id and one person id are kept.
    /// </summary>
    public string GestoresLogin { get; init; } = string.Empty;
    public string? GestoresDisplayName { get; init; }
}

/// <summary>
/// Every flag defaults to false, so a capability that isn't set is denied.
/// </summary>
public sealed record CoreAccessCapabilities
{
    public bool CanReadSettings { get; init; }
    public bool CanWriteSettings { get; init; }
    public bool CanAccessStaffArea { get; init; }
    public bool CanPreviewImports { get; init; }
    public bool CanCommitImports { get; init; }
    public bool CanUseMigrationCatalog { get; init; }
    public bool CanExecuteConnectors { get; init; }
    public bool CanSubmitRemoteEngineJobs { get; init; }
    public bool CanApplyFiscalReview { get; init; }
    public bool CanLookupFiscalReview { get; init; }
}
