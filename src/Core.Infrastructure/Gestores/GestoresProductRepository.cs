/*
 * Looks products up by barcode, registers new products, checks the configured branch and lists
 * branches and brands in the Gestores database. Each operation runs its work in a lambda that
 * GestoresDatabase.RunAsync hands a connection to. Barcode lookups trim the barcode and read a
 * null product id as "not registered". Registration first settles an audit user. It then checks
 * that the required sequence tables are ready for the branch, and only then inserts inside a
 * transaction that is committed only when the insert returns an id. The fiscal description service
 * is held only to be passed on to that insert.
 */
using System.Globalization;
using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Infrastructure.Gestores;

public sealed class GestoresProductRepository : IGestoresProductRepository
{
    private readonly FiscalDescriptionService _fiscal;

    public GestoresProductRepository(FiscalDescriptionService fiscal)
    {
        _fiscal = fiscal;
    }

    /// <summary>
    /// True when no product id is found for the trimmed barcode, using the same lookup as
    /// FindProductAsync reduced to a bool; a null barcode throws once the lambda runs.
    /// </summary>
    public async Task<bool> IsBarcodeAvailableAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken) =>
        await GestoresDatabase.RunAsync(settings, connection => GestoresDatabase.FindProductIdAsync(connection, null, barcode.Trim(), cancellationToken), cancellationToken) is null;

    public async Task<ProductGestoresInfo> FindProductAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken)
    {
        var productId = await GestoresDatabase.RunAsync(settings, connection => GestoresDatabase.FindProductIdAsync(connection, null, barcode.Trim(), cancellationToken), cancellationToken);
        // The status text follows the id, so a product with id 42 reads "Produto ja cadastrado no
        // Gestores (codigo 42).", and a null id reads as not registered with ProductId left null.
        return new ProductGestoresInfo
        {
            Exists = productId is not null,
            ProductId = productId,
            Status = productId is null ? "Produto nao cadastrado no Gestores." : $"Produto ja cadastrado no Gestores (codigo {productId})."
        };
    }

    public Task<ProductRegistrationResult> RegisterProductAsync(GestoresSettings settings, ProductRegistrationOptions options, CancellationToken cancellationToken)
    {
        // A null barcode becomes an empty string, so every result returned below carries a
        // non-null barcode.
        var barcode = (options.Product.Barcode ?? string.Empty).Trim();
        // The trimmed AuditUser text wins when it has any non-whitespace character; otherwise the
        // numeric AuditGestoresUserId is used in invariant form (17 becomes "17"); with neither,
        // auditUser is null.
        var auditUser = string.IsNullOrWhiteSpace(options.AuditUser)
            ? options.AuditGestoresUserId?.ToString(CultureInfo.InvariantCulture)
            : options.AuditUser.Trim();
        // Without an audit user no connection is opened, and the result keeps Success at its
        // default with only a message.
        if (auditUser is null)
        {
            return Task.FromResult(new ProductRegistrationResult { Barcode = barcode, Message = "Cadastro sem usuario Gestores de auditoria." });
        }

        return GestoresDatabase.RunAsync(settings, async connection =>
        {
            // Registration stops before any transaction when a sequence table needed for product
            // registration is not ready for this branch, and the message names every missing
            // table, comma-separated.
            var missing = await GestoresDatabase.MissingTablesAsync(connection, options.Branch, GestoresSequenceTables.ProductRegistrationRequired, cancellationToken);
            if (missing.Count > 0)
            {
                return new ProductRegistrationResult { Barcode = barcode, Message = $"Gestores sem seg_tabela pronta para: {string.Join(", ", missing)} na filial {options.Branch}." };
            }

            // The transaction is disposed by await using, so the early return for a null product
            // id leaves it disposed without a commit.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            // CadastroBranch may map options.Branch to a different branch for registration data,
            // and both are passed. The insert returns an id or null together with a message that
            // is reported on either outcome.
            var (productId, message) = await GestoresDatabase.InsertProductAsync(connection, transaction, options.Branch,
                GestoresDatabase.CadastroBranch(settings, options.Branch), options.Product, auditUser, options.AuditGestoresUserId, _fiscal, cancellationToken);
            if (productId is null)
            {
                return new ProductRegistrationResult { Barcode = barcode, Message = message };
            }

            // Commit happens only after the insert produced an id; nothing above commits.
            await transaction.CommitAsync(cancellationToken);
            return new ProductRegistrationResult
            {
                Success = true,
                Barcode = barcode,
                ProductId = productId,
                Message = $"Produto {productId} cadastrado no Gestores. {message}".Trim()
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Connected is true whenever the query completes. A branch code missing from cad_filial does
    /// not fail the check; it only changes the message. Any scalar that is not a string reads as
    /// null here.
    /// </summary>
    public Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken cancellationToken) =>
        GestoresDatabase.RunAsync(settings, async connection =>
        {
            var branchName = await GestoresDatabase.ScalarAsync(connection, null, "SELECT nome_fantasia FROM cad_filial WHERE cod_filial = @branch",
                cancellationToken, ("branch", settings.Branch)) as string;
            return new GestoresStatus
            {
                Connected = true,
                Database = connection.Database,
                Branch = settings.Branch,
                Message = branchName is null
                    ? $"Conectado ao Gestores, mas a filial {settings.Branch} nao esta cadastrada."
                    : $"Conectado ao Gestores: filial {settings.Branch} - {branchName}."
            };
        }, cancellationToken);

    public Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken cancellationToken) =>
        GestoresDatabase.RunAsync(settings, async connection =>
        {
            // Rows come ordered by branch code. The CNPJ, city, UF and tax regime columns may be
            // NULL and then map to null.
            await using var command = GestoresDatabase.Command(connection, null,
                "SELECT cod_filial, nome_fantasia, razao_social, cnpj, cidade, uf, regime_tributario FROM cad_filial ORDER BY cod_filial");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var branches = new List<ProductBranch>();
            while (await reader.ReadAsync(cancellationToken))
            {
                branches.Add(new ProductBranch
                {
                    Code = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    LegalName = reader.GetString(2),
                    Cnpj = reader.IsDBNull(3) ? null : reader.GetString(3),
                    City = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Uf = reader.IsDBNull(5) ? null : reader.GetString(5),
                    TaxRegime = reader.IsDBNull(6) ? null : reader.GetString(6)
                });
            }

            // The cast makes RunAsync's type argument IReadOnlyList rather than List; Task of List
            // would not convert to the declared Task of IReadOnlyList.
            return (IReadOnlyList<ProductBranch>)branches;
        }, cancellationToken);

    public Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken cancellationToken) =>
        GestoresDatabase.RunAsync(settings, async connection =>
        {
            // Brands are ordered by description, not by code.
            await using var command = GestoresDatabase.Command(connection, null, "SELECT cod_marca, descricao FROM cad_marca ORDER BY descricao");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var brands = new List<ProductBrand>();
            while (await reader.ReadAsync(cancellationToken))
            {
                brands.Add(new ProductBrand { Code = reader.GetInt32(0), Name = reader.GetString(1) });
            }

            return (IReadOnlyList<ProductBrand>)brands;
        }, cancellationToken);
}
