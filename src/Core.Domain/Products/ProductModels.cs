/*
 * Records for product work against the Gestores ERP: lookup and barcode-availability requests, the
 * candidate product with its prices, stock and ICMS and PIS/COFINS figures, the options and result
 * of registering it, and a fiscal-review lookup that ties an import batch row to a lookup.
 * ProductCandidate is what GestoresDatabase.InsertProductAsync writes. Status, branch and brand
 * records describe the ERP side.
 */
namespace Core.Domain.Products;

public sealed record ProductLookupRequest
{
    public string Query { get; init; } = string.Empty;
    public int Branch { get; init; }
    public string? CnpjEmpresa { get; init; }
}

public sealed record BarcodeAvailabilityRequest
{
    public string Barcode { get; init; } = string.Empty;
    public int Branch { get; init; }
    public string? CnpjEmpresa { get; init; }
}

public sealed record ProductLookupOption
{
    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
}

public sealed record ProductCandidate
{
    public string Query { get; init; } = string.Empty;
    /// <summary>
    /// Nullable; the insert treats null as empty, accepts at most 14 digits and adds a barcode row
    /// only when the value is non-empty, so '789123' gets a barcode row and null gets none.
    /// </summary>
    public string? Barcode { get; init; }
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Ncm and Cest are written with every non-digit removed, so '2202.10.00' becomes '22021000'.
    /// </summary>
    public string Ncm { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    /// <summary>
    /// A blank unit is written as UN; any other value is trimmed and upper-cased, so ' cx ' becomes
    /// 'CX'.
    /// </summary>
    public string Unit { get; init; } = string.Empty;
    /// <summary>
    /// Matched by name without regard to case; with no match the product is written without a
    /// brand, and the result carries a note saying so.
    /// </summary>
    public string Brand { get; init; } = string.Empty;
    public string Setor { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal CostPrice { get; init; }
    public decimal StockQuantity { get; init; }
    public string StockLocation { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// When Icms or PisCofins is null, no tax figure is created and the product's matching tax id
    /// is written as null.
    /// </summary>
    public IcmsTaxInfo? Icms { get; init; }
    public PisCofinsTaxInfo? PisCofins { get; init; }
    public ProductGestoresInfo Gestores { get; init; } = new();
}

public sealed record ProductGestoresInfo
{
    public bool Exists { get; init; }
    public int? ProductId { get; init; }
    public string Status { get; init; } = string.Empty;
}

public sealed record IcmsTaxInfo
{
    public string? CstSaida { get; init; }
    public string? Csosn { get; init; }
    public decimal Fecp { get; init; }
}

public sealed record PisCofinsTaxInfo
{
    public string? CstSaidaPis { get; init; }
    public string? CstEntradaPis { get; init; }
    public string? NaturezaReceita { get; init; }
    public decimal AliquotaSaidaPis { get; init; }
    public decimal AliquotaSaidaCofins { get; init; }
}

public sealed record ProductRegistrationOptions
{
    public ProductCandidate Product { get; init; } = new();
    public int Branch { get; init; }
    public int CadastroBranch { get; init; }
    public string GestoresCompanyCnpj { get; init; } = string.Empty;
    public string? AuditUser { get; init; }
    public int? AuditGestoresUserId { get; init; }
    public int? AuditGestoresPersonId { get; init; }
    public IReadOnlyList<object> IcmsDetails { get; init; } = [];
    public IReadOnlyList<object> IbsCbsDetails { get; init; } = [];
}

public sealed record ProductRegistrationResult
{
    public bool Success { get; init; }
    public string Barcode { get; init; } = string.Empty;
    public int? ProductId { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record GestoresStatus
{
    public bool Connected { get; init; }
    public string Database { get; init; } = string.Empty;
    public int Branch { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record ProductBranch
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
    public string LegalName { get; init; } = string.Empty;
    public string? Cnpj { get; init; }
    public string? City { get; init; }
    public string? Uf { get; init; }
    public string? TaxRegime { get; init; }
}

public sealed record ProductBrand
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed record ProductFiscalReviewLookupRequest
{
    public int RowNumber { get; init; }
}

/// <summary>
/// Carries the batch row under review together with the lookup request built for it; the result
/// record repeats batch, row and query beside both the imported product and the product that was
/// found.
/// </summary>
public sealed record ProductFiscalReviewLookupContext
{
    public string BatchId { get; init; } = string.Empty;
    public int RowNumber { get; init; }
    public string Query { get; init; } = string.Empty;
    public ProductCandidate? ImportedProduct { get; init; }
    public ProductLookupRequest LookupRequest { get; init; } = new();
}

public sealed record ProductFiscalReviewLookupResult
{
    public string BatchId { get; init; } = string.Empty;
    public int RowNumber { get; init; }
    public string Query { get; init; } = string.Empty;
    public ProductCandidate? ImportedProduct { get; init; }
    public ProductCandidate? LookupResult { get; init; }
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
}
