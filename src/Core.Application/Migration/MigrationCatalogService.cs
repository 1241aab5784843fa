/*
 * Lists migration catalogs, checks published migration queries and submits or polls remote engine
 * jobs, using a settings store, the One client, a remote engine job client and a SQL validator.
 * Catalog reads force the configured product code, fetch from One and prune entries that are
 * incomplete or unsupported. Job submission runs in a fixed order: capability allow-list, legacy
 * preview query check against One, actor-based scoping of tenant, store and CNPJ, target checks,
 * ticket resolution with a bearer-token fallback, then submission. Settings are reloaded on every
 * public call, and the class keeps no mutable state between calls.
 */
using System.Text.Json;
using System.Collections;
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Application.Migration;

/// <summary>
/// Holds only readonly dependencies set once in the constructor, so one instance can serve
/// concurrent calls as far as its own fields are concerned.
/// </summary>
public sealed class MigrationCatalogService
{
    private readonly ICoreSettingsStore _settingsStore;
    private readonly IOneCoreClient _oneClient;
    private readonly IRemoteEngineJobClient _remoteEngineClient;
    private readonly SqlSelectOnlyValidator _sqlValidator;

    /// <summary>
    /// Case-insensitive allow-list checked before any other submission work. The constants listed
    /// here are compile-time values, so declaring them below this initializer does not leave
    /// entries null.
    /// </summary>
    private static readonly ISet<string> SupportedRemoteEngineCapabilities =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            LegacyDatabasePreviewCapability,
            GestoresProductFiscalApplyCapability,
            GestoresBranchesListCapability,
            GestoresBrandsListCapability,
            GestoresProductLookupCapability
        };

    public const string LegacyDatabasePreviewCapability = "core.legacydb.extract.preview";
    public const string GestoresProductFiscalApplyCapability = "core.gestores.product-fiscal-review.apply";
    public const string GestoresBranchesListCapability = "core.gestores.branches.list";
    public const string GestoresBrandsListCapability = "core.gestores.brands.list";
    public const string GestoresProductLookupCapability = "core.gestores.product.lookup";
    /// <summary>
    /// Of these modes, only PreviewMode is enforced here, and only for the legacy database preview
    /// capability.
    /// </summary>
    public const string PreviewMode = "preview";
    public const string ApplyMode = "apply";
    public const string LookupMode = "lookup";

    public MigrationCatalogService(
        ICoreSettingsStore settingsStore,
        IOneCoreClient oneClient,
        IRemoteEngineJobClient remoteEngineClient,
        SqlSelectOnlyValidator sqlValidator)
    {
        _settingsStore = settingsStore;
        _oneClient = oneClient;
        _remoteEngineClient = remoteEngineClient;
        _sqlValidator = sqlValidator;
    }

    /// <summary>
    /// The caller's ProductCode is overwritten with the configured one, so a filter cannot reach
    /// another product's catalog. The same code is stamped onto the pruned response.
    /// </summary>
    public async Task<MigrationCatalogResponse> GetCatalogAsync(
        string bearerToken,
        MigrationCatalogFilter filter,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var scopedFilter = filter with { ProductCode = settings.One.ProductCode };
        var catalog = await _oneClient.GetMigrationCatalogAsync(
            settings.One,
            bearerToken,
            scopedFilter,
            cancellationToken);

        return FilterExecutableCatalog(settings.One.ProductCode, catalog);
    }

    /// <summary>
    /// Scopes the filter to the actor before delegating. The inner overload still overrides
    /// ProductCode afterwards.
    /// </summary>
    public async Task<MigrationCatalogResponse> GetCatalogAsync(
        string bearerToken,
        MigrationCatalogFilter filter,
        CoreWriteUser actor,
        CancellationToken cancellationToken)
    {
        var scopedFilter = NormalizeCatalogFilter(filter, actor);
        return await GetCatalogAsync(bearerToken, scopedFilter, cancellationToken);
    }

    /// <summary>
    /// Does not throw on contract problems: the result is marked valid only when the issue list
    /// comes back empty, and the issues are returned alongside the query.
    /// </summary>
    public async Task<MigrationQueryValidationResult> GetQueryAsync(
        string bearerToken,
        string querySetId,
        int version,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var query = await _oneClient.GetMigrationQueryAsync(
            settings.One,
            bearerToken,
            querySetId,
            version,
            cancellationToken);
        var issues = ValidateQueryContract(query);

        return new MigrationQueryValidationResult(query, issues.Count == 0, issues);
    }

    /// <summary>
    /// Order matters. The capability check runs before any I/O, so unsupported jobs fail without
    /// loading settings. Preview validation replaces query fields with One's published values, and
    /// normalization then overrides tenant fields from the actor. Target validation must come after
    /// normalization because it checks the resolved values. The ticket request is built from the
    /// normalized job.
    /// </summary>
    public async Task<RemoteEngineJobResult> SubmitRemoteJobAsync(
        string bearerToken,
        RemoteEngineJobRequest job,
        CoreWriteUser actor,
        CancellationToken cancellationToken)
    {
        ValidateRemoteEngineCapability(job);
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var validatedJob = await ValidateLegacyDatabasePreviewJobAsync(
            settings.One,
            bearerToken,
            job,
            cancellationToken);
        var normalizedJob = NormalizeJob(settings.One.ProductCode, validatedJob, actor);
        ValidateResolvedBusinessTarget(normalizedJob);
        // Either a ticket issued by One or, when One cannot issue one, the caller's bearer token
        // itself.
        var jobTicket = await ResolveRemoteEngineTicketAsync(
            settings.One,
            bearerToken,
            normalizedJob,
            cancellationToken);

        return await _remoteEngineClient.SubmitJobAsync(
            settings.RemoteEngine,
            new RemoteEngineJobSubmission
            {
                Job = normalizedJob,
                Ticket = jobTicket
            },
            cancellationToken);
    }

    /// <summary>
    /// Asks One for a job ticket scoped to the normalized job. Failures outside the two filtered
    /// exception cases propagate to the caller and abort submission.
    /// </summary>
    private async Task<string> ResolveRemoteEngineTicketAsync(
        OneSettings settings,
        string bearerToken,
        RemoteEngineJobRequest normalizedJob,
        CancellationToken cancellationToken)
    {
        try
        {
            // When the job has no target group, the ticket's target falls back to the source
            // group, so One always receives a target if either group is set.
            var ticket = await _oneClient.CreateJobTicketAsync(
                settings,
                bearerToken,
                new RemoteEngineJobTicketRequest
                {
                    ProductCode = settings.ProductCode,
                    JobId = normalizedJob.JobId,
                    IdempotencyKey = normalizedJob.IdempotencyKey,
                    AccessMode = normalizedJob.AccessMode,
                    BusinessGroupId = normalizedJob.BusinessGroupId,
                    TargetBusinessGroupId = normalizedJob.TargetBusinessGroupId ?? normalizedJob.BusinessGroupId,
                    StaffCrossTenantAccess = normalizedJob.StaffCrossTenantAccess,
                    Cnpj = normalizedJob.Cnpj,
                    StoreId = normalizedJob.StoreId,
                    BranchId = normalizedJob.BranchId,
                    GestoresUserId = normalizedJob.GestoresUserId,
                    GestoresLogin = normalizedJob.GestoresLogin,
                    Capability = normalizedJob.Capability,
                    Mode = normalizedJob.Mode,
                    QuerySetId = normalizedJob.QuerySetId,
                    QueryVersion = normalizedJob.QueryVersion,
                    QueryVersionId = normalizedJob.QueryVersionId,
                    QueryChecksum = normalizedJob.QueryChecksum,
                    DatabaseType = normalizedJob.DatabaseType,
                    ImportType = normalizedJob.ImportType
                },
                cancellationToken);

            // A blank ticket in a successful response is treated like a missing one and the bearer
            // token is used.
            return string.IsNullOrWhiteSpace(ticket.Ticket) ? bearerToken : ticket.Ticket;
        }
        catch (OneIntegrationException ex) when (ShouldFallbackToBearerTokenForJobTicket(ex.StatusCode))
        {
            return bearerToken;
        }
        catch (InvalidOperationException ex) when (IsOptionalJobTicketHttpError(ex.Message))
        {
            return bearerToken;
        }
    }

    /// <summary>
    /// Covers 400, 404, 405 and every status of 500 or above. For example, 401 and 403 are not
    /// matched, so the exception propagates.
    /// </summary>
    private static bool ShouldFallbackToBearerTokenForJobTicket(int statusCode) =>
        statusCode is 400 or 404 or 405 or 501 || statusCode >= 500;

    /// <summary>
    /// Matches status text inside the message, case-insensitively. Only the listed codes qualify: a
    /// message with "HTTP 503" falls back to the bearer token, but one with "HTTP 401" or "HTTP
    /// 505" propagates.
    /// </summary>
    private static bool IsOptionalJobTicketHttpError(string message) =>
        !string.IsNullOrWhiteSpace(message) &&
        (message.Contains("HTTP 400", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 404", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 405", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 500", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 501", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 502", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 503", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("HTTP 504", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Submits once, then polls until the job reaches a terminal status or the timeout passes. On
    /// timeout it returns the last non-terminal result instead of throwing.
    /// </summary>
    public async Task<RemoteEngineJobResult> SubmitRemoteJobAndWaitAsync(
        string bearerToken,
        RemoteEngineJobRequest job,
        CoreWriteUser actor,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var submitted = await SubmitRemoteJobAsync(bearerToken, job, actor, cancellationToken);
        if (IsRemoteJobTerminal(submitted.Status))
        {
            return submitted;
        }

        // A zero or negative timeout becomes 12 seconds rather than returning at once.
        var effectiveTimeout = timeout <= TimeSpan.Zero
            ? TimeSpan.FromSeconds(12)
            : timeout;
        var deadline = DateTimeOffset.UtcNow.Add(effectiveTimeout);
        var current = submitted;
        // The deadline is checked only before each delay, so the last poll can finish after it.
        // With 12 seconds and instant fetches this gives about 14 polls, 900 ms apart.
        // Cancellation surfaces as an exception from Task.Delay or the fetch.
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(900), cancellationToken);
            // Polls by the JobId returned from submission, not the one in the request.
            current = await GetRemoteJobAsync(submitted.JobId, cancellationToken);
            if (IsRemoteJobTerminal(current.Status))
            {
                return current;
            }
        }

        return current;
    }

    /// <summary>
    /// Reloads settings on each call to get the current remote engine settings for the lookup.
    /// </summary>
    public async Task<RemoteEngineJobResult> GetRemoteJobAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        return await _remoteEngineClient.GetJobAsync(settings.RemoteEngine, jobId, cancellationToken);
    }

    /// <summary>
    /// Runs every check instead of stopping at the first failure, so callers can report all
    /// problems together. The returned messages are user-facing text.
    /// </summary>
    private List<string> ValidateQueryContract(MigrationQueryDetail query)
    {
        var issues = new List<string>();

        if (string.IsNullOrWhiteSpace(query.QuerySetId))
        {
            issues.Add("Query sem querySetId.");
        }

        if (string.IsNullOrWhiteSpace(query.ContractVersion))
        {
            issues.Add("Query sem contractVersion.");
        }

        if (string.IsNullOrWhiteSpace(query.QueryVersionId))
        {
            issues.Add("Query sem queryVersionId.");
        }

        if (query.Version <= 0)
        {
            issues.Add("Query sem version publicado valido.");
        }

        if (!MigrationQueryStatuses.Executable.Contains(query.Status))
        {
            issues.Add("Query sem status publicado.");
        }

        if (query.PublishedAt is null)
        {
            issues.Add("Query sem publishedAt.");
        }

        ValidateLegacyErp(query.LegacyErp, issues);

        if (string.IsNullOrWhiteSpace(query.Checksum))
        {
            issues.Add("Query sem checksum publicado.");
        }

        if (query.TimeoutSeconds <= 0)
        {
            issues.Add("Query sem timeoutSeconds valido.");
        }

        if (query.MaxRowsPreview <= 0)
        {
            issues.Add("Query sem maxRowsPreview valido.");
        }

        if (!MigrationDatabaseTypes.Supported.Contains(query.DatabaseType))
        {
            issues.Add($"Tipo de banco nao suportado: {query.DatabaseType}.");
        }

        if (!MigrationImportTypes.Supported.Contains(query.ImportType))
        {
            issues.Add($"Tipo de importacao nao suportado: {query.ImportType}.");
        }

        // parametersSchema only has to be present, so an empty object or array passes. The output
        // and mapping schemas below must also be non-empty.
        if (IsMissingJson(query.ParametersSchema))
        {
            issues.Add("Query sem parametersSchema.");
        }

        if (IsEmptyJson(query.OutputSchema))
        {
            issues.Add("Query sem outputSchema.");
        }

        if (IsEmptyJson(query.MappingSchema))
        {
            issues.Add("Query sem mappingSchema.");
        }

        // SQL rules are delegated to the validator, and its issues are appended after the field
        // checks.
        var sqlValidation = _sqlValidator.Validate(query.Sql);
        issues.AddRange(sqlValidation.Issues);

        return issues;
    }

    /// <summary>
    /// Jobs with any other capability pass through unchanged. For legacy database preview, the job
    /// must use preview mode and name a query set and version. The published query is fetched from
    /// One and must pass the full contract check.
    /// </summary>
    private async Task<RemoteEngineJobRequest> ValidateLegacyDatabasePreviewJobAsync(
        OneSettings settings,
        string? bearerToken,
        RemoteEngineJobRequest job,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(job.Capability, LegacyDatabasePreviewCapability, StringComparison.OrdinalIgnoreCase))
        {
            return job;
        }

        if (!string.Equals(job.Mode, PreviewMode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Preview de banco legado deve usar mode=preview.");
        }

        if (string.IsNullOrWhiteSpace(job.QuerySetId) || job.QueryVersion is null)
        {
            throw new InvalidOperationException("Preview de banco legado exige querySetId e queryVersion publicados pelo One.");
        }

        var query = await _oneClient.GetMigrationQueryAsync(
            settings,
            bearerToken,
            job.QuerySetId,
            job.QueryVersion.Value,
            cancellationToken);
        var issues = ValidateQueryContract(query);
        if (issues.Count > 0)
        {
            throw new InvalidOperationException($"Query publicada pelo One invalida para preview: {string.Join(" ", issues)}");
        }

        // Overwrites caller-supplied query metadata with One's published values, so the version
        // id, checksum and types come from One. Capability and Mode are reset to the canonical
        // constants because the checks above ignored case.
        return job with
        {
            Capability = LegacyDatabasePreviewCapability,
            Mode = PreviewMode,
            QuerySetId = query.QuerySetId,
            QueryVersion = query.Version,
            QueryVersionId = query.QueryVersionId,
            QueryChecksum = query.Checksum,
            DatabaseType = query.DatabaseType,
            ImportType = query.ImportType
        };
    }

    /// <summary>
    /// Capability is required and must be in the allow-list, compared case-insensitively.
    /// </summary>
    private static void ValidateRemoteEngineCapability(RemoteEngineJobRequest job)
    {
        if (string.IsNullOrWhiteSpace(job.Capability))
        {
            throw new InvalidOperationException("Job do Remote Engine sem capability.");
        }

        if (!SupportedRemoteEngineCapabilities.Contains(job.Capability))
        {
            throw new InvalidOperationException($"Capability nao suportada pelo CORE para Remote Engine: {job.Capability}.");
        }
    }

    /// <summary>
    /// The `is &lt;= 0` patterns match only non-null values, so null ids pass these checks. For
    /// example, BusinessGroupId 0 throws, but null does not. The final check then requires at least
    /// one group or a CNPJ: both groups null with a blank CNPJ throws.
    /// </summary>
    private static void ValidateResolvedBusinessTarget(RemoteEngineJobRequest job)
    {
        if (job.BusinessGroupId is <= 0)
        {
            throw new InvalidOperationException("Job do Remote Engine com grupo empresarial de origem invalido.");
        }

        if (job.TargetBusinessGroupId is <= 0)
        {
            throw new InvalidOperationException("Job do Remote Engine com grupo empresarial alvo invalido.");
        }

        if (job.StoreId is <= 0)
        {
            throw new InvalidOperationException("Job do Remote Engine com loja alvo invalida.");
        }

        // A branch is required only for the fiscal apply capability, and even then a null BranchId
        // passes this check.
        if (RequiresBranchTarget(job.Capability) && job.BranchId is <= 0)
        {
            throw new InvalidOperationException("Job do Remote Engine com filial alvo invalida.");
        }

        if (job.BusinessGroupId is null &&
            job.TargetBusinessGroupId is null &&
            string.IsNullOrWhiteSpace(job.Cnpj))
        {
            throw new InvalidOperationException("Job do Remote Engine sem grupo empresarial ou CNPJ alvo resolvido pelo One.");
        }
    }

    private static bool RequiresBranchTarget(string? capability) =>
        string.Equals(capability, GestoresProductFiscalApplyCapability, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "completed" and "failed" (any case) stop polling. Any other value, including null,
    /// keeps the loop going.
    /// </summary>
    private static bool IsRemoteJobTerminal(string? status) =>
        string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prunes from the inside out. Database types and query sets are filtered first, then versions
    /// that are incomplete or left without query sets are dropped, then ERPs that are incomplete or
    /// left without versions. IsCompleteVersion sees the filtered type list, so a version that
    /// lists only unsupported database types is removed along with its ERP if it was the only one.
    /// </summary>
    private static MigrationCatalogResponse FilterExecutableCatalog(
        string productCode,
        MigrationCatalogResponse catalog)
    {
        var erps = catalog.Erps
            .Select(erp => erp with
            {
                Versions = erp.Versions
                    .Select(version => version with
                    {
                        SupportedDatabaseTypes = version.SupportedDatabaseTypes
                            .Where(MigrationDatabaseTypes.Supported.Contains)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray(),
                        QuerySets = version.QuerySets
                            .Where(IsExecutableCatalogQuerySet)
                            .ToArray()
                    })
                    .Where(version => IsCompleteVersion(version) && version.QuerySets.Count > 0)
                    .ToArray()
            })
            .Where(erp => IsCompleteErp(erp) && erp.Versions.Count > 0)
            .ToArray();

        return catalog with { ProductCode = productCode, Erps = erps };
    }

    /// <summary>
    /// Staff may pick the group and CNPJ, defaulting to their own when they leave them empty.
    /// Common actors always get their own group and a CNPJ from their principal or sole authorized
    /// CNPJ. No requested CNPJ is passed, so the filter's value is ignored for them.
    /// </summary>
    private static MigrationCatalogFilter NormalizeCatalogFilter(
        MigrationCatalogFilter filter,
        CoreWriteUser actor)
    {
        var accessMode = actor.IsStaff ? "staff" : "common";
        var businessGroupId = actor.IsStaff
            ? filter.BusinessGroupId ?? actor.BusinessGroupId
            : actor.BusinessGroupId;
        var cnpj = actor.IsStaff
            ? string.IsNullOrWhiteSpace(filter.Cnpj) ? actor.PrincipalCnpj : filter.Cnpj
            : ResolveCommonActorCnpj(actor);

        return filter with
        {
            AccessMode = accessMode,
            BusinessGroupId = businessGroupId,
            Cnpj = cnpj
        };
    }

    /// <summary>
    /// A query set is listed only with an id, a positive current version, an executable status, and
    /// a supported database type and import type.
    /// </summary>
    private static bool IsExecutableCatalogQuerySet(MigrationQuerySetCatalogItem querySet) =>
        !string.IsNullOrWhiteSpace(querySet.QuerySetId) &&
        querySet.CurrentVersion > 0 &&
        MigrationQueryStatuses.Executable.Contains(querySet.Status) &&
        MigrationDatabaseTypes.Supported.Contains(querySet.DatabaseType) &&
        MigrationImportTypes.Supported.Contains(querySet.ImportType);

    private static bool IsCompleteErp(LegacyErpCatalogItem erp) =>
        !string.IsNullOrWhiteSpace(erp.LegacyErpId) &&
        !string.IsNullOrWhiteSpace(erp.Code) &&
        !string.IsNullOrWhiteSpace(erp.Name);

    /// <summary>
    /// Requires at least one supported database type, counted after FilterExecutableCatalog has
    /// removed unsupported ones.
    /// </summary>
    private static bool IsCompleteVersion(LegacyErpVersionCatalogItem version) =>
        !string.IsNullOrWhiteSpace(version.LegacyErpVersionId) &&
        !string.IsNullOrWhiteSpace(version.VersionLabel) &&
        version.SupportedDatabaseTypes.Count > 0;

    /// <summary>
    /// Adds one issue per blank identity field of the query's legacy ERP to the shared list.
    /// </summary>
    private static void ValidateLegacyErp(LegacyErpQueryInfo legacyErp, List<string> issues)
    {
        if (string.IsNullOrWhiteSpace(legacyErp.LegacyErpId))
        {
            issues.Add("Query sem legacyErp.legacyErpId.");
        }

        if (string.IsNullOrWhiteSpace(legacyErp.LegacyErpVersionId))
        {
            issues.Add("Query sem legacyErp.legacyErpVersionId.");
        }

        if (string.IsNullOrWhiteSpace(legacyErp.Code))
        {
            issues.Add("Query sem legacyErp.code.");
        }

        if (string.IsNullOrWhiteSpace(legacyErp.Name))
        {
            issues.Add("Query sem legacyErp.name.");
        }

        if (string.IsNullOrWhiteSpace(legacyErp.VersionLabel))
        {
            issues.Add("Query sem legacyErp.versionLabel.");
        }
    }

    /// <summary>
    /// For staff, the source group prefers the actor's own group over the job's, and the target
    /// falls back from job target to job group to actor group. For example, actor group 10 with job
    /// target 20 gives source 10, target 20 and cross-tenant access true. Common actors get their
    /// own group as both source and target, so groups in the request are ignored. BranchId is kept
    /// for fiscal apply jobs from anyone, and otherwise only for staff.
    /// </summary>
    private static RemoteEngineJobRequest NormalizeJob(
        string productCode,
        RemoteEngineJobRequest job,
        CoreWriteUser actor)
    {
        var accessMode = actor.IsStaff ? "staff" : "common";
        var businessGroupId = actor.IsStaff
            ? actor.BusinessGroupId ?? job.BusinessGroupId
            : actor.BusinessGroupId;
        var targetBusinessGroupId = actor.IsStaff
            ? job.TargetBusinessGroupId ?? job.BusinessGroupId ?? actor.BusinessGroupId
            : businessGroupId;
        var cnpj = actor.IsStaff
            ? string.IsNullOrWhiteSpace(job.Cnpj) ? actor.PrincipalCnpj : job.Cnpj
            : ResolveCommonActorCnpj(actor, job.Cnpj);
        var storeId = actor.IsStaff
            ? job.StoreId
            : ResolveCommonActorStoreId(actor, job.StoreId);

        return job with
        {
            ProductCode = productCode,
            AccessMode = accessMode,
            BusinessGroupId = businessGroupId,
            TargetBusinessGroupId = targetBusinessGroupId,
            StaffCrossTenantAccess = actor.IsStaff &&
                                     targetBusinessGroupId is not null &&
                                     businessGroupId is not null &&
                                     targetBusinessGroupId != businessGroupId,
            Cnpj = cnpj,
            StoreId = storeId,
            BranchId = string.Equals(job.Capability, GestoresProductFiscalApplyCapability, StringComparison.OrdinalIgnoreCase)
                ? job.BranchId
                : actor.IsStaff ? job.BranchId : null,
            RequestedByOneUserId = actor.OneUserId,
            GestoresUserId = actor.GestoresUserId,
            GestoresLogin = actor.GestoresLogin
        };
    }

    /// <summary>
    /// Compares digits only, so a requested CNPJ written with dots, slash and dash matches its
    /// bare-digit form in the authorized list. The requested value is returned trimmed with its
    /// punctuation intact. Otherwise it falls back to the principal CNPJ, then to the sole
    /// authorized CNPJ, and finally to an empty string.
    /// </summary>
    private static string ResolveCommonActorCnpj(CoreWriteUser actor, string? requestedCnpj = null)
    {
        var requested = OnlyDigits(requestedCnpj);
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var authorized = actor.AuthorizedCnpjs
                .Append(actor.PrincipalCnpj)
                .Select(OnlyDigits)
                .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (authorized.Contains(requested))
            {
                return requestedCnpj!.Trim();
            }
        }

        if (!string.IsNullOrWhiteSpace(actor.PrincipalCnpj))
        {
            return actor.PrincipalCnpj;
        }

        return actor.AuthorizedCnpjs.Count == 1
            ? actor.AuthorizedCnpjs[0]
            : string.Empty;
    }

    /// <summary>
    /// A requested store is honored only when it appears in the actor's authorized list. Otherwise
    /// it falls back to the actor's own store, then to the sole authorized store, or null when
    /// there are several or none.
    /// </summary>
    private static int? ResolveCommonActorStoreId(CoreWriteUser actor, int? requestedStoreId = null)
    {
        if (requestedStoreId is not null && actor.AuthorizedStoreIds.Contains(requestedStoreId.Value))
        {
            return requestedStoreId;
        }

        if (actor.StoreId is not null)
        {
            return actor.StoreId;
        }

        return actor.AuthorizedStoreIds.Count == 1 ? actor.AuthorizedStoreIds[0] : null;
    }

    /// <summary>
    /// Null becomes an empty string, and char.IsDigit also accepts non-ASCII Unicode decimal
    /// digits.
    /// </summary>
    private static string OnlyDigits(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Treats null, JSON null or undefined, an empty JSON array or object, a blank string and an
    /// empty collection as empty. Any other value, including a JSON string element or number,
    /// counts as filled.
    /// </summary>
    private static bool IsEmptyJson(object? value)
    {
        return value switch
        {
            null => true,
            JsonElement element => element.ValueKind switch
            {
                JsonValueKind.Null => true,
                JsonValueKind.Undefined => true,
                JsonValueKind.Array => element.GetArrayLength() == 0,
                JsonValueKind.Object => !element.EnumerateObject().Any(),
                _ => false
            },
            string text => string.IsNullOrWhiteSpace(text),
            ICollection collection => collection.Count == 0,
            _ => false
        };
    }

    /// <summary>
    /// Looser than IsEmptyJson: only absence counts, so an empty JSON object, array or collection
    /// is accepted.
    /// </summary>
    private static bool IsMissingJson(object? value)
    {
        return value switch
        {
            null => true,
            JsonElement element => element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null,
            string text => string.IsNullOrWhiteSpace(text),
            _ => false
        };
    }

}
