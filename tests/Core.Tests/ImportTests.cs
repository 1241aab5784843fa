/*
 * Exercises the CSV import path from parsing to batch handling. CsvImportService turns a file into
 * a preview of valid rows plus issues. ImportBatchService stores such a preview as a batch, moves
 * it through its statuses and lets a caller reach it only through the business group or an
 * authorized CNPJ. ProductFiscalReviewService then reads the rows of a stored batch that still
 * need fiscal data and builds product lookups for them.
 */
using System.Text;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.One;
using Core.Application.Products;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Products;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public sealed class ImportTests
{
    /// <summary>
    /// Semicolon-separated sample with a header and three data rows. Row 2 quotes a description
    /// that holds the separator and a pt-BR price (1.234,56 reads as 1234.56). Row 3 has a blank
    /// cest and 8,90. Row 4 has no barcode or description, so it is the one error row.
    /// </summary>
    private const string ProductsCsv =
        "ean;descricao;ncm;cest;preco\n" +
        "7891000100103;\"ARROZ; TIPO 1\";10063021;1703100;\"1.234,56\"\n" +
        "7891000200204;FEIJAO CARIOCA;07133319;;8,90\n" +
        ";;;;\"3,00\"\n";

    /// <summary>
    /// Builds a fresh stream per call, so no read position is shared between previews or batches.
    /// </summary>
    private static Stream Csv(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Actor whose target group equals its own group; tests change the group, or the CNPJ through a
    /// with expression, to set the batch owner.
    /// </summary>
    private static ImportBatchActor Actor(int businessGroupId = 10) => new()
    {
        AccessMode = "staff",
        OneUserId = 1,
        OneUserEmail = "staff@garrobex.example",
        BusinessGroupId = businessGroupId,
        TargetBusinessGroupId = businessGroupId,
        Cnpj = "11222333000181",
        BranchId = 1,
        GestoresLogin = "staff"
    };

    [Fact]
    public void ProductsCsvPreviewReadsQuotedFieldsAndPtBrNumbersAndReportsRowsWithoutBarcodeOrDescription()
    {
        using var services = CoreServices.Build();
        var preview = services.GetRequiredService<CsvImportService>().PreviewProducts(Csv(ProductsCsv));

        Assert.Equal(3, preview.TotalRows);
        Assert.Equal(["ARROZ; TIPO 1", "FEIJAO CARIOCA"], preview.Products.Select(product => product.Description));
        Assert.Equal(1234.56m, preview.Products[0].Price);
        Assert.Equal(8.90m, preview.Products[1].Price);
        Assert.Equal(4, Assert.Single(preview.Issues).RowNumber);
    }

    [Fact]
    public void ProductPackagesCsvPreviewReadsCommaSeparatedFiles()
    {
        using var services = CoreServices.Build();
        // The comma separator is recognised without being named. The second data row, with a blank
        // unit, factor 0 and no package barcode, is left out and reported as row 3.
        var preview = services.GetRequiredService<CsvImportService>().PreviewProductPackages(Csv(
            "codigo,unidade,fator,ean_embalagem\n10,CX,12,17891000100100\n11,,0,\n"));

        var package = Assert.Single(preview.Packages);
        Assert.Equal(("10", "CX", 12m, "17891000100100"), (package.ProductCode, package.Unit, package.ConversionFactor, package.PackageBarcode));
        Assert.Equal(3, Assert.Single(preview.Issues).RowNumber);
    }

    [Fact]
    public async Task CsvBatchIsListedReadConfirmedAndListsItsFiscalReviewPending()
    {
        using var services = CoreServices.Build();
        var batches = services.GetRequiredService<ImportBatchService>();
        // The Portuguese kind "produtos" is stored as "products", and the counts match the preview
        // of the same file: three rows, two valid, one error.
        var batch = await batches.CreateCsvPreviewAsync(Csv(ProductsCsv), "produtos", "produtos.csv", Actor(), CancellationToken.None);

        Assert.Equal(("products", "preview", 3, 2, 1), (batch.Kind, batch.Status, batch.TotalRows, batch.ValidRows, batch.ErrorRows));
        Assert.Contains(await batches.ListAsync(CoreServices.Staff, CancellationToken.None), item => item.BatchId == batch.BatchId);
        Assert.NotNull(await batches.GetAsync(batch.BatchId, CoreServices.Staff, CancellationToken.None));
        var confirmed = await batches.MarkWaitingConfirmationAsync(batch.BatchId, CoreServices.Staff, CancellationToken.None);
        Assert.Equal("waiting_confirmation", confirmed.Status);

        var review = services.GetRequiredService<ProductFiscalReviewService>();
        // The result is read through its JSON shape, a pending array whose items carry rowNumber.
        // Only row 3, the valid row with a blank cest, is pending.
        var pending = System.Text.Json.JsonSerializer.SerializeToElement(await review.ListPendingAsync(batch.BatchId, CancellationToken.None));
        var row = Assert.Single(pending.GetProperty("pending").EnumerateArray());
        Assert.Equal(3, row.GetProperty("rowNumber").GetInt32());

        // The lookup uses the row's barcode as query and takes branch and CNPJ from the actor that
        // created the batch. Asking for row 2, valid but not pending, throws.
        var lookup = await review.BuildLookupAsync(batch.BatchId, new ProductFiscalReviewLookupRequest { RowNumber = 3 }, CancellationToken.None);
        Assert.Equal(("7891000200204", 1, "11222333000181"), (lookup.LookupRequest.Query, lookup.LookupRequest.Branch, lookup.LookupRequest.CnpjEmpresa));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            review.BuildLookupAsync(batch.BatchId, new ProductFiscalReviewLookupRequest { RowNumber = 2 }, CancellationToken.None));
    }

    [Fact]
    public async Task BatchStatusRulesRefuseConfirmingCancelledAndCancellingCommittedBatches()
    {
        using var services = CoreServices.Build();
        var batches = services.GetRequiredService<ImportBatchService>();
        var cancelled = await batches.CreateCsvPreviewAsync(Csv(ProductsCsv), "products", "a.csv", Actor(), CancellationToken.None);
        Assert.Equal("cancelled", (await batches.CancelAsync(cancelled.BatchId, CoreServices.Staff, CancellationToken.None)).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => batches.MarkWaitingConfirmationAsync(cancelled.BatchId, CoreServices.Staff, CancellationToken.None));

        var committed = await batches.CreateCsvPreviewAsync(Csv(ProductsCsv), "products", "b.csv", Actor(), CancellationToken.None);
        // The commit is written straight through the store, so the cancel refusal rests on the
        // committed status alone.
        await services.GetRequiredService<IImportBatchStore>().UpdateCommitAsync(committed.BatchId, new ImportBatchCommitAudit { BatchStatus = "committed" }, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => batches.CancelAsync(committed.BatchId, CoreServices.Staff, CancellationToken.None));

        // A kind other than products, in either language, is refused when the batch is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => batches.CreateCsvPreviewAsync(Csv(ProductsCsv), "clientes", "c.csv", Actor(), CancellationToken.None));
    }

    [Fact]
    public async Task CommonUsersReachOnlyBatchesOfTheirBusinessGroupOrCnpjs()
    {
        using var services = CoreServices.Build();
        var batches = services.GetRequiredService<ImportBatchService>();
        var batch = await batches.CreateCsvPreviewAsync(Csv(ProductsCsv), "products", "a.csv", Actor(businessGroupId: 20) with { Cnpj = "44555666000172" }, CancellationToken.None);
        var sameGroup = new CoreWriteUser { BusinessGroupId = 20 };
        // The authorized CNPJ is given with mask punctuation yet matches the batch's bare digits,
        // so the match ignores formatting.
        var sameCnpj = new CoreWriteUser { BusinessGroupId = 30, AuthorizedCnpjs = ["44.555.666/0001-72"] };
        var outsider = new CoreWriteUser { BusinessGroupId = 10, AuthorizedCnpjs = ["11222333000181"] };

        await batches.EnsureCanAccessAsync(batch.BatchId, sameGroup, CancellationToken.None);
        await batches.EnsureCanAccessAsync(batch.BatchId, sameCnpj, CancellationToken.None);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => batches.EnsureCanAccessAsync(batch.BatchId, outsider, CancellationToken.None));
        // Listing and reading do not throw for an outsider; they answer an empty list and null
        // instead.
        Assert.Empty(await batches.ListAsync(outsider, CancellationToken.None));
        Assert.Null(await batches.GetAsync(batch.BatchId, outsider, CancellationToken.None));
        // An unknown batch id throws InvalidOperationException, not UnauthorizedAccessException,
        // even for staff.
        await Assert.ThrowsAsync<InvalidOperationException>(() => batches.EnsureCanAccessAsync("inexistente", CoreServices.Staff, CancellationToken.None));
    }
}
