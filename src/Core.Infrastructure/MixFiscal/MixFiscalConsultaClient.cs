/*
 * Searches products by description and looks up one product by barcode, mapping the service's
 * Portuguese-named JSON fields into the application's lookup types. Both calls go through
 * GetAsync. GetAsync needs a configured token, treats 404 as no result and turns any other failure
 * into InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Infrastructure.MixFiscal;

// MixFiscal product consultation API: GET {BaseUrl}/produtos/{ean} and GET {BaseUrl}/produtos?descricao=..., bearer token.
public sealed class MixFiscalConsultaClient : IMixFiscalConsultaClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching for both products and error
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;

    public MixFiscalConsultaClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<IReadOnlyList<ProductLookupOption>> SearchProductsAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken)
    {
        // The query is trimmed and escaped, and a null body becomes an empty list.
        var products = await GetAsync<List<MixFiscalProduct>>(settings, "produtos?descricao=" + Uri.EscapeDataString(request.Query.Trim()), cancellationToken);
        // Search options carry only barcode, description and NCM.
        return (products ?? []).Select(item => new ProductLookupOption { Barcode = item.Ean, Description = item.Descricao, Ncm = item.Ncm }).ToList();
    }

    public async Task<ProductCandidate?> LookupProductAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken)
    {
        // A 404 gives a null candidate, so an unknown barcode is not an error. Query keeps the
        // caller's untrimmed text.
        var item = await GetAsync<MixFiscalProduct>(settings, "produtos/" + Uri.EscapeDataString(request.Query.Trim()), cancellationToken);
        return item is null ? null : new ProductCandidate
        {
            Query = request.Query,
            Barcode = item.Ean,
            Description = item.Descricao,
            Ncm = item.Ncm,
            Cest = item.Cest ?? string.Empty,
            Unit = item.Unidade,
            Brand = item.Marca,
            Icms = item.Icms,
            PisCofins = item.PisCofins,
            Source = "MixFiscal"
        };
    }

    private async Task<T?> GetAsync<T>(MixFiscalSettings settings, string path, CancellationToken cancellationToken) where T : class
    {
        // The token is checked before any request, and a whitespace-only token counts as missing.
        if (string.IsNullOrWhiteSpace(settings.Token))
        {
            throw new InvalidOperationException("Token MixFiscal nao configurado.");
        }

        // Only trailing slashes are trimmed from the base URL; it is not checked for being empty
        // here.
        using var message = new HttpRequestMessage(HttpMethod.Get, settings.BaseUrl.TrimEnd('/') + "/" + path);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token.Trim());
        using var response = await _httpClientFactory.CreateClient().SendAsync(message, cancellationToken);
        // Not-found is tested before the general success check, so it never throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            MixFiscalError? error = null;
            try
            {
                // A body parsed here can still lack both fields; they then print as empty.
                error = await response.Content.ReadFromJsonAsync<MixFiscalError>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                // An error page or an empty body: the status alone is reported.
            }

            // With status 401 and error "unauthorized" the text is "MixFiscal recusou a consulta
            // (401): unauthorized"; with nothing parsed, TrimEnd leaves "MixFiscal recusou a
            // consulta (500):".
            throw new InvalidOperationException($"MixFiscal recusou a consulta ({(int)response.StatusCode}): {error?.Error} {error?.Message}".TrimEnd());
        }

        // A success body of JSON null returns null, just as a 404 does.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }

    private sealed record MixFiscalProduct
    {
        public string Ean { get; init; } = string.Empty;
        public string Descricao { get; init; } = string.Empty;
        public string Ncm { get; init; } = string.Empty;
        public string? Cest { get; init; }
        public string Unidade { get; init; } = string.Empty;
        public string Marca { get; init; } = string.Empty;
        public IcmsTaxInfo? Icms { get; init; }
        public PisCofinsTaxInfo? PisCofins { get; init; }
    }

    private sealed record MixFiscalError
    {
        public string? Error { get; init; }
        public string? Message { get; init; }
    }
}
