/*
 * Coordinates product lookup and registration between the core settings store, the MixFiscal
 * consultation client, and the Gestores repository and sequence service. Each public method first
 * loads the core settings and passes the relevant section to a collaborator. Most branch-scoped
 * calls treat branch 0 as the branch configured in the Gestores settings. Lookup enriches a
 * MixFiscal product with Gestores data, and falls back to a status message when the Gestores
 * connection is unavailable.
 */
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Products;

public sealed class ProductRegistrationService
{
    /// <summary>
    /// Settings are read from this store on every call instead of being kept in a field, so saved
    /// changes apply to the next call.
    /// </summary>
    private readonly ICoreSettingsStore settingsStore;
    private readonly IMixFiscalConsultaClient mixFiscal;
    private readonly IGestoresSequenceService sequences;
    private readonly IGestoresProductRepository gestores;

    public ProductRegistrationService(
        ICoreSettingsStore settingsStore,
        IMixFiscalConsultaClient mixFiscal,
        IGestoresSequenceService sequences,
        IGestoresProductRepository gestores)
    {
        this.settingsStore = settingsStore;
        this.mixFiscal = mixFiscal;
        this.sequences = sequences;
        this.gestores = gestores;
    }

    public async Task<bool> IsBarcodeAvailableAsync(BarcodeAvailabilityRequest request, CancellationToken ct)
    {
        // Requires 1 to 14 characters, all digits: "7891234567890" passes, while "789-123" or a
        // 15-digit code throws before any settings or repository access.
        if (string.IsNullOrWhiteSpace(request.Barcode) || request.Barcode.Length > 14 || !request.Barcode.All(char.IsDigit))
        {
            throw new ArgumentException("Informe um codigo numerico com ate 14 digitos.");
        }

        var settings = await settingsStore.GetCoreAsync(ct);
        // Here the request branch replaces the configured one as given, with no fallback when it
        // is 0.
        return await gestores.IsBarcodeAvailableAsync(settings.Gestores with { Branch = request.Branch }, request.Barcode, ct);
    }

    public async Task<IReadOnlyList<ProductLookupOption>> SearchAsync(ProductLookupRequest request, CancellationToken ct)
    {
        // Blank queries and queries over 160 characters throw before MixFiscal is contacted.
        if (string.IsNullOrWhiteSpace(request.Query) || request.Query.Length > 160)
        {
            throw new ArgumentException("Informe uma descricao com ate 160 caracteres.");
        }

        var settings = await settingsStore.GetCoreAsync(ct);
        return await mixFiscal.SearchProductsAsync(settings.MixFiscal, request, ct);
    }

    public async Task<ProductCandidate?> LookupAsync(ProductLookupRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var product = await mixFiscal.LookupProductAsync(settings.MixFiscal, request, cancellationToken);
        // When MixFiscal finds nothing, Gestores is never queried.
        if (product is null)
        {
            return null;
        }

        try
        {
            var coreSettings = await settingsStore.GetCoreAsync(cancellationToken);
            // Branch 0 in the request keeps the branch from the Gestores settings.
            var currentSettings = coreSettings.Gestores with { Branch = request.Branch == 0 ? coreSettings.Gestores.Branch : request.Branch };
            // Searches Gestores by the barcode MixFiscal returned, or by the original query text
            // when MixFiscal returned none.
            var barcode = string.IsNullOrWhiteSpace(product.Barcode) ? request.Query : product.Barcode!;
            var gestoresInfo = await gestores.FindProductAsync(currentSettings, barcode, cancellationToken);
            return product with { Gestores = gestoresInfo };
        }
        catch (Exception ex) when (IsGestoresConnectionUnavailable(ex))
        {
            return product with { Gestores = new ProductGestoresInfo { Status = "Consulta ao Gestores sera executada pelo Core local via Remote Engine." } };
        }
    }

    public async Task<ProductRegistrationResult> RegisterAsync(
        ProductRegistrationOptions options,
        CancellationToken cancellationToken)
    {
        var coreSettings = await settingsStore.GetCoreAsync(cancellationToken);
        // The resolved branch is written both into the Gestores settings and into the options, so
        // the repository sees one consistent value.
        var branch = options.Branch == 0 ? coreSettings.Gestores.Branch : options.Branch;
        var currentSettings = coreSettings.Gestores with { Branch = branch };
        // The caller's options are copied with CadastroBranch reset to 0 and the ICMS and IBS/CBS
        // detail lists emptied, so those request values never reach the repository.
        return await gestores.RegisterProductAsync(
            currentSettings,
            options with
            {
                Branch = branch,
                CadastroBranch = 0,
                IcmsDetails = [],
                IbsCbsDetails = []
            },
            cancellationToken);
    }

    public async Task<GestoresStatus> ValidateGestoresAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        return await gestores.ValidateAsync(settings.Gestores, cancellationToken);
    }

    public async Task<Core.Domain.Gestores.GestoresSequenceStatus> ValidateGestoresSequencesAsync(
        int branch,
        string? importKind,
        CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        // Without an import kind, the tables required for product registration are checked; a
        // named kind maps to its own tables.
        var tables = string.IsNullOrWhiteSpace(importKind)
            ? Core.Domain.Gestores.GestoresSequenceTables.ProductRegistrationRequired
            : Core.Domain.Gestores.GestoresSequenceTables.ForImportKind(importKind);
        // A named kind that maps to no tables is treated as unsupported and throws before the
        // sequence service is called.
        if (!string.IsNullOrWhiteSpace(importKind) && tables.Count == 0)
        {
            throw new InvalidOperationException("Tipo de importacao nao suportado: " + importKind + ".");
        }

        return await sequences.ValidateSequencesAsync(
            settings.Gestores,
            branch == 0 ? settings.Gestores.Branch : branch,
            tables,
            cancellationToken);
    }

    public async Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        return await gestores.ListBranchesAsync(settings.Gestores, cancellationToken);
    }

    public async Task<bool> IsBranchInUserScopeAsync(
        int branch,
        IReadOnlyList<string> authorizedCnpjs,
        CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var targetBranch = branch == 0 ? settings.Gestores.Branch : branch;
        // Authorized CNPJs are compared by their digits, and empty entries are dropped; if none
        // remain, the method returns false without listing branches.
        var normalizedCnpjs = authorizedCnpjs
            .Select(OnlyDigits)
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (normalizedCnpjs.Count == 0)
        {
            return false;
        }

        var branches = await gestores.ListBranchesAsync(settings.Gestores, cancellationToken);
        // The target branch must exist in the Gestores list and its CNPJ digits must be in the
        // authorized set; a missing branch yields false.
        var selected = branches.FirstOrDefault(item => item.Code == targetBranch);
        return selected is not null && normalizedCnpjs.Contains(OnlyDigits(selected.Cnpj));
    }

    public async Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        return await gestores.ListBrandsAsync(settings.Gestores, cancellationToken);
    }

    private static string OnlyDigits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static bool IsGestoresConnectionUnavailable(Exception ex)
    {
        // Matches a FileNotFoundException, or an InvalidOperationException whose message contains
        // both "conexao" and "Gestores", ignoring case.
        return ex is FileNotFoundException ||
               ex is InvalidOperationException &&
               ex.Message.Contains("conexao", StringComparison.OrdinalIgnoreCase) &&
               ex.Message.Contains("Gestores", StringComparison.OrdinalIgnoreCase);
    }
}
