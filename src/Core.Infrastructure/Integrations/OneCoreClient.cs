/*
 * Calls the One service for login, two-factor verification, context resolution, the current user,
 * licensed apps, the migration catalog and query sets, and remote-engine job tickets. Every call
 * goes through the private SendAsync. It builds the URL from settings.BaseUrl and adds a bearer
 * header when a token is given. It adds the business-group header when the injected context holds
 * one, and serializes any body as web JSON. A non-success answer becomes OneIntegrationException
 * with the status and either the service's message or a default text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Core.Application.Abstractions;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Infrastructure.Integrations;

public sealed class OneCoreClient : IOneCoreClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// The context's BusinessGroupId is read at every send, so each request carries the group the
    /// context holds at that moment.
    /// </summary>
    private readonly OneContextRequest _context;

    public OneCoreClient(IHttpClientFactory httpClientFactory, OneContextRequest context)
    {
        _httpClientFactory = httpClientFactory;
        _context = context;
    }

    public Task<OneAuthResponse> LoginAsync(OneSettings settings, OneLoginRequest request, CancellationToken cancellationToken) =>
        SendAsync<OneAuthResponse>(settings, HttpMethod.Post, "auth/login", null, request, cancellationToken);

    /// <summary>
    /// The challenge id is escaped so that reserved characters stay inside a single path segment.
    /// </summary>
    public Task<OneAuthResponse> VerifyTwoFactorAsync(
        OneSettings settings,
        string challengeId,
        OneTwoFactorVerifyRequest request,
        CancellationToken cancellationToken) =>
        SendAsync<OneAuthResponse>(settings, HttpMethod.Post, $"auth/2fa/challenges/{Uri.EscapeDataString(challengeId)}/verify", null, request, cancellationToken);

    public Task<OneAuthResponse> ResolveContextAsync(OneSettings settings, string bearerToken, OneContextRequest request, CancellationToken cancellationToken) =>
        SendAsync<OneAuthResponse>(settings, HttpMethod.Post, "auth/context", bearerToken, request, cancellationToken);

    public Task<OneUserInfo> GetCurrentUserAsync(OneSettings settings, string bearerToken, CancellationToken cancellationToken) =>
        SendAsync<OneUserInfo>(settings, HttpMethod.Get, "me", bearerToken, null, cancellationToken);

    /// <summary>
    /// The await is needed to return the List as an IReadOnlyList, since a Task of List does not
    /// convert to a Task of IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<OneLicensedApp>> GetLicensedAppsAsync(OneSettings settings, string bearerToken, CancellationToken cancellationToken) =>
        await SendAsync<List<OneLicensedApp>>(settings, HttpMethod.Get, "me/licensed-apps", bearerToken, null, cancellationToken);

    public Task<MigrationCatalogResponse> GetMigrationCatalogAsync(
        OneSettings settings,
        string bearerToken,
        MigrationCatalogFilter filter,
        CancellationToken cancellationToken)
    {
        // Product code and access mode are escaped, the business group id is inserted as
        // formatted, and a null CNPJ is sent as an empty value ("cnpj=").
        var query = $"productCode={Uri.EscapeDataString(filter.ProductCode)}&accessMode={Uri.EscapeDataString(filter.AccessMode)}" +
                    $"&businessGroupId={filter.BusinessGroupId}&cnpj={Uri.EscapeDataString(filter.Cnpj ?? string.Empty)}";
        return SendAsync<MigrationCatalogResponse>(settings, HttpMethod.Get, $"migration/catalog?{query}", bearerToken, null, cancellationToken);
    }

    public Task<MigrationQueryDetail> GetMigrationQueryAsync(
        OneSettings settings,
        string bearerToken,
        string querySetId,
        int version,
        CancellationToken cancellationToken) =>
        SendAsync<MigrationQueryDetail>(settings, HttpMethod.Get, $"migration/query-sets/{Uri.EscapeDataString(querySetId)}/versions/{version}", bearerToken, null, cancellationToken);

    public Task<RemoteEngineJobTicket> CreateJobTicketAsync(
        OneSettings settings,
        string bearerToken,
        RemoteEngineJobTicketRequest request,
        CancellationToken cancellationToken) =>
        SendAsync<RemoteEngineJobTicket>(settings, HttpMethod.Post, "remote-engine/job-tickets", bearerToken, request, cancellationToken);

    /// <summary>
    /// The job ticket itself is sent as the bearer token in place of a user token.
    /// </summary>
    public Task<RemoteEngineJobTicketValidation> ValidateJobTicketAsync(
        OneSettings settings,
        string jobTicket,
        RemoteEngineJobTicketValidationRequest request,
        CancellationToken cancellationToken) =>
        SendAsync<RemoteEngineJobTicketValidation>(settings, HttpMethod.Post, "remote-engine/job-tickets/validate", jobTicket, request, cancellationToken);

    private Task<T> SendAsync<T>(OneSettings settings, HttpMethod method, string path, string? bearerToken, object? body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, JsonHttp.Url(settings.BaseUrl, path, "Garrobex One"));
        // Login and two-factor calls pass null, and any blank token likewise sends no
        // Authorization header.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        if (_context.BusinessGroupId is { } businessGroupId)
        {
            request.Headers.Add("X-One-Business-Group-Id", businessGroupId.ToString());
        }

        if (body is not null)
        {
            // Serializing with the runtime type writes the properties of the actual request
            // object, which the declared object type would not expose.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonHttp.Options);
        }

        // A client is created from the factory for each call, and the exception factory supplies
        // "Garrobex One respondeu HTTP 503." when the service gave no message.
        return JsonHttp.SendAsync<T>(
            _httpClientFactory.CreateClient(),
            request,
            (status, message) => new OneIntegrationException(status, message ?? $"Garrobex One respondeu HTTP {status}."),
            cancellationToken);
    }
}
