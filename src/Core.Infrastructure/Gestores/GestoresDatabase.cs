/*
 * Wraps the Npgsql calls the Gestores repositories make: one connection per unit of work, commands
 * with null sent as DBNull, and scalar reads with DBNull returned as null. It also hands out ids
 * from the seg_tabela counters and performs the full product insert. Callers open the connection
 * through RunAsync and start their own transaction. They pass that transaction to NextIdAsync and
 * InsertProductAsync, so ids, product, barcode and tax figures commit or roll back together.
 * Validation failures come back as messages, while database errors other than connection ones
 * reach the caller unchanged.
 */
using Core.Application.Products;
using Core.Domain.Products;
using Core.Domain.Settings;
using Npgsql;

namespace Core.Infrastructure.Gestores;

// What the Gestores repositories share: opening the ERP database, ids from seg_tabela and writing a product.
internal static class GestoresDatabase
{
    // Opens the ERP database and runs the work on it. A database that can't be reached, or that drops the connection,
    // becomes the connection error the callers' fallbacks look for ("conexao" and "Gestores").
    public static async Task<T> RunAsync<T>(GestoresSettings settings, Func<NpgsqlConnection, Task<T>> work, CancellationToken cancellationToken)
    {
        // Checked first, so a missing setting produces the same error text as an unreachable
        // server and no connection is attempted.
        if (string.IsNullOrWhiteSpace(settings.ConnectionString))
        {
            throw new InvalidOperationException("Falha de conexao com o banco do Gestores: conexao nao configurada.");
        }

        try
        {
            // Disposed when work finishes or throws, so work must not keep the connection beyond
            // its own run.
            await using var connection = new NpgsqlConnection(settings.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            return await work(connection);
        }
        // Network errors, and the server's answers about the connection: unknown database, connection, login, shutdown.
        catch (NpgsqlException ex) when (ex is not PostgresException { SqlState: var state } || state == "3D000" || state[..2] is "08" or "28" or "57")
        {
            // Other server errors, such as data errors (class 22) or constraint errors (class 23),
            // are not caught and reach the caller unchanged; CommitRowsAsync relies on this to
            // refuse a single row.
            throw new InvalidOperationException("Falha de conexao com o banco do Gestores: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Zero means no separate cadastro branch: with branch 3, a setting of 0 gives 3 and a setting
    /// of 1 gives 1.
    /// </summary>
    public static int CadastroBranch(GestoresSettings settings, int branch) =>
        settings.CadastroBranch == 0 ? branch : settings.CadastroBranch;

    /// <summary>
    /// Parameter names are given without the @, and a null value is sent as DBNull; the caller
    /// disposes the returned command.
    /// </summary>
    public static NpgsqlCommand Command(NpgsqlConnection connection, NpgsqlTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection, transaction);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Answers null both when no row comes back and when the value is SQL NULL, so callers can't
    /// tell the two apart; callers read integer results with 'as int?'.
    /// </summary>
    public static async Task<object?> ScalarAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Answers the requested tables that have no seg_tabela row for the branch, in the order given
    /// and compared without case: asking for cad_produto and cad_produto_barra when only
    /// cad_produto is registered answers cad_produto_barra. Runs outside any transaction.
    /// </summary>
    public static async Task<IReadOnlyList<string>> MissingTablesAsync(NpgsqlConnection connection, int branch, IReadOnlyList<string> tables, CancellationToken cancellationToken)
    {
        await using var command = Command(connection, null, "SELECT nome_tabela FROM seg_tabela WHERE cod_filial = @branch AND nome_tabela = ANY(@tables)",
            ("branch", branch), ("tables", tables.ToArray()));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            ready.Add(reader.GetString(0));
        }

        return tables.Where(table => !ready.Contains(table)).ToArray();
    }

    /// <summary>
    /// Increments and reads the counter in one statement inside the caller's transaction, so the id
    /// stays reserved only if that transaction commits. The counter row stays locked until then, so
    /// a concurrent writer waits instead of taking the same id. A counter at 41 answers 42; a
    /// missing row throws, naming the table and the branch.
    /// </summary>
    public static async Task<int> NextIdAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, int branch, string table, CancellationToken cancellationToken)
    {
        var id = await ScalarAsync(connection, transaction,
            "UPDATE seg_tabela SET ultimo_codigo = ultimo_codigo + 1 WHERE cod_filial = @branch AND nome_tabela = @table RETURNING ultimo_codigo",
            cancellationToken, ("branch", branch), ("table", table));
        return id as int? ?? throw new InvalidOperationException($"Gestores sem seg_tabela pronta para: {table} na filial {branch}.");
    }

    /// <summary>
    /// Null when no barcode row holds exactly this text.
    /// </summary>
    public static async Task<int?> FindProductIdAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, string barcode, CancellationToken cancellationToken) =>
        await ScalarAsync(connection, transaction, "SELECT cod_produto FROM cad_produto_barra WHERE cod_barra = @barcode", cancellationToken, ("barcode", barcode)) as int?;

    // Writes the product (ids from seg_tabela of the operational branch, registered under the cadastro branch), its barcode
    // and its tax figures; answers the product id and a note (or empty), or no id and the reason.
    public static async Task<(int? ProductId, string Message)> InsertProductAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branch,
        int cadastroBranch,
        ProductCandidate product,
        string auditUser,
        int? auditUserId,
        FiscalDescriptionService fiscal,
        CancellationToken cancellationToken)
    {
        // A null barcode becomes empty, and an empty barcode passes the checks below because All
        // is true on an empty sequence.
        var barcode = (product.Barcode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(product.Description))
        {
            return (null, $"Produto {barcode} sem descricao.");
        }

        // '7891234567890' (13 digits) passes, while '789-123' or a 15-digit code is refused. Every
        // check returns before anything is written, so a refusal leaves nothing to undo.
        if (barcode.Length > 14 || !barcode.All(char.IsDigit))
        {
            return (null, $"Codigo de barras {barcode} invalido: use ate 14 digitos.");
        }

        // Skipped for an empty barcode, since no barcode row will be written for it.
        if (barcode.Length > 0 && await FindProductIdAsync(connection, transaction, barcode, cancellationToken) is int existing)
        {
            return (null, $"Codigo de barras {barcode} ja cadastrado no Gestores (produto {existing}).");
        }

        var brandId = string.IsNullOrWhiteSpace(product.Brand)
            ? null
            : await ScalarAsync(connection, transaction, "SELECT cod_marca FROM cad_marca WHERE upper(descricao) = upper(@name)", cancellationToken, ("name", product.Brand.Trim()));
        // Tax figures are found or created before the product id is taken, so their ids can go
        // into the product row.
        var icmsId = product.Icms is null ? null : await TaxFigureAsync(connection, transaction, "ICMS", fiscal.BuildIcmsDescription(product.Icms), cancellationToken);
        var pisCofinsId = product.PisCofins is null ? null : await TaxFigureAsync(connection, transaction, "PISCOFINS", fiscal.BuildPisCofinsDescription(product.PisCofins), cancellationToken);
        // Taken from the operational branch's counter, while the row itself is stored under
        // cadastroBranch.
        var productId = await NextIdAsync(connection, transaction, branch, "cad_produto", cancellationToken);
        await using (var insert = Command(connection, transaction,
            """
            INSERT INTO cad_produto (cod_produto, cod_filial, descricao, ncm, cest, unidade, cod_marca, preco_venda, preco_compra, preco_custo,
                cod_tributacao_icms, cod_tributacao_pis_cofins, usuario_cadastro, cod_usuario_cadastro)
            VALUES (@id, @branch, @description, @ncm, @cest, @unit, @brand, @price, @purchase, @cost, @icms, @pisCofins, @user, @userId)
            """,
            ("id", productId), ("branch", cadastroBranch), ("description", product.Description.Trim()), ("ncm", OnlyDigits(product.Ncm)),
            ("cest", OnlyDigits(product.Cest)), ("unit", string.IsNullOrWhiteSpace(product.Unit) ? "UN" : product.Unit.Trim().ToUpperInvariant()),
            ("brand", brandId), ("price", product.Price), ("purchase", product.PurchasePrice), ("cost", product.CostPrice),
            ("icms", icmsId), ("pisCofins", pisCofinsId), ("user", auditUser), ("userId", auditUserId)))
        {
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        // The barcode row takes its own id from the cad_produto_barra counter of the same
        // operational branch.
        if (barcode.Length > 0)
        {
            var barcodeId = await NextIdAsync(connection, transaction, branch, "cad_produto_barra", cancellationToken);
            await using var insertBarcode = Command(connection, transaction, "INSERT INTO cad_produto_barra (cod_produto_barra, cod_produto, cod_barra) VALUES (@id, @product, @barcode)",
                ("id", barcodeId), ("product", productId), ("barcode", barcode));
            await insertBarcode.ExecuteNonQueryAsync(cancellationToken);
        }

        return (productId, brandId is null && !string.IsNullOrWhiteSpace(product.Brand)
            ? $"Marca {product.Brand.Trim()} nao encontrada no Gestores; produto {productId} gravado sem marca."
            : string.Empty);
    }

    /// <summary>
    /// Upserts by type and description: DO UPDATE writes the same value back so that RETURNING also
    /// yields the id of an existing row, which DO NOTHING would not. Each distinct description
    /// therefore has one row, reused by later products.
    /// </summary>
    private static async Task<object?> TaxFigureAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string kind, string description, CancellationToken cancellationToken) =>
        await ScalarAsync(connection, transaction,
            """
            INSERT INTO fis_tributacao (tipo, descricao) VALUES (@kind, @description)
            ON CONFLICT (tipo, descricao) DO UPDATE SET descricao = EXCLUDED.descricao
            RETURNING cod_tributacao
            """,
            cancellationToken, ("kind", kind), ("description", description));

    /// <summary>
    /// Keeps only digit characters; null or blank gives an empty string.
    /// </summary>
    private static string OnlyDigits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
