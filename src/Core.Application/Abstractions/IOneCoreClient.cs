/*
 * Declares the calls to a remote service, from sign-in through authenticated operations. Every
 * method takes the OneSettings to use on that call rather than holding them. Login and two-factor
 * verification need no bearer token, and most later calls require one. Ticket validation
 * authenticates with the job ticket itself.
 */
using Core.Domain.Settings;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;
using Core.Domain.One;

namespace Core.Application.Abstractions;

public interface IOneCoreClient
{
    Task<OneAuthResponse> LoginAsync(OneSettings settings, OneLoginRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// The challenge id is passed separately from the verify request, and the call returns the same
    /// OneAuthResponse type as LoginAsync.
    /// </summary>
    Task<OneAuthResponse> VerifyTwoFactorAsync(
        OneSettings settings,
        string challengeId,
        OneTwoFactorVerifyRequest request,
        CancellationToken cancellationToken);

    Task<OneAuthResponse> ResolveContextAsync(OneSettings settings, string bearerToken, OneContextRequest request, CancellationToken cancellationToken);

    Task<OneUserInfo> GetCurrentUserAsync(OneSettings settings, string bearerToken, CancellationToken cancellationToken);

    Task<IReadOnlyList<OneLicensedApp>> GetLicensedAppsAsync(OneSettings settings, string bearerToken, CancellationToken cancellationToken);

    Task<MigrationCatalogResponse> GetMigrationCatalogAsync(
        OneSettings settings,
        string bearerToken,
        MigrationCatalogFilter filter,
        CancellationToken cancellationToken);

    /// <summary>
    /// A migration query is looked up by its query set id together with an integer version.
    /// </summary>
    Task<MigrationQueryDetail> GetMigrationQueryAsync(
        OneSettings settings,
        string bearerToken,
        string querySetId,
        int version,
        CancellationToken cancellationToken);

    Task<RemoteEngineJobTicket> CreateJobTicketAsync(
        OneSettings settings,
        string bearerToken,
        RemoteEngineJobTicketRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other authenticated calls, this one takes the job ticket in place of a bearer
    /// token.
    /// </summary>
    Task<RemoteEngineJobTicketValidation> ValidateJobTicketAsync(
        OneSettings settings,
        string jobTicket,
        RemoteEngineJobTicketValidationRequest request,
        CancellationToken cancellationToken);
}
