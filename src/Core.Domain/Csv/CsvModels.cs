using Core.Domain.Products;

namespace Core.Domain.Csv;

/// <summary>
/// RowNumber is the row in the source file, counted with the header as row 1. One row may carry
/// several issues.
/// </summary>
public sealed record CsvImportIssue(int RowNumber, string Field, string Message);

/// <summary>
/// PendingRows matches issue rows against product order, so Products must stay in file order.
/// </summary>
public sealed record CsvImportPreview(int TotalRows, IReadOnlyList<ProductCandidate> Products, IReadOnlyList<CsvImportIssue> Issues);

/// <summary>
/// Kind and TotalRows are kept with the preview so it can be read without the batch record.
/// </summary>
public sealed record PersonCsvImportPreview(string Kind, int TotalRows, IReadOnlyList<PersonImportCandidate> People, IReadOnlyList<CsvImportIssue> Issues);

/// <summary>
/// Direction is carried per preview and per title.
/// </summary>
public sealed record FinancialCsvImportPreview(string Direction, int TotalRows, IReadOnlyList<FinancialTitleImportCandidate> Titles, IReadOnlyList<CsvImportIssue> Issues);

public sealed record ProductPackageCsvImportPreview(int TotalRows, IReadOnlyList<ProductPackageImportCandidate> Packages, IReadOnlyList<CsvImportIssue> Issues);

/// <summary>
/// Every text field defaults to empty rather than null, so callers can test for blanks without null
/// checks.
/// </summary>
public sealed record PersonImportCandidate
{
    public string Kind { get; init; } = string.Empty;
    public string ExternalCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public string StateRegistration { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Street { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public string District { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;
    public string ZipCode { get; init; } = string.Empty;
}

/// <summary>
/// Dates are nullable so a missing date in the file stays distinct from a parsed value.
/// </summary>
public sealed record FinancialTitleImportCandidate
{
    public string Direction { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public string PersonName { get; init; } = string.Empty;
    public string PersonDocument { get; init; } = string.Empty;
    public DateOnly? IssueDate { get; init; }
    public DateOnly? DueDate { get; init; }
    public decimal Amount { get; init; }
    public string Installment { get; init; } = string.Empty;
    public string CostCenter { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
}

/// <summary>
/// ConversionFactor and Price default to zero when absent.
/// </summary>
public sealed record ProductPackageImportCandidate
{
    public string ProductCode { get; init; } = string.Empty;
    public string ProductBarcode { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public decimal ConversionFactor { get; init; }
    public string PackageBarcode { get; init; } = string.Empty;
    public decimal Price { get; init; }
}
