/*
 * Checks product lookup and search through ProductRegistrationService against an external fiscal
 * data service. Each call builds its own provider, so a token can be set per case. Lookups answer
 * full fiscal data or null, a search matches every word of the query, and refusals by
 * configuration or by the service surface as exceptions.
 */
using Core.Application.Products;
using Core.Domain.Products;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

// MixFiscal behind ProductRegistrationService, against the MixFiscal replacement of the stubs program.
public sealed class MixFiscalTests
{
    /// <summary>
    /// A null token keeps the configured one. Any other value, even an empty string, overrides it,
    /// which is how the missing-token case is made.
    /// </summary>
    private static ProductRegistrationService Service(string? token = null) =>
        CoreServices.Build(token is null ? null : new Dictionary<string, string?> { ["Core:MixFiscal:Token"] = token })
            .GetRequiredService<ProductRegistrationService>();

    private static ProductLookupRequest Query(string query) => new() { Query = query, Branch = 1 };

    [Fact]
    public async Task LookupKnownBarcodeAnswersItsFiscalData()
    {
        var product = await Service().LookupAsync(Query("7898024410126"), CancellationToken.None);

        Assert.NotNull(product);
        Assert.Equal(("7898024410126", "SABAO EM PO OMO LAVAGEM PERFEITA 800G", "34022000", "1100200", "CX", "OMO", "MixFiscal"),
            (product.Barcode, product.Description, product.Ncm, product.Cest, product.Unit, product.Brand, product.Source));
        // ICMS and PIS/COFINS data are compared as whole values, so every field, including the
        // empty NaturezaReceita, must match.
        Assert.Equal(new IcmsTaxInfo { CstSaida = "000", Csosn = "102", Fecp = 2 }, product.Icms);
        Assert.Equal(new PisCofinsTaxInfo { CstSaidaPis = "01", CstEntradaPis = "50", NaturezaReceita = "", AliquotaSaidaPis = 1.65m, AliquotaSaidaCofins = 7.6m }, product.PisCofins);

        var withoutCest = await Service().LookupAsync(Query("7896007200016"), CancellationToken.None);
        // A product without CEST answers an empty string, not null.
        Assert.Equal(("07133319", ""), (withoutCest!.Ncm, withoutCest.Cest));
    }

    [Fact]
    public async Task LookupUnknownBarcodeAnswersNull()
    {
        Assert.Null(await Service().LookupAsync(Query("7890000000017"), CancellationToken.None));
    }

    [Fact]
    public async Task SearchMatchesEveryWordIgnoringCaseAndAccents()
    {
        var service = Service();

        var rice = await service.SearchAsync(Query("arroz"), CancellationToken.None);
        // Sorted so the check does not depend on the order the search returns.
        Assert.Equal(["7893500018353", "7896007200276"], rice.Select(option => option.Barcode).Order());
        Assert.Contains(rice, option => option.Description == "ARROZ INTEGRAL CAMIL 1KG" && option.Ncm == "10062020");

        // Extra spaces and mixed case are ignored and every word must match, so "arroz feijao",
        // whose words come from different products, finds nothing.
        var coffee = await service.SearchAsync(Query(" cafe  PILAO moido "), CancellationToken.None);
        Assert.Equal("7891086140017", Assert.Single(coffee).Barcode);
        Assert.Empty(await service.SearchAsync(Query("arroz feijao"), CancellationToken.None));
    }

    [Fact]
    public async Task SearchEmptyOrTooLongQueryIsRefused()
    {
        var service = Service();

        await Assert.ThrowsAsync<ArgumentException>(() => service.SearchAsync(Query("  "), CancellationToken.None));
        // A 161-character query is refused with ArgumentException, like a blank one.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SearchAsync(Query(new string('a', 161)), CancellationToken.None));
    }

    [Fact]
    public async Task LookupWithoutTokenFails()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service("").LookupAsync(Query("7893500018353"), CancellationToken.None));
        Assert.Equal("Token MixFiscal nao configurado.", error.Message);
    }

    [Fact]
    public async Task LookupAndSearchWithTokenRefusedByMixFiscalFail()
    {
        // Tokens the service rejects surface its reason in the exception message: a disabled-API
        // code for one token, the HTTP 401 status for the other.
        var noApi = await Assert.ThrowsAsync<InvalidOperationException>(() => Service("mix-token-sem-api").LookupAsync(Query("7893500018353"), CancellationToken.None));
        Assert.Contains("consulta_api_desabilitada", noApi.Message);

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Service("mix-token-outra-loja").SearchAsync(Query("arroz"), CancellationToken.None));
        Assert.Contains("401", unknown.Message);
    }
}
