/*
 * Turns the callback from a remote legacy-database preview job into a stored import batch.
 * AcceptPreviewResultAsync first has the One client validate the job ticket. It then checks the
 * ticket and the published query contract against the callback, and any failure comes back as a
 * rejected result with a status code rather than an exception. A job that was already converted
 * returns its existing batch. Otherwise the raw rows are mapped through the query's mapping schema
 * into one of four preview shapes chosen by import kind, then counted, serialized and saved
 * together with the ticket's tenant and user fields and the query's provenance.
 */
using System.Globalization;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Migration;
using Core.Domain.Products;

namespace Core.Application.Migration;

public sealed class DatabaseImportPreviewResultService
{
    /// <summary>
    /// Web defaults give camelCase property names; the preview is passed as object, so it is
    /// serialized by its runtime type (one of the four preview records), not as an empty object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ICoreSettingsStore _settingsStore;
    private readonly IOneCoreClient _oneClient;
    private readonly IImportBatchStore _store;

    public DatabaseImportPreviewResultService(ICoreSettingsStore settingsStore, IOneCoreClient oneClient, IImportBatchStore store)
    {
        _settingsStore = settingsStore;
        _oneClient = oneClient;
        _store = store;
    }

    /// <summary>
    /// Returns a result instead of throwing for every contract problem: invalid_ticket,
    /// missing_query_contract and contract_mismatch are all Accepted = false. A successful or
    /// repeated callback yields Accepted = true plus the batch id. The unknown-kind exception from
    /// BuildPreview is the one failure that propagates.
    /// </summary>
    public async Task<DatabaseImportPreviewBatchResult> AcceptPreviewResultAsync(
        string jobTicket,
        string jobId,
        DatabaseImportPreviewJobCallbackRequest request,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        // The ticket is validated for the same capability and mode that ValidateCallbackContract
        // later re-checks on the returned validation, so the echoed values are compared as well.
        var validation = await _oneClient.ValidateJobTicketAsync(settings.One, jobTicket, new RemoteEngineJobTicketValidationRequest
        {
            JobId = jobId,
            Capability = "core.legacydb.extract.preview",
            Mode = "preview"
        }, cancellationToken);

        // A blank message from the validator is replaced by a fixed text so the caller always gets
        // a reason.
        if (!validation.Valid)
        {
            return new DatabaseImportPreviewBatchResult
            {
                Accepted = false,
                Status = "invalid_ticket",
                Message = string.IsNullOrWhiteSpace(validation.Message) ? "Ticket do job recusado pelo Garrobex One." : validation.Message
            };
        }

        // Every later step reads the query contract (mapping schema, limits, provenance), so a
        // valid ticket without one still cannot be accepted.
        var query = validation.Query;
        if (query is null)
        {
            return new DatabaseImportPreviewBatchResult
            {
                Accepted = false,
                Status = "missing_query_contract",
                Message = "O One validou o ticket, mas nao devolveu o contrato publicado da query."
            };
        }

        // All mismatches are collected and joined with spaces into one message, so a caller sees
        // every problem in a single response.
        var mismatches = ValidateCallbackContract(jobId, request, validation, query);
        if (mismatches.Count > 0)
        {
            return new DatabaseImportPreviewBatchResult
            {
                Accepted = false,
                Status = "contract_mismatch",
                Message = string.Join(" ", mismatches)
            };
        }

        var kind = ImportBatchKinds.Normalize(query.ImportType);
        // The duplicate lookup runs only after the ticket and contract checks pass, so a repeated
        // callback still needs a valid ticket. If a batch for this job id already exists, its
        // status and id are returned and nothing new is saved.
        var existing = await _store.GetByMigrationJobIdAsync(jobId, cancellationToken);
        if (existing is not null)
        {
            return new DatabaseImportPreviewBatchResult
            {
                Accepted = true,
                Status = existing.Status,
                Message = "Resultado do job ja havia sido convertido em lote de preview.",
                BatchId = existing.BatchId
            };
        }

        // Remote issues sent with the callback are merged into the preview's issue list, so they
        // count as error rows below.
        var preview = BuildPreview(kind, query.MappingSchema, request.Rows, request.Issues);
        // The counts come from the typed preview, not from request.Rows, so skipped rows and
        // remote issues are reflected.
        var (totalRows, validRows, errorRows) = CountRows(preview);
        // The batch belongs to the target group when the ticket has one, otherwise to the origin
        // group. Cross-tenant access is flagged only when both are present and differ: origin 10,
        // target 20 gives BusinessGroupId 20 and the flag true; target null gives 10 and false.
        var saved = await _store.SaveAsync(new ImportBatchCreateRequest
        {
            Kind = kind,
            Source = "database",
            FileName = BuildSourceName(query),
            BusinessGroupId = validation.TargetBusinessGroupId ?? validation.BusinessGroupId,
            OriginBusinessGroupId = validation.BusinessGroupId,
            TargetBusinessGroupId = validation.TargetBusinessGroupId ?? validation.BusinessGroupId,
            StaffCrossTenantAccess = validation.TargetBusinessGroupId is not null &&
                                     validation.BusinessGroupId is not null &&
                                     validation.TargetBusinessGroupId != validation.BusinessGroupId,
            Cnpj = validation.Cnpj,
            StoreId = validation.StoreId,
            BranchId = validation.BranchId,
            AccessMode = validation.AccessMode,
            OneUserId = validation.OneUserId,
            OneUserEmail = validation.OneUserEmail,
            GestoresUserId = validation.GestoresUserId,
            GestoresLogin = validation.GestoresLogin,
            TotalRows = totalRows,
            ValidRows = validRows,
            ErrorRows = errorRows,
            Preview = JsonSerializer.SerializeToElement(preview, JsonOptions),
            MigrationJobId = jobId,
            LegacyErpId = query.LegacyErp.LegacyErpId,
            LegacyErpVersionId = query.LegacyErp.LegacyErpVersionId,
            LegacyErpName = query.LegacyErp.Name,
            LegacyErpVersionLabel = query.LegacyErp.VersionLabel,
            QueryContractVersion = query.ContractVersion,
            QuerySetId = query.QuerySetId,
            QueryVersionId = query.QueryVersionId,
            QueryVersion = query.Version,
            QueryChecksum = query.Checksum,
            QueryPublishedAt = query.PublishedAt,
            DatabaseType = query.DatabaseType,
            ImportType = query.ImportType,
            Parameters = request.Parameters?.Clone()
        }, cancellationToken);

        // Status comes from what the store saved, so the caller sees the batch's initial state as
        // the store set it.
        return new DatabaseImportPreviewBatchResult
        {
            Accepted = true,
            Status = saved.Status,
            Message = "Resultado do job convertido em lote de preview.",
            BatchId = saved.BatchId
        };
    }

    /// <summary>
    /// Each check appends a message and none stops early, so the returned list holds every failed
    /// rule. An empty list means the callback matches the ticket and the published query.
    /// </summary>
    private static IReadOnlyList<string> ValidateCallbackContract(
        string jobId,
        DatabaseImportPreviewJobCallbackRequest request,
        RemoteEngineJobTicketValidation validation,
        MigrationQueryDetail query)
    {
        var issues = new List<string>();
        if (!string.Equals(validation.ProductCode, "CORE", StringComparison.OrdinalIgnoreCase)) issues.Add("Ticket nao pertence ao produto CORE.");
        if (!string.Equals(validation.JobId, jobId, StringComparison.OrdinalIgnoreCase)) issues.Add("Ticket nao pertence ao job informado.");
        if (!string.Equals(validation.Capability, "core.legacydb.extract.preview", StringComparison.OrdinalIgnoreCase)) issues.Add("Ticket nao permite preview de banco legado.");
        if (!string.Equals(validation.Mode, "preview", StringComparison.OrdinalIgnoreCase)) issues.Add("Ticket nao esta em modo preview.");
        // Only staff tickets that confirmed two-factor verification in One are accepted for this
        // capability.
        if (!string.Equals(validation.AccessMode, "staff", StringComparison.OrdinalIgnoreCase)) issues.Add("Ticket de preview de banco legado deve ser emitido para accessMode staff.");
        if (!validation.TwoFactorVerified) issues.Add("Ticket staff de preview de banco legado deve confirmar 2FA concluido no One.");
        if (validation.OneUserId <= 0) issues.Add("Ticket sem usuario One identificado.");
        if (string.IsNullOrWhiteSpace(validation.OneUserEmail)) issues.Add("Ticket sem e-mail do usuario One identificado.");
        // At least one target is required: a target group, an origin group or a non-blank CNPJ.
        if (validation.TargetBusinessGroupId is null && validation.BusinessGroupId is null && string.IsNullOrWhiteSpace(validation.Cnpj)) issues.Add("Ticket sem grupo empresarial ou CNPJ alvo para o lote de importacao.");
        // The `is <= 0` pattern fails only for a present non-positive value; a null id passes
        // these four checks.
        if (validation.BusinessGroupId is <= 0) issues.Add("Ticket com grupo empresarial de origem invalido.");
        if (validation.TargetBusinessGroupId is <= 0) issues.Add("Ticket com grupo empresarial alvo invalido.");
        if (validation.StoreId is <= 0) issues.Add("Ticket com loja alvo invalida.");
        if (validation.BranchId is <= 0) issues.Add("Ticket com filial alvo invalida.");
        // A ticket without ExpiresAt is treated as non-expiring; one whose expiry equals the
        // current UTC instant already counts as expired.
        if (validation.ExpiresAt.HasValue && validation.ExpiresAt.Value <= DateTimeOffset.UtcNow) issues.Add("Ticket do job esta expirado.");

        if (string.IsNullOrWhiteSpace(query.ContractVersion)) issues.Add("Query do ticket sem contractVersion.");
        if (!MigrationQueryStatuses.Executable.Contains(query.Status)) issues.Add("Query do ticket sem status publicado.");
        if (query.PublishedAt is null) issues.Add("Query do ticket sem publishedAt.");
        if (string.IsNullOrWhiteSpace(query.LegacyErp.LegacyErpId) || string.IsNullOrWhiteSpace(query.LegacyErp.LegacyErpVersionId)) issues.Add("Query do ticket sem ERP legado publicado.");
        // These comparisons tie the callback to the exact published query: set, version id,
        // version number and checksum must all match, with ids and checksum compared
        // case-insensitively.
        if (!string.Equals(request.QuerySetId, query.QuerySetId, StringComparison.OrdinalIgnoreCase)) issues.Add("querySetId do resultado difere da query publicada.");
        if (!string.Equals(request.QueryVersionId, query.QueryVersionId, StringComparison.OrdinalIgnoreCase) || request.QueryVersion != query.Version) issues.Add("Versao da query no resultado difere da versao publicada.");
        if (!string.Equals(request.QueryChecksum, query.Checksum, StringComparison.OrdinalIgnoreCase)) issues.Add("Checksum da query no resultado difere do checksum publicado.");
        if (!string.Equals(request.DatabaseType, query.DatabaseType, StringComparison.OrdinalIgnoreCase)) issues.Add("Tipo de banco do resultado difere do contrato da query.");
        if (!string.Equals(request.ImportType, query.ImportType, StringComparison.OrdinalIgnoreCase)) issues.Add("Tipo de importacao do resultado difere do contrato da query.");
        if (!MigrationDatabaseTypes.Supported.Contains(query.DatabaseType)) issues.Add($"Tipo de banco nao suportado: {query.DatabaseType}.");
        if (!MigrationImportTypes.Supported.Contains(query.ImportType)) issues.Add($"Tipo de importacao nao suportado: {query.ImportType}.");
        // The row limit is checked only when the limit itself is positive, so an invalid limit
        // yields one message, not two. With MaxRowsPreview 500, 501 rows fail and 500 pass.
        if (query.MaxRowsPreview <= 0) issues.Add("Query do ticket sem maxRowsPreview valido.");
        if (query.MaxRowsPreview > 0 && request.Rows.Count > query.MaxRowsPreview) issues.Add($"Resultado excede o limite de preview publicado ({query.MaxRowsPreview} linhas).");
        return issues;
    }

    /// <summary>
    /// Dispatches on the already-normalized kind; two kinds share BuildPeople and two share
    /// BuildFinancialTitles, differing only in the kind or direction string. Any other kind throws
    /// InvalidOperationException.
    /// </summary>
    internal static object BuildPreview(
        string kind,
        object? mappingSchema,
        IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> rows,
        IReadOnlyList<DatabaseImportPreviewJobIssue> remoteIssues)
    {
        // The field map is read once and shared by every row of the selected builder.
        var fieldMap = ReadFieldMap(mappingSchema);
        return kind switch
        {
            "products" => BuildProducts(fieldMap, rows, remoteIssues),
            "customers" => BuildPeople("customer", fieldMap, rows, remoteIssues),
            "suppliers" => BuildPeople("supplier", fieldMap, rows, remoteIssues),
            "payables" => BuildFinancialTitles("payable", fieldMap, rows, remoteIssues),
            "receivables" => BuildFinancialTitles("receivable", fieldMap, rows, remoteIssues),
            "productPackages" => BuildProductPackages(fieldMap, rows, remoteIssues),
            _ => throw new InvalidOperationException($"Tipo de importacao nao suportado: {kind}.")
        };
    }

    /// <summary>
    /// Builds a product preview. A row becomes a candidate if it has a barcode or a description,
    /// otherwise it becomes an issue.
    /// </summary>
    private static CsvImportPreview BuildProducts(
        IReadOnlyDictionary<string, string[]> fieldMap,
        IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> rows,
        IReadOnlyList<DatabaseImportPreviewJobIssue> remoteIssues)
    {
        var products = new List<ProductCandidate>();
        var issues = ToCsvIssues(remoteIssues);
        // Row numbers start at 2 for the first row, since the counter begins at 1 and is
        // incremented before use; remote issues keep their own row numbers.
        var rowNumber = 1;
        foreach (var row in rows.Select(NormalizeRow))
        {
            rowNumber++;
            // Value tries the mapped source columns first, then these names in order, so a row
            // with both "ean" and "codigo" takes "ean".
            var barcode = Value(row, fieldMap, "barcode", "ean", "codigobarra", "codbarra", "codigo", "codinterno");
            var description = Value(row, fieldMap, "description", "descricao", "descproduto", "produto", "nome");
            if (string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(description))
            {
                issues.Add(new CsvImportIssue(rowNumber, "produto", "Linha sem codigo de barras e sem descricao."));
                continue;
            }

            // The lookup query is the barcode when present, else the description. Unit falls back
            // to "UN" when empty, and unparseable prices or quantities become 0.
            products.Add(new ProductCandidate
            {
                Query = string.IsNullOrWhiteSpace(barcode) ? description : barcode,
                Barcode = barcode,
                Description = description,
                Ncm = Value(row, fieldMap, "ncm"),
                Cest = Value(row, fieldMap, "cest"),
                Unit = EmptyTo(Value(row, fieldMap, "unit", "un", "unidade", "unidademedida"), "UN"),
                Brand = Value(row, fieldMap, "brand", "marca", "fabricante"),
                Setor = Value(row, fieldMap, "setor", "grupo", "departamento"),
                Categoria = Value(row, fieldMap, "categoria", "subgrupo"),
                Price = ParseDecimal(Value(row, fieldMap, "price", "preco", "precovenda", "valor")),
                PurchasePrice = ParseDecimal(Value(row, fieldMap, "purchasePrice", "precocompra", "compra", "pcompra")),
                CostPrice = ParseDecimal(Value(row, fieldMap, "costPrice", "custo", "precocusto", "custocompra")),
                StockQuantity = ParseDecimal(Value(row, fieldMap, "stockQuantity", "estoque", "saldo", "quantidade", "qtde")),
                StockLocation = Value(row, fieldMap, "stockLocation", "deposito", "localestoque", "local", "almoxarifado"),
                Source = "Banco legado"
            });
        }

        // The total is candidates plus all issues, remote ones included. For example, 10 rows with
        // 1 skipped and 2 remote issues give 9 products, 3 issues and a total of 12.
        return new CsvImportPreview(products.Count + issues.Count, products, issues);
    }

    /// <summary>
    /// Shared by customers and suppliers; kind is copied onto each candidate and onto the preview.
    /// </summary>
    private static PersonCsvImportPreview BuildPeople(
        string kind,
        IReadOnlyDictionary<string, string[]> fieldMap,
        IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> rows,
        IReadOnlyList<DatabaseImportPreviewJobIssue> remoteIssues)
    {
        var people = new List<PersonImportCandidate>();
        var issues = ToCsvIssues(remoteIssues);
        var rowNumber = 1;
        foreach (var row in rows.Select(NormalizeRow))
        {
            rowNumber++;
            var name = Value(row, fieldMap, "name", "nome", "razaosocial", "cliente", "fornecedor", "fantasia");
            // The document keeps digits only, so a formatted CNPJ with dots, slash and dash
            // becomes a plain digit string. The blank test below runs after this stripping.
            var document = OnlyDigits(Value(row, fieldMap, "document", "cnpj", "cpf", "documento", "cnpjcpf", "cpfcnpj"));
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(document))
            {
                issues.Add(new CsvImportIssue(rowNumber, "pessoa", "Linha sem nome e sem documento."));
                continue;
            }

            people.Add(new PersonImportCandidate
            {
                Kind = kind,
                ExternalCode = Value(row, fieldMap, "externalCode", "codigo", "codpessoa", "codcliente", "codfornecedor"),
                Name = name,
                Document = document,
                StateRegistration = Value(row, fieldMap, "stateRegistration", "ie", "inscricaoestadual", "rg"),
                Email = Value(row, fieldMap, "email"),
                Phone = Value(row, fieldMap, "phone", "telefone", "fone", "celular"),
                Street = Value(row, fieldMap, "street", "endereco", "logradouro", "rua"),
                Number = Value(row, fieldMap, "number", "numero", "num"),
                District = Value(row, fieldMap, "district", "bairro"),
                City = Value(row, fieldMap, "city", "cidade", "municipio"),
                Uf = Value(row, fieldMap, "uf", "estado"),
                ZipCode = OnlyDigits(Value(row, fieldMap, "zipCode", "cep"))
            });
        }

        // Same total rule as products: candidates plus local and remote issues.
        return new PersonCsvImportPreview(kind, people.Count + issues.Count, people, issues);
    }

    /// <summary>
    /// Shared by payables and receivables; direction is stored on each title.
    /// </summary>
    private static FinancialCsvImportPreview BuildFinancialTitles(
        string direction,
        IReadOnlyDictionary<string, string[]> fieldMap,
        IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> rows,
        IReadOnlyList<DatabaseImportPreviewJobIssue> remoteIssues)
    {
        var titles = new List<FinancialTitleImportCandidate>();
        var issues = ToCsvIssues(remoteIssues);
        var rowNumber = 1;
        foreach (var row in rows.Select(NormalizeRow))
        {
            rowNumber++;
            var documentNumber = Value(row, fieldMap, "documentNumber", "documento", "numero", "titulo", "duplicata", "nota");
            // ParseDecimal returns 0 for empty or unparseable text, so a missing or unreadable
            // amount falls into the amount <= 0 rejection just like a zero or negative one.
            var amount = ParseDecimal(Value(row, fieldMap, "amount", "valor", "valorliquido", "total"));
            if (string.IsNullOrWhiteSpace(documentNumber) || amount <= 0)
            {
                issues.Add(new CsvImportIssue(rowNumber, "titulo", "Linha sem numero de documento ou valor valido."));
                continue;
            }

            titles.Add(new FinancialTitleImportCandidate
            {
                Direction = direction,
                DocumentNumber = documentNumber,
                PersonName = Value(row, fieldMap, "personName", "nome", "cliente", "fornecedor", "pessoa", "razaosocial"),
                PersonDocument = OnlyDigits(Value(row, fieldMap, "personDocument", "cnpj", "cpf", "documentopessoa", "cnpjcpf", "cpfcnpj")),
                IssueDate = ParseDate(Value(row, fieldMap, "issueDate", "emissao", "dataemissao", "dt_emissao")),
                DueDate = ParseDate(Value(row, fieldMap, "dueDate", "vencimento", "datavencimento", "dt_vencimento")),
                Amount = amount,
                Installment = Value(row, fieldMap, "installment", "parcela"),
                CostCenter = Value(row, fieldMap, "costCenter", "centrocusto", "custo"),
                Notes = Value(row, fieldMap, "notes", "observacao", "historico", "descricao")
            });
        }

        return new FinancialCsvImportPreview(direction, titles.Count + issues.Count, titles, issues);
    }

    /// <summary>
    /// Builds unit-of-measure packages. A row needs a product code or barcode and also a unit with
    /// a positive conversion factor.
    /// </summary>
    private static ProductPackageCsvImportPreview BuildProductPackages(
        IReadOnlyDictionary<string, string[]> fieldMap,
        IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> rows,
        IReadOnlyList<DatabaseImportPreviewJobIssue> remoteIssues)
    {
        var packages = new List<ProductPackageImportCandidate>();
        var issues = ToCsvIssues(remoteIssues);
        var rowNumber = 1;
        foreach (var row in rows.Select(NormalizeRow))
        {
            rowNumber++;
            var productCode = Value(row, fieldMap, "productCode", "codigoproduto", "codproduto", "produto", "codigo");
            var productBarcode = Value(row, fieldMap, "productBarcode", "eanproduto", "codigobarra", "codbarra");
            var unit = Value(row, fieldMap, "unit", "unidade", "un", "unidademedida");
            var conversionFactor = ParseDecimal(Value(row, fieldMap, "conversionFactor", "fator", "quantidade", "qtd", "conversao"));
            // The checks run in order and each one skips the row, so a row failing both gets only
            // the product-identity issue.
            if (string.IsNullOrWhiteSpace(productCode) && string.IsNullOrWhiteSpace(productBarcode))
            {
                issues.Add(new CsvImportIssue(rowNumber, "produto", "Linha sem codigo do produto e sem codigo de barras."));
                continue;
            }
            if (string.IsNullOrWhiteSpace(unit) || conversionFactor <= 0)
            {
                issues.Add(new CsvImportIssue(rowNumber, "unidade", "Linha sem unidade ou fator de conversao valido."));
                continue;
            }

            packages.Add(new ProductPackageImportCandidate
            {
                ProductCode = productCode,
                ProductBarcode = productBarcode,
                Unit = unit,
                ConversionFactor = conversionFactor,
                PackageBarcode = Value(row, fieldMap, "packageBarcode", "eanembalagem", "codigobarraembalagem", "barraembalagem"),
                Price = ParseDecimal(Value(row, fieldMap, "price", "preco", "precovenda", "valor"))
            });
        }

        return new ProductPackageCsvImportPreview(packages.Count + issues.Count, packages, issues);
    }

    /// <summary>
    /// Maps each preview type to total, valid (candidate count) and error (issue count). Any other
    /// object yields zeros.
    /// </summary>
    internal static (int TotalRows, int ValidRows, int ErrorRows) CountRows(object preview) => preview switch
    {
        CsvImportPreview p => (p.TotalRows, p.Products.Count, p.Issues.Count),
        PersonCsvImportPreview p => (p.TotalRows, p.People.Count, p.Issues.Count),
        FinancialCsvImportPreview p => (p.TotalRows, p.Titles.Count, p.Issues.Count),
        ProductPackageCsvImportPreview p => (p.TotalRows, p.Packages.Count, p.Issues.Count),
        _ => (0, 0, 0)
    };

    /// <summary>
    /// Returns a new mutable list so each builder can append its own row issues after the remote
    /// ones.
    /// </summary>
    private static List<CsvImportIssue> ToCsvIssues(IReadOnlyList<DatabaseImportPreviewJobIssue> issues) =>
        issues.Select(issue => new CsvImportIssue(issue.RowNumber, issue.Field, issue.Message)).ToList();

    /// <summary>
    /// Builds a case-insensitive map from normalized target field names to normalized source column
    /// names. Anything other than a JSON object, including null, yields an empty map, so Value
    /// falls back to its built-in names.
    /// </summary>
    private static IReadOnlyDictionary<string, string[]> ReadFieldMap(object? mappingSchema)
    {
        if (mappingSchema is not JsonElement { ValueKind: JsonValueKind.Object } schema)
        {
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }

        // Uses a nested "fields" object if present, else a nested "fieldMap" object, else treats
        // the schema root itself as the map.
        var fields = TryGetObject(schema, "fields") ?? TryGetObject(schema, "fieldMap") ?? schema;
        var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in fields.EnumerateObject())
        {
            var aliases = ReadAliases(property.Value);
            if (aliases.Length > 0)
            {
                // Keys and aliases go through the same Normalize as row keys, so they match. Two
                // properties that normalize alike (e.g. "Bar_Code" and "barcode") collapse into
                // one entry, and the later one wins.
                map[Normalize(property.Name)] = aliases.Select(Normalize).ToArray();
            }
        }

        return map;
    }

    private static JsonElement? TryGetObject(JsonElement source, string propertyName)
    {
        return source.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;
    }

    /// <summary>
    /// Accepts four shapes: a string, an array of strings, an object with a string "source", or an
    /// object with an "aliases" array. When "source" is a string, "aliases" is ignored.
    /// </summary>
    private static string[] ReadAliases(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => [value.GetString() ?? string.Empty],
            JsonValueKind.Array => value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? string.Empty).Where(text => !string.IsNullOrWhiteSpace(text)).ToArray(),
            JsonValueKind.Object when value.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String => [source.GetString() ?? string.Empty],
            JsonValueKind.Object when value.TryGetProperty("aliases", out var aliases) && aliases.ValueKind == JsonValueKind.Array => aliases.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? string.Empty).Where(text => !string.IsNullOrWhiteSpace(text)).ToArray(),
            _ => []
        };
    }

    /// <summary>
    /// Row keys are normalized the same way as field names. Because ToDictionary throws on
    /// duplicate keys, two columns that normalize alike, such as "COD_BARRA" and "codbarra", make
    /// the row throw ArgumentException.
    /// </summary>
    private static Dictionary<string, string> NormalizeRow(IReadOnlyDictionary<string, JsonElement> row) =>
        row.ToDictionary(pair => Normalize(pair.Key), pair => JsonToString(pair.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup order: the mapped aliases for the field first, then the field name itself, then the
    /// fallbacks. The first non-blank value wins and is trimmed; if nothing is found the result is
    /// an empty string, never null.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> row, IReadOnlyDictionary<string, string[]> fieldMap, string field, params string[] fallbacks)
    {
        if (fieldMap.TryGetValue(Normalize(field), out var sourceAliases))
        {
            foreach (var alias in sourceAliases)
            {
                if (row.TryGetValue(alias, out var mapped) && !string.IsNullOrWhiteSpace(mapped))
                {
                    return mapped.Trim();
                }
            }
        }

        // The field name is tried before the fallbacks, so a "price" column beats "preco"; all
        // candidates are normalized, e.g. "purchasePrice" becomes "purchaseprice".
        foreach (var alias in new[] { field }.Concat(fallbacks).Select(Normalize))
        {
            if (row.TryGetValue(alias, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Turns each JSON cell into text. Booleans become "true"/"false", null becomes empty, and
    /// objects or arrays keep their raw JSON. A number like 12.5 becomes "12,5", which
    /// NormalizeDecimalSeparators turns back into 12.5.
    /// </summary>
    private static string JsonToString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText().Replace('.', ','), // a JSON number's point is decimal, never a thousands separator
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => value.GetRawText()
    };

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly: "Cod_Barra" becomes "codbarra".
    /// Accented letters are kept as they are, so "descrição" and "descricao" are different keys.
    /// </summary>
    private static string Normalize(string value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    private static string EmptyTo(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
    /// <summary>
    /// Null-tolerant; returns an empty string when there are no digits.
    /// </summary>
    private static string OnlyDigits(string value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Tries three parses in turn and returns 0 when all fail, so callers cannot tell a real zero
    /// from unreadable text. Trace: "R$ 1.234,56" is cleaned to "1.234,56", normalized to "1234.56"
    /// and parsed as 1234.56 on the first attempt.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        var cleaned = CleanDecimal(value);
        // Empty or whitespace-only input short-circuits to 0.
        if (string.IsNullOrWhiteSpace(cleaned)) return 0;
        if (decimal.TryParse(NormalizeDecimalSeparators(cleaned), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedInvariant)) return parsedInvariant;
        // The later attempts run on the cleaned text without separator rewriting, first with
        // invariant rules and then with pt-BR rules, where '.' groups thousands and ',' marks
        // decimals.
        if (decimal.TryParse(cleaned, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return decimal.TryParse(cleaned, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.GetCultureInfo("pt-BR"), out var ptBr) ? ptBr : 0;
    }

    /// <summary>
    /// Strips a leading or trailing "R$" in any case and plain spaces; other whitespace is left for
    /// the NumberStyles flags to handle.
    /// </summary>
    private static string CleanDecimal(string value) => (value ?? string.Empty).Trim().Replace("R$", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(" ", string.Empty);

    /// <summary>
    /// Rewrites the text so '.' is the only decimal point. When both separators occur, the
    /// rightmost one is the decimal: "1.234,56" becomes "1234.56" and "1,234.56" becomes "1234.56".
    /// </summary>
    private static string NormalizeDecimalSeparators(string value)
    {
        if (value.Contains(',') && value.Contains('.'))
        {
            var lastDecimalSeparator = value.LastIndexOf(',') > value.LastIndexOf('.') ? ',' : '.';
            return lastDecimalSeparator == ','
                ? value.Replace(".", string.Empty).Replace(',', '.')
                : value.Replace(",", string.Empty);
        }

        // A comma alone is taken as decimal: "1,5" becomes "1.5" and "1.000,5" becomes "1000.5".
        if (value.Contains(','))
        {
            return value.Replace(".", string.Empty).Replace(',', '.');
        }

        if (value.Contains('.'))
        {
            // With only dots, the digits after the last dot decide. A single dot with 1, 2 or 4
            // digits stays a decimal ("12.5", "9.99", "1.2345").
            var separatorCount = value.Count(c => c == '.');
            var digitsAfterSeparator = value.Length - value.LastIndexOf('.') - 1;
            var looksLikePriceTwoDecimals = separatorCount == 1 && digitsAfterSeparator is 1 or 2 or 4;
            if (looksLikePriceTwoDecimals)
            {
                return value;
            }

            // Exactly three digits after the last dot are read as thousands grouping, so "1.234"
            // becomes 1234 and "1.234.567" becomes 1234567. This means "12.345" is read as 12345,
            // not 12.345.
            if (digitsAfterSeparator == 3)
            {
                return value.Replace(".", string.Empty);
            }
        }

        // Other dot patterns, such as five or more decimals ("0.12345"), pass through unchanged
        // for the invariant parse.
        return value;
    }

    /// <summary>
    /// pt-BR is tried first, so day-first text like "03/04" with a year is read as the 3rd day of
    /// the 4th month; the invariant culture is used only when pt-BR fails. Unparseable or empty
    /// text gives null.
    /// </summary>
    private static DateOnly? ParseDate(string value) =>
        DateOnly.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out var ptBr) ? ptBr :
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant) ? invariant : null;

    /// <summary>
    /// Builds the batch's display name from ERP name (or code when the name is blank), version
    /// label (or the query version number) and database type: an empty name with code "ERPX", an
    /// empty label and version 3 give "ERPX / 3 / " followed by the database type.
    /// </summary>
    private static string BuildSourceName(MigrationQueryDetail query)
    {
        var erpName = string.IsNullOrWhiteSpace(query.LegacyErp.Name) ? query.LegacyErp.Code : query.LegacyErp.Name;
        var version = string.IsNullOrWhiteSpace(query.LegacyErp.VersionLabel) ? query.Version.ToString(CultureInfo.InvariantCulture) : query.LegacyErp.VersionLabel;
        return $"{erpName} / {version} / {query.DatabaseType}";
    }
}
