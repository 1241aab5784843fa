/*
 * Commits a previewed import batch to the Gestores database. Products and product packages are
 * read back from the batch's stored preview JSON. Each kind hands a per-row writer to
 * CommitRowsAsync, which runs all rows in one transaction and turns the outcome into a result with
 * written and failed counts. People and financial titles are not written: both answer a failed
 * result with a fixed message, without opening the database.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Settings;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed class GestoresImportRepository : IGestoresImportRepository
{
    private const string RetiredMessage = "O CORE nao importa mais pessoas ou financeiro.";
    /// <summary>
    /// Web defaults read camel-case property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly FiscalDescriptionService _fiscal;

    public GestoresImportRepository(FiscalDescriptionService fiscal)
    {
        _fiscal = fiscal;
    }

    public Task<ImportBatchCommitResult> CommitProductsAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken)
    {
        // A preview that is null or has no products gives an empty list; the commit then still
        // opens a connection, writes nothing and reports failed with '0 de 0'.
        var products = batch.Preview.Deserialize<CsvImportPreview>(JsonOptions)?.Products ?? [];
        return CommitRowsAsync(settings, batch, plan, products, async (connection, transaction, product) =>
        {
            var (productId, message) = await GestoresDatabase.InsertProductAsync(
                connection, transaction, plan.OperationalBranch, plan.CadastroBranch, product, plan.AuditUser, batch.GestoresUserId, _fiscal, cancellationToken);
            // A row counts as written only when an id came back; its message is then the brand
            // note or empty, and otherwise the reason it was refused.
            return (productId is not null, message);
        }, cancellationToken);
    }

    public Task<ImportBatchCommitResult> CommitProductPackagesAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken)
    {
        var packages = batch.Preview.Deserialize<ProductPackageCsvImportPreview>(JsonOptions)?.Packages ?? [];
        return CommitRowsAsync(settings, batch, plan, packages, async (connection, transaction, package) =>
        {
            // Matches by numeric product code or by product barcode. A code that isn't a number is
            // sent as NULL, which equals nothing in SQL, so only the barcode can match then.
            var productId = await GestoresDatabase.ScalarAsync(connection, transaction,
                """
                SELECT cod_produto FROM cad_produto
                WHERE cod_produto = @code OR cod_produto = (SELECT cod_produto FROM cad_produto_barra WHERE cod_barra = @barcode)
                LIMIT 1
                """,
                cancellationToken, ("code", int.TryParse(package.ProductCode, out var code) ? code : null), ("barcode", package.ProductBarcode.Trim())) as int?;
            if (productId is null)
            {
                return (false, $"Embalagem {package.Unit} do produto {package.ProductCode}{package.ProductBarcode}: produto nao encontrado no Gestores.");
            }

            var packageId = await GestoresDatabase.NextIdAsync(connection, transaction, plan.OperationalBranch, "cad_produto_embalagem", cancellationToken);
            await using var insert = GestoresDatabase.Command(connection, transaction,
                """
                INSERT INTO cad_produto_embalagem (cod_embalagem, cod_produto, unidade, fator_conversao, cod_barra, preco_venda, usuario_cadastro)
                VALUES (@id, @product, @unit, @factor, @barcode, @price, @user)
                """,
                ("id", packageId), ("product", productId), ("unit", package.Unit.Trim().ToUpperInvariant()), ("factor", package.ConversionFactor),
                ("barcode", string.IsNullOrWhiteSpace(package.PackageBarcode) ? null : package.PackageBarcode.Trim()), ("price", package.Price), ("user", plan.AuditUser));
            await insert.ExecuteNonQueryAsync(cancellationToken);
            return (true, string.Empty);
        }, cancellationToken);
    }

    public Task<ImportBatchCommitResult> CommitPeopleAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken) =>
        Task.FromResult(Retired(batch, plan));

    public Task<ImportBatchCommitResult> CommitFinancialTitlesAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken) =>
        Task.FromResult(Retired(batch, plan));

    // Writes every row in one transaction; a row that can't be written is reported (its reason) and the others are kept.
    private static async Task<ImportBatchCommitResult> CommitRowsAsync<T>(
        GestoresSettings settings,
        ImportBatchRecord batch,
        ImportBatchCommitPlan plan,
        IReadOnlyList<T> rows,
        Func<NpgsqlConnection, NpgsqlTransaction, T, Task<(bool Written, string Message)>> write,
        CancellationToken cancellationToken)
    {
        // The lambda answers (refused, written), so failed receives the refusal reasons and notes
        // receives the messages of written rows, most of them empty.
        var (failed, notes) = await GestoresDatabase.RunAsync(settings, async connection =>
        {
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            var refused = new List<string>();
            var written = new List<string>();
            foreach (var row in rows)
            {
                // Each row behind its own savepoint, released after it so they don't nest: a row the database refuses is undone alone.
                await transaction.SaveAsync("linha", cancellationToken);
                try
                {
                    // Both writers here return false before writing anything, so a row refused
                    // this way releases its savepoint with nothing to undo.
                    var (ok, message) = await write(connection, transaction, row);
                    (ok ? written : refused).Add(message);
                }
                catch (PostgresException ex) when (ex.SqlState[..2] is "22" or "23")
                {
                    // PostgreSQL keeps a transaction unusable after an error, so rolling back to
                    // the savepoint is what lets the next rows and the commit go through. Only
                    // data (22) and integrity (23) errors are handled. Any other exception ends
                    // the method, and the transaction is disposed without a commit, so no row of
                    // the batch is kept.
                    await transaction.RollbackAsync("linha", cancellationToken);
                    // Numbers the item by its 1-based place in rows: with two rows handled before
                    // it, the refused row is Item 3.
                    refused.Add($"Item {written.Count + refused.Count + 1} do lote recusado pelo Gestores: {ex.MessageText}");
                }

                await transaction.ReleaseAsync("linha", cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            return (refused, written);
        }, cancellationToken);
        // With 10 rows and 2 refused, 8 are written, the message reads '8 de 10' and the status is
        // committed; with 0 written the status is failed.
        var writtenRows = rows.Count - failed.Count;
        // Warnings keep the plan's warnings and add only the non-empty notes of written rows, such
        // as a brand that wasn't found.
        return new ImportBatchCommitResult
        {
            Success = writtenRows > 0,
            BatchId = batch.BatchId,
            Status = writtenRows > 0 ? "committed" : "failed",
            Message = $"{writtenRows} de {rows.Count} linha(s) gravada(s) no Gestores.",
            WrittenRows = writtenRows,
            FailedRows = failed,
            Plan = plan,
            Warnings = [.. plan.Warnings, .. notes.Where(note => note.Length > 0)]
        };
    }

    private static ImportBatchCommitResult Retired(ImportBatchRecord batch, ImportBatchCommitPlan plan) => new()
    {
        Success = false,
        BatchId = batch.BatchId,
        Status = "failed",
        Message = RetiredMessage,
        Plan = plan,
        Warnings = plan.Warnings
    };
}
