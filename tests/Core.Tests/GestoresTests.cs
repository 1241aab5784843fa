/*
 * Integration tests of product registration, sequence checks and import batch commits against the
 * Gestores PostgreSQL database. Each test builds its own provider through CoreServices.Build, so
 * batches kept in the data folder are never shared between tests. Barcodes are random, so runs can
 * repeat on the same database without a duplicate barcode clash. Scalar reads rows straight from
 * Gestores with Npgsql to check what CORE wrote, apart from CORE's own repositories.
 */
using System.Text;
using Core.Application.Abstractions;
using Core.Application.Imports;
using Core.Application.Products;
using Core.Domain.Imports;
using Core.Domain.Products;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Core.Tests;

// Against the Gestores database that stubs/run loads from stubs/gestores.sql.
public sealed class GestoresTests
{
    /// <summary>
    /// None, so no call here can be cancelled.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task StatusBranchesAndBrandsComeFromTheErp()
    {
        var products = CoreServices.Build().GetRequiredService<ProductRegistrationService>();

        var status = await products.ValidateGestoresAsync(Ct);
        var branches = await products.ListBranchesAsync(Ct);
        var brands = await products.ListBrandsAsync(Ct);

        Assert.True(status.Connected);
        Assert.Equal("gestores", status.Database);
        // Order and values come from the database loaded for the tests: two branches by CNPJ, and
        // the brands NESTLE and YPE.
        Assert.Equal(["11222333000181", "44555666000172"], branches.Select(branch => branch.Cnpj));
        Assert.Equal(["NESTLE", "YPE"], brands.Select(brand => brand.Name));
    }

    [Fact]
    public async Task SequencesAreReadyPerOperationalBranchAndUnknownKindsAreRefused()
    {
        var products = CoreServices.Build().GetRequiredService<ProductRegistrationService>();
        // Core:Gestores:CadastroBranch = 1 makes branch 1 the shared registration branch, so
        // checking operational branch 2 below must report shared cadastro and list its missing
        // sequence tables.
        var shared = CoreServices.Build(new Dictionary<string, string?> { ["Core:Gestores:CadastroBranch"] = "1" })
            .GetRequiredService<ProductRegistrationService>();

        var ready = await products.ValidateGestoresSequencesAsync(1, "products", Ct);
        var missing = await shared.ValidateGestoresSequencesAsync(2, "products", Ct);

        // With the default settings, branch 1 is both the cadastro and the operational branch and
        // has all its sequences.
        Assert.True(ready is { Ready: true, SharedCadastro: false, CadastroBranch: 1 });
        Assert.True(missing is { Ready: false, SharedCadastro: true, CadastroBranch: 1, OperationalBranch: 2 });
        Assert.Equal(["cad_produto", "cad_produto_barra"], missing.MissingTables);
        // Only the products kind is known here; "people" must throw instead of returning a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => products.ValidateGestoresSequencesAsync(1, "people", Ct));
    }

    [Fact]
    public async Task RegisteredProductIsFoundWithItsTaxFiguresAndItsBarcodeIsRefusedAgain()
    {
        var services = CoreServices.Build();
        var products = services.GetRequiredService<ProductRegistrationService>();
        var barcode = NewBarcode();
        var availability = new BarcodeAvailabilityRequest { Barcode = barcode, Branch = 1 };
        // The fresh barcode must be free before registration and taken after it (checked further
        // down).
        Assert.True(await products.IsBarcodeAvailableAsync(availability, Ct));

        var result = await Register(products, barcode);
        // The same barcode registered a second time must fail with "ja cadastrado".
        var again = await Register(products, barcode);

        Assert.True(result.Success, result.Message);
        Assert.False(await products.IsBarcodeAvailableAsync(availability, Ct));
        var found = await services.GetRequiredService<IGestoresProductRepository>().FindProductAsync(new() { ConnectionString = GestoresConnectionString }, barcode, Ct);
        Assert.True(found.Exists);
        Assert.Equal(result.ProductId, found.ProductId);
        // left(…,12) and left(…,17) cut the tax descriptions down to "ICMS CST 060" and
        // "PIS/COFINS CST 04". So CST "60" and "4" from Register must be stored under those tax
        // rows, the brand "nestle" must match NESTLE, and AuditUser "teste" must become
        // usuario_cadastro.
        Assert.Equal("NESTLE|ICMS CST 060|PIS/COFINS CST 04|teste", await Scalar(
            """
            SELECT m.descricao || '|' || left(i.descricao, 12) || '|' || left(p2.descricao, 17) || '|' || p.usuario_cadastro
            FROM cad_produto p JOIN cad_marca m USING (cod_marca)
            JOIN fis_tributacao i ON i.cod_tributacao = p.cod_tributacao_icms JOIN fis_tributacao p2 ON p2.cod_tributacao = p.cod_tributacao_pis_cofins
            WHERE p.cod_produto = 
            """ + result.ProductId));
        Assert.False(again.Success);
        Assert.Contains("ja cadastrado", again.Message);
    }

    [Fact]
    public async Task CommitPlanNamesEveryBlocker()
    {
        var services = CoreServices.Build();
        // The batch is left unconfirmed, and its one row has no barcode or description, which
        // raises the confirmation, error-row and no-valid-rows blockers.
        var batch = await CreateBatch(services, "products", "barcode;description;ncm\n;;04029900\n", confirm: false);
        // Staff without a Gestores user id or login, which raises the "usuario Gestores" blocker.
        var noGestoresUser = CoreServices.Staff with { GestoresUserId = null, GestoresLogin = "" };

        // The plan targets branch 2, while CreateBatch records branch 1 on the actor. The missing
        // tables expected are the same ones that branch 2 lacks in the sequence test.
        var plan = await services.GetRequiredService<ImportBatchCommitService>().BuildPlanAsync(batch.BatchId, 2, noGestoresUser, Ct);

        Assert.False(plan.CanCommit);
        Assert.Equal(["cad_produto", "cad_produto_barra"], plan.MissingSequenceTables);
        // Each fragment must appear in some blocker; the order of blockers is not checked.
        foreach (var blocker in new[] { "waiting_confirmation", "linhas com erro", "nao possui linhas validas", "difere da filial alvo 1", "usuario Gestores", "seg_tabela" })
        {
            Assert.Contains(plan.Blockers, item => item.Contains(blocker));
        }
    }

    [Fact]
    public async Task ProductsBatchIsWrittenOnceAndRowsItCannotWriteAreReported()
    {
        var services = CoreServices.Build();
        var commits = services.GetRequiredService<ImportBatchCommitService>();
        var (first, second) = (NewBarcode(), NewBarcode());
        // Three rows. The first has a brand not in Gestores and a quoted comma price "12,90"; the
        // second uses the existing brand YPE; the third repeats the first barcode. Expected: 2
        // rows written, 1 failed row naming the first barcode, and a warning about Marca Nova.
        var batch = await CreateBatch(services, "products", $"barcode;description;brand;price\n{first};Cafe 500g;Marca Nova;\"12,90\"\n{second};Sabao;YPE;3\n{first};Repetido;;1\n");

        Assert.True((await commits.BuildPlanAsync(batch.BatchId, 1, CoreServices.Staff, Ct)).CanCommit);
        var result = await commits.CommitAsync(batch.BatchId, 1, CoreServices.Staff, Ct);
        // A second commit of the same batch, now in status committed, must be blocked and write
        // nothing.
        var again = await commits.CommitAsync(batch.BatchId, 1, CoreServices.Staff, Ct);

        Assert.True(result.Success, result.Message);
        Assert.Equal(2, result.WrittenRows);
        Assert.Contains(first, Assert.Single(result.FailedRows));
        Assert.Contains(result.Warnings, warning => warning.Contains("Marca Nova"));
        Assert.Equal("committed", (await services.GetRequiredService<IImportBatchStore>().GetAsync(batch.BatchId, Ct))!.Status);
        // string_agg is ordered by description, so "Cafe 500g" comes before "Sabao". The prices
        // read back as 12.9000 and 3.0000, and usuario_cadastro is the staff login.
        Assert.Equal("Cafe 500g 12.9000 staff|Sabao 3.0000 staff", await Scalar(
            $"SELECT string_agg(p.descricao || ' ' || p.preco_venda || ' ' || p.usuario_cadastro, '|' ORDER BY p.descricao) FROM cad_produto p JOIN cad_produto_barra b USING (cod_produto) WHERE b.cod_barra IN ('{first}', '{second}')"));
        Assert.False(again.Success);
        Assert.Equal("blocked", again.Status);
    }

    [Fact]
    public async Task PackagesOfAProductThatDoesNotExistOrThatTheErpRefusesAreReported()
    {
        var services = CoreServices.Build();
        var barcode = NewBarcode();
        var product = await Register(services.GetRequiredService<ProductRegistrationService>(), barcode);
        // Three package rows. CX with factor 12 is valid; FD with factor 12345678901 is expected
        // to be refused by Gestores as item 2; the third names product code 99999999, which does
        // not exist. Only one write is expected, and failures are reported in row order.
        var batch = await CreateBatch(services, "productPackages", $"productCode;productBarcode;unit;conversionFactor\n;{barcode};CX;12\n;{barcode};FD;12345678901\n99999999;;FD;6\n");

        var result = await services.GetRequiredService<ImportBatchCommitService>().CommitAsync(batch.BatchId, 1, CoreServices.Staff, Ct);

        Assert.Equal(1, result.WrittenRows);
        Assert.Equal(2, result.FailedRows.Count);
        Assert.Contains("Item 2 do lote recusado pelo Gestores", result.FailedRows[0]);
        Assert.Contains("99999999", result.FailedRows[1]);
        // Only the CX package of the registered product is stored, with factor 12.0000.
        Assert.Equal("CX 12.0000", await Scalar($"SELECT unidade || ' ' || fator_conversao FROM cad_produto_embalagem WHERE cod_produto = {product.ProductId}"));
    }

    [Fact]
    public async Task UnreachableDatabaseNamesTheGestoresConnection()
    {
        // Port 1 on loopback, where no database is expected to listen, so the first query fails.
        // The error is expected to name the Gestores connection.
        var products = CoreServices.Build(new Dictionary<string, string?> { ["Core:Gestores:ConnectionString"] = "Host=127.0.0.1;Port=1;Username=postgres;Database=gestores" })
            .GetRequiredService<ProductRegistrationService>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => products.ListBrandsAsync(Ct));

        Assert.Contains("conexao", error.Message);
        Assert.Contains("Gestores", error.Message);
    }

    /// <summary>
    /// The same variable that Build turns into Core:Gestores:ConnectionString; it is assumed to be
    /// set by stubs/run.
    /// </summary>
    private static string GestoresConnectionString => Environment.GetEnvironmentVariable("Core__Gestores__ConnectionString")!;

    /// <summary>
    /// NextInt64's upper bound is exclusive, so the suffix has ten digits from 1000000000 to
    /// 9999999998, which makes 13 characters: 1234567890 gives "7891234567890".
    /// </summary>
    private static string NewBarcode() => "789" + Random.Shared.NextInt64(1_000_000_000L, 9_999_999_999L);

    /// <summary>
    /// Registers a fixed product on branch 1 under audit user "teste". Only the barcode varies
    /// between calls.
    /// </summary>
    private static Task<ProductRegistrationResult> Register(ProductRegistrationService products, string barcode) =>
        products.RegisterAsync(new ProductRegistrationOptions
        {
            Branch = 1,
            AuditUser = "teste",
            Product = new ProductCandidate
            {
                Barcode = barcode,
                Description = "Leite condensado 395g",
                Ncm = "04029900",
                Brand = "nestle",
                Price = 7.5m,
                Icms = new IcmsTaxInfo { CstSaida = "60" },
                PisCofins = new PisCofinsTaxInfo { CstSaidaPis = "4" }
            }
        }, Ct);

    /// <summary>
    /// Previews the CSV as the staff actor on branch 1. Unless confirm is false, it then moves the
    /// batch to waiting confirmation, which commits require; the plan test passes false to get the
    /// waiting_confirmation blocker.
    /// </summary>
    private static async Task<ImportBatchRecord> CreateBatch(IServiceProvider services, string kind, string csv, bool confirm = true)
    {
        var batches = services.GetRequiredService<ImportBatchService>();
        var actor = new ImportBatchActor { OneUserId = CoreServices.Staff.OneUserId, BranchId = 1, GestoresUserId = CoreServices.Staff.GestoresUserId, GestoresLogin = CoreServices.Staff.GestoresLogin };
        var batch = await batches.CreateCsvPreviewAsync(new MemoryStream(Encoding.UTF8.GetBytes(csv)), kind, kind + ".csv", actor, Ct);
        return confirm ? await batches.MarkWaitingConfirmationAsync(batch.BatchId, CoreServices.Staff, Ct) : batch;
    }

    /// <summary>
    /// Opens a new connection for each call and returns the first column of the first row as text,
    /// or null when there is no row.
    /// </summary>
    private static async Task<string?> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(GestoresConnectionString);
        await connection.OpenAsync(Ct);
        await using var command = new NpgsqlCommand(sql, connection);
        return (await command.ExecuteScalarAsync(Ct))?.ToString();
    }
}
