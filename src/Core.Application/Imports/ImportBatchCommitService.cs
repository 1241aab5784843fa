/*
 * Decides whether a stored import batch may be written to Gestores and, if it may, hands it to the
 * matching writer and records the outcome on the batch. BuildPlanAsync loads the batch and core
 * settings, resolves the operational branch and checks sequence tables, batch status, row counts
 * and the Gestores user. It gathers blockers, warnings and planned actions into a plan whose
 * CanCommit is true only when no blocker was added. CommitAsync builds that plan first, records a
 * blocked plan as a blocked attempt, and otherwise dispatches by batch kind to
 * IGestoresImportRepository and stores the writer's result through IImportBatchStore. The service
 * keeps no mutable state, and every call reads the batch and settings again.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.Csv;
using Core.Domain.Gestores;
using Core.Domain.Imports;
using Core.Domain.Settings;

namespace Core.Application.Imports;

public sealed class ImportBatchCommitService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase, so preview JSON
    /// binds to CsvImportPreview in AddProductInitialStockWarning.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ICoreSettingsStore _settingsStore;
    private readonly IGestoresSequenceService _sequences;
    private readonly IGestoresImportRepository _gestoresImport;
    private readonly IImportBatchStore _store;

    public ImportBatchCommitService(
        ICoreSettingsStore settingsStore,
        IGestoresSequenceService sequences,
        IGestoresImportRepository gestoresImport,
        IImportBatchStore store)
    {
        _settingsStore = settingsStore;
        _sequences = sequences;
        _gestoresImport = gestoresImport;
        _store = store;
    }

    /// <summary>
    /// Unlike BuildPlanAsync, this needs a non-null actor, because its user ids and email go into
    /// every audit record written below.
    /// </summary>
    public async Task<ImportBatchCommitResult> CommitAsync(
        string batchId,
        int branch,
        CoreWriteUser actor,
        CancellationToken cancellationToken)
    {
        // Passing the actor makes AddAuditIssues check the actor's own Gestores link rather than
        // the one stored on the batch.
        var plan = await BuildPlanAsync(batchId, branch, actor, cancellationToken);
        if (!plan.CanCommit)
        {
            // The attempt is stored before returning, so the batch keeps the joined blocker texts
            // even though nothing was written.
            await RecordBlockedAttemptAsync(batchId, actor, plan, cancellationToken);
            return new ImportBatchCommitResult
            {
                Success = false,
                BatchId = batchId,
                Status = "blocked",
                Message = "Lote bloqueado pelas validacoes do plano de commit.",
                Plan = plan,
                Warnings = plan.Warnings
            };
        }

        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        // The batch is read again for the writer. The plan was built from the earlier read inside
        // BuildPlanAsync.
        var batch = await _store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");

        if (batch.Kind is "customers" or "suppliers" or "payables" or "receivables")
        {
            throw new InvalidOperationException("O CORE nao importa mais pessoas ou financeiro.");
        }

        ImportBatchCommitResult result;
        // The writer gets the Gestores settings, the batch and the approved plan. Its result is
        // written onto the batch before it is returned, so success and failure both leave an audit
        // entry.
        if (string.Equals(batch.Kind, "products", StringComparison.OrdinalIgnoreCase))
        {
            result = await _gestoresImport.CommitProductsAsync(settings.Gestores, batch, plan, cancellationToken);
            await UpdateBatchAfterWriterAsync(batchId, result, actor, plan, cancellationToken);
            return result;
        }
        if (string.Equals(batch.Kind, "customers", StringComparison.OrdinalIgnoreCase)
            || string.Equals(batch.Kind, "suppliers", StringComparison.OrdinalIgnoreCase))
        {
            result = await _gestoresImport.CommitPeopleAsync(settings.Gestores, batch, plan, cancellationToken);
            await UpdateBatchAfterWriterAsync(batchId, result, actor, plan, cancellationToken);
            return result;
        }
        if (string.Equals(batch.Kind, "payables", StringComparison.OrdinalIgnoreCase)
            || string.Equals(batch.Kind, "receivables", StringComparison.OrdinalIgnoreCase))
        {
            result = await _gestoresImport.CommitFinancialTitlesAsync(settings.Gestores, batch, plan, cancellationToken);
            await UpdateBatchAfterWriterAsync(batchId, result, actor, plan, cancellationToken);
            return result;
        }
        // Package batches follow the same write-then-record sequence as products.
        if (string.Equals(batch.Kind, "productPackages", StringComparison.OrdinalIgnoreCase))
        {
            result = await _gestoresImport.CommitProductPackagesAsync(settings.Gestores, batch, plan, cancellationToken);
            await UpdateBatchAfterWriterAsync(batchId, result, actor, plan, cancellationToken);
            return result;
        }

        // An approved kind with no writer branch ends here. Nothing is written to Gestores and the
        // batch record is left unchanged.
        return new ImportBatchCommitResult
        {
            Success = false,
            BatchId = batchId,
            Status = "writer_pending",
            Message = "Plano aprovado, mas a gravacao efetiva deste tipo ainda nao foi habilitada no CORE.",
            Plan = plan,
            Warnings = plan.Warnings
        };
    }

    /// <summary>
    /// Planning without an actor, so AddAuditIssues and ResolveAudit fall back to the Gestores user
    /// stored on the batch.
    /// </summary>
    public async Task<ImportBatchCommitPlan> BuildPlanAsync(
        string batchId,
        int branch,
        CancellationToken cancellationToken)
    {
        return await BuildPlanAsync(batchId, branch, null, cancellationToken);
    }

    public async Task<ImportBatchCommitPlan> BuildPlanAsync(
        string batchId,
        int branch,
        CoreWriteUser? actor,
        CancellationToken cancellationToken)
    {
        var batch = await _store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");

        if (batch.Kind is "customers" or "suppliers" or "payables" or "receivables")
        {
            throw new InvalidOperationException("O CORE nao importa mais pessoas ou financeiro.");
        }

        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        // A branch of 0 means use the configured Gestores branch. For example, 0 with a configured
        // 3 gives 3, and 5 stays 5. A value of -2 stays -2 and triggers both blockers below.
        var operationalBranch = branch == 0 ? settings.Gestores.Branch : branch;
        var blockers = new List<string>();
        var warnings = new List<string>();
        var actions = new List<ImportBatchCommitAction>();

        if (branch < 0)
        {
            blockers.Add("Filial operacional invalida para gravacao no Gestores.");
        }

        if (operationalBranch <= 0)
        {
            blockers.Add("Filial operacional nao configurada para gravacao no Gestores.");
        }

        // Checked only when the batch names a target branch and the operational branch is
        // positive. A batch for branch 2 planned on branch 3 is blocked.
        if (batch.BranchId.HasValue && operationalBranch > 0 && batch.BranchId.Value != operationalBranch)
        {
            blockers.Add($"Filial operacional {operationalBranch} difere da filial alvo {batch.BranchId.Value} registrada no lote.");
        }

        var sequenceTables = GestoresSequenceTables.ForImportKind(batch.Kind);
        // When no tables are mapped or the branch is not positive, a local status with empty table
        // lists is built, so ValidateSequencesAsync is never called with an unusable branch.
        var sequenceStatus = sequenceTables.Count == 0 || operationalBranch <= 0
            ? new GestoresSequenceStatus(
                operationalBranch,
                settings.Gestores.CadastroBranch,
                false,
                false,
                [],
                [])
            : await _sequences.ValidateSequencesAsync(
                settings.Gestores,
                operationalBranch,
                sequenceTables,
                cancellationToken);

        // Only a batch in waiting_confirmation, compared case-insensitively, can be committed. The
        // other checks still run, so the plan lists every problem at once.
        if (!string.Equals(batch.Status, "waiting_confirmation", StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("O lote precisa estar em waiting_confirmation antes de qualquer gravacao no Gestores.");
        }

        if (batch.ErrorRows > 0)
        {
            blockers.Add("O lote contem linhas com erro; corrija ou remova essas linhas antes de confirmar.");
        }

        if (batch.ValidRows <= 0)
        {
            blockers.Add("O lote nao possui linhas validas para gravacao.");
        }

        // An unmapped kind produces its own blocker and skips the readiness check, since there are
        // no tables to report as missing.
        if (sequenceTables.Count == 0)
        {
            blockers.Add($"Tipo de importacao sem mapeamento de sequencias: {batch.Kind}.");
        }
        else if (!sequenceStatus.Ready)
        {
            blockers.Add($"Gestores sem seg_tabela pronta para: {string.Join(", ", sequenceStatus.MissingTables)}.");
        }

        // Kind-specific actions and warnings are added after the generic checks. An unknown kind
        // adds a further blocker here.
        await AddKindActionsAsync(batch, actions, blockers, warnings, cancellationToken);
        AddAuditIssues(batch, actor, blockers, warnings);

        var audit = ResolveAudit(batch, actor);

        // CanCommit depends only on the blocker count. The branch fields come from the sequence
        // status rather than the local operationalBranch.
        return new ImportBatchCommitPlan
        {
            BatchId = batch.BatchId,
            Kind = batch.Kind,
            Source = batch.Source,
            Status = batch.Status,
            CanCommit = blockers.Count == 0,
            TotalRows = batch.TotalRows,
            ValidRows = batch.ValidRows,
            ErrorRows = batch.ErrorRows,
            OperationalBranch = sequenceStatus.OperationalBranch,
            CadastroBranch = sequenceStatus.CadastroBranch,
            SharedCadastro = sequenceStatus.SharedCadastro,
            GestoresLogin = audit.GestoresLogin,
            AuditUser = audit.AuditUser,
            RequiredSequenceTables = sequenceStatus.RequiredTables,
            MissingSequenceTables = sequenceStatus.MissingTables,
            Blockers = blockers,
            Warnings = warnings,
            Actions = actions
        };
    }

    /// <summary>
    /// The switch matches Kind exactly and case-sensitively. Any value not listed falls to the
    /// default blocker.
    /// </summary>
    private async Task AddKindActionsAsync(
        ImportBatchRecord batch,
        List<ImportBatchCommitAction> actions,
        List<string> blockers,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        switch (batch.Kind)
        {
            // Products get two actions, both sized by ValidRows, plus up to three warnings about
            // MixFiscal, initial stock and fiscal review.
            case "products":
                actions.Add(new ImportBatchCommitAction
                {
                    Code = "products.import",
                    Description = "Importar produtos sem consulta automatica MixFiscal.",
                    AffectedRows = batch.ValidRows
                });
                actions.Add(new ImportBatchCommitAction
                {
                    Code = "products.fiscal-review.queue",
                    Description = "Disponibilizar revisao fiscal manual posterior para os produtos importados.",
                    AffectedRows = batch.ValidRows
                });
                warnings.Add("Produtos nao serao validados item a item na MixFiscal durante a importacao.");
                AddProductInitialStockWarning(batch, warnings);
                await AddProductFiscalWarningAsync(batch, warnings, cancellationToken);
                break;
            case "customers":
                actions.Add(BuildGenericAction("customers.import", "Importar cadastros de clientes.", batch.ValidRows));
                break;
            case "suppliers":
                actions.Add(BuildGenericAction("suppliers.import", "Importar cadastros de fornecedores.", batch.ValidRows));
                break;
            case "payables":
                actions.Add(BuildGenericAction("payables.import", "Importar contas a pagar.", batch.ValidRows));
                break;
            case "receivables":
                actions.Add(BuildGenericAction("receivables.import", "Importar contas a receber.", batch.ValidRows));
                break;
            case "productPackages":
                actions.Add(BuildGenericAction("product-packages.import", "Importar multiplas unidades/embalagens de produtos.", batch.ValidRows));
                break;
            default:
                blockers.Add($"Tipo de importacao nao suportado: {batch.Kind}.");
                break;
        }
    }

    /// <summary>
    /// Adds the warning only when at least one previewed product is counted as fiscally pending.
    /// </summary>
    private async Task AddProductFiscalWarningAsync(
        ImportBatchRecord batch,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var pendingCount = CountProductFiscalPendingRows(batch);
        if (pendingCount > 0)
        {
            warnings.Add($"{pendingCount} produto(s) ficarao pendentes para revisao fiscal manual depois do commit.");
        }
    }

    /// <summary>
    /// Reads the raw preview JSON instead of deserializing it. A product counts as pending when ncm
    /// or cest is absent, blank or not a JSON string. For example, with three products, one lacking
    /// cest and one whose ncm is a number, the count is 2.
    /// </summary>
    private static int CountProductFiscalPendingRows(ImportBatchRecord batch)
    {
        try
        {
            // A preview without a products array gives 0.
            if (!batch.Preview.TryGetProperty("products", out var products)
                || products.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            return products.EnumerateArray()
                .Count(product =>
                    string.IsNullOrWhiteSpace(ReadString(product, "ncm"))
                    || string.IsNullOrWhiteSpace(ReadString(product, "cest")));
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Missing properties, non-string values and JSON null all read as an empty string, so callers
    /// only need a blank check.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Deserializes the whole preview and counts products whose StockQuantity is non-zero, negative
    /// quantities included.
    /// </summary>
    private static void AddProductInitialStockWarning(
        ImportBatchRecord batch,
        List<string> warnings)
    {
        try
        {
            var preview = JsonSerializer.Deserialize<CsvImportPreview>(batch.Preview, JsonOptions);
            var productCount = preview?.Products.Count(product => product.StockQuantity != 0m) ?? 0;
            if (productCount > 0)
            {
                warnings.Add($"{productCount} produto(s) possuem estoque inicial no preview; o commit nao aplica saldo direto em est_estoque. Use etapa propria de movimentacao auditada.");
            }
        }
        catch (JsonException)
        {
            warnings.Add("Nao foi possivel validar estoque inicial do preview de produtos.");
        }
    }

    private static ImportBatchCommitAction BuildGenericAction(string code, string description, int affectedRows)
    {
        return new ImportBatchCommitAction
        {
            Code = code,
            Description = description,
            AffectedRows = affectedRows
        };
    }

    /// <summary>
    /// Maps the writer's result to a batch status: success gives committed and anything else gives
    /// failed.
    /// </summary>
    private async Task UpdateBatchAfterWriterAsync(
        string batchId,
        ImportBatchCommitResult result,
        CoreWriteUser actor,
        ImportBatchCommitPlan plan,
        CancellationToken cancellationToken)
    {
        var batchStatus = result.Success ? "committed" : "failed";
        if (string.IsNullOrWhiteSpace(batchStatus))
        {
            return;
        }

        // The writer's own Status wins when present. With Status and Message both blank on a
        // failed result, the record gets failed for both statuses and for the message.
        var status = string.IsNullOrWhiteSpace(result.Status)
            ? batchStatus
            : result.Status;
        await _store.UpdateCommitAsync(
            batchId,
            new ImportBatchCommitAudit
            {
                Status = status,
                BatchStatus = batchStatus,
                Message = string.IsNullOrWhiteSpace(result.Message) ? status : result.Message,
                CommittedAt = DateTimeOffset.UtcNow,
                OneUserId = actor.OneUserId,
                OneUserEmail = actor.Email,
                GestoresUserId = actor.GestoresUserId,
                GestoresLogin = plan.GestoresLogin,
                AuditUser = plan.AuditUser,
                OperationalBranch = plan.OperationalBranch,
                CadastroBranch = plan.CadastroBranch
            },
            cancellationToken);
    }

    private async Task RecordBlockedAttemptAsync(
        string batchId,
        CoreWriteUser actor,
        ImportBatchCommitPlan plan,
        CancellationToken cancellationToken)
    {
        // Blockers are joined with single spaces into one message, and a fixed text is used when
        // the list is empty.
        var message = plan.Blockers.Count == 0
            ? "Lote bloqueado pelas validacoes do plano de commit."
            : string.Join(" ", plan.Blockers);
        await _store.UpdateCommitAsync(
            batchId,
            new ImportBatchCommitAudit
            {
                Status = "blocked",
                BatchStatus = plan.Status,
                Message = message,
                CommittedAt = DateTimeOffset.UtcNow,
                OneUserId = actor.OneUserId,
                OneUserEmail = actor.Email,
                GestoresUserId = actor.GestoresUserId,
                GestoresLogin = plan.GestoresLogin,
                AuditUser = plan.AuditUser,
                OperationalBranch = plan.OperationalBranch,
                CadastroBranch = plan.CadastroBranch
            },
            cancellationToken);
    }

    /// <summary>
    /// With an actor, the actor needs a Gestores login or user id. Without one, the batch's stored
    /// login or id is checked instead. Only one of the two checks can apply.
    /// </summary>
    private static void AddAuditIssues(
        ImportBatchRecord batch,
        CoreWriteUser? actor,
        List<string> blockers,
        List<string> warnings)
    {
        if (actor is not null && string.IsNullOrWhiteSpace(actor.GestoresLogin) && !actor.GestoresUserId.HasValue)
        {
            blockers.Add("Usuario autenticado no One nao possui usuario Gestores resolvido; a gravacao no Gestores deve ser bloqueada.");
        }
        else if (actor is null && string.IsNullOrWhiteSpace(batch.GestoresLogin) && !batch.GestoresUserId.HasValue)
        {
            blockers.Add("O lote nao possui usuario Gestores resolvido; informe um usuario One com vinculo Gestores antes de aplicar.");
        }

        // A database-sourced batch without a query checksum only raises a warning and does not
        // block.
        if (string.Equals(batch.Source, "database", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(batch.QueryChecksum))
        {
            warnings.Add("Lote de banco sem checksum de query; conferir contrato do One antes de aplicar.");
        }
    }

    /// <summary>
    /// Precedence is actor login, then batch login, then actor user id, then batch user id. A login
    /// always beats an id, so an actor with id 7 and a batch login op1 resolve to op1.
    /// </summary>
    private static CommitAudit ResolveAudit(ImportBatchRecord batch, CoreWriteUser? actor)
    {
        var gestoresLogin = actor?.GestoresLogin;
        if (string.IsNullOrWhiteSpace(gestoresLogin))
        {
            gestoresLogin = batch.GestoresLogin;
        }

        if (!string.IsNullOrWhiteSpace(gestoresLogin))
        {
            return new CommitAudit(gestoresLogin, gestoresLogin);
        }

        var gestoresUserId = actor?.GestoresUserId ?? batch.GestoresUserId;
        if (gestoresUserId.HasValue)
        {
            // An id is formatted with the invariant culture, so 42 becomes 42 and is used as both
            // login and audit user.
            var auditUser = gestoresUserId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return new CommitAudit(auditUser, auditUser);
        }

        // With no Gestores identity at all, the login stays empty and the audit user becomes one:
        // followed by the batch's OneUserId.
        return new CommitAudit(string.Empty, $"one:{batch.OneUserId}");
    }

    /// <summary>
    /// Pairs the Gestores login with the user name recorded for audit. The two are equal unless
    /// only the One user is known.
    /// </summary>
    private sealed record CommitAudit(string GestoresLogin, string AuditUser);
}
