using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Products;

namespace Core.Application.Products;

/// <summary>
/// Lists the rows of a products import batch that still lack NCM or CEST, and builds the product
/// lookup used to fill them in.
/// </summary>
public sealed class ProductFiscalReviewService
{
    /// <summary>
    /// Web defaults read the stored preview with case-insensitive, camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IImportBatchStore _store;

    public ProductFiscalReviewService(IImportBatchStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Returns an anonymous shape, so the property names here become the response contract.
    /// </summary>
    public async Task<object> ListPendingAsync(string batchId, CancellationToken cancellationToken)
    {
        var pending = PendingRows(await LoadProductsBatchAsync(batchId, cancellationToken));
        return new
        {
            batchId,
            total = pending.Count,
            pending = pending.Select(row => new { rowNumber = row.RowNumber, product = row.Product })
        };
    }

    public async Task<ProductFiscalReviewLookupContext> BuildLookupAsync(
        string batchId,
        ProductFiscalReviewLookupRequest request,
        CancellationToken cancellationToken)
    {
        var batch = await LoadProductsBatchAsync(batchId, cancellationToken);
        // Only rows that are still pending can be looked up; a row number that has an issue or
        // already has NCM and CEST throws.
        var row = PendingRows(batch).FirstOrDefault(item => item.RowNumber == request.RowNumber)
            ?? throw new InvalidOperationException($"Linha {request.RowNumber} nao esta pendente de revisao fiscal no lote.");
        // The barcode is preferred as the lookup key; the description is used only when the
        // barcode is blank or whitespace.
        var query = string.IsNullOrWhiteSpace(row.Product.Barcode) ? row.Product.Description : row.Product.Barcode;

        return new ProductFiscalReviewLookupContext
        {
            BatchId = batch.BatchId,
            RowNumber = row.RowNumber,
            Query = query,
            ImportedProduct = row.Product,
            LookupRequest = new ProductLookupRequest
            {
                Query = query,
                Branch = batch.BranchId ?? 0,
                CnpjEmpresa = batch.Cnpj
            }
        };
    }

    private async Task<ImportBatchRecord> LoadProductsBatchAsync(string batchId, CancellationToken cancellationToken)
    {
        var batch = await _store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        // The comparison is exact and ordinal, so the stored Kind must already be in the form
        // returned by ImportBatchKinds.Normalize.
        if (batch.Kind != ImportBatchKinds.Products)
        {
            throw new InvalidOperationException("Revisao fiscal disponivel somente para lotes de produtos.");
        }

        return batch;
    }

    /// <summary>
    /// Rebuilds the file row number of each product, because the preview holds products without
    /// their row numbers.
    /// </summary>
    private static IReadOnlyList<PendingRow> PendingRows(ImportBatchRecord batch)
    {
        var preview = batch.Preview.Deserialize<CsvImportPreview>(JsonOptions)
            ?? throw new InvalidOperationException("Preview do lote de produtos invalido.");
        // A row with several issues is counted once.
        var issueRows = preview.Issues.Select(issue => issue.RowNumber).ToHashSet();
        // Starts at 1 so the first product gets row 2, which leaves row 1 for the header.
        var rowNumber = 1;
        var rows = new List<PendingRow>();
        foreach (var product in preview.Products)
        {
            // Advances past every row that has an issue, on the rule that those rows are absent
            // from Products. Example: issues on rows 3 and 4 give the products rows 2, 5 and 6.
            do
            {
                rowNumber++;
            }
            while (issueRows.Contains(rowNumber));

            // A product is pending when either fiscal field is blank; one filled field is not
            // enough.
            if (string.IsNullOrWhiteSpace(product.Ncm) || string.IsNullOrWhiteSpace(product.Cest))
            {
                rows.Add(new PendingRow(rowNumber, product));
            }
        }

        return rows;
    }

    private sealed record PendingRow(int RowNumber, ProductCandidate Product);
}
