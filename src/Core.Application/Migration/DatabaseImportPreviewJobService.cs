/*
 * Submits a preview extraction of a legacy database query to the remote engine as a job.
 * SubmitPreviewJobAsync fetches the requested query version from the catalog. It stops if that
 * query failed validation, or if a non-staff actor asks for a CNPJ or store outside their
 * authorized lists. Otherwise it builds a RemoteEngineJobRequest from the query metadata and the
 * actor's identity. Every result carries the query DTO, so callers see validation issues even when
 * nothing is submitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Application.One;
using Core.Domain.Integrations;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;

namespace Core.Application.Migration;

public sealed class DatabaseImportPreviewJobService(MigrationCatalogService migrationCatalog)
{
    /// <summary>
    /// Web defaults serialize property names in camelCase for the job payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<DatabaseImportPreviewJobResult> SubmitPreviewJobAsync(
        string bearerToken,
        DatabaseImportPreviewJobRequest request,
        CoreWriteUser actor,
        CancellationToken cancellationToken)
    {
        var query = await migrationCatalog.GetQueryAsync(
            bearerToken,
            request.QuerySetId,
            request.QueryVersion,
            cancellationToken);
        // Built before the validity check so that both rejection results and the success result
        // can include the issues list.
        var queryDto = ToDto(query);

        if (!query.IsValid)
        {
            return new DatabaseImportPreviewJobResult
            {
                Submitted = false,
                Status = "invalid_query",
                Message = "A query publicada pelo One nao passou nas validacoes defensivas do CORE.",
                Query = queryDto
            };
        }

        // Staff actors skip the scope check entirely; only non-staff requests are compared against
        // the actor's authorized CNPJs and stores.
        if (!actor.IsStaff && !IsWithinActorScope(request, actor))
        {
            return new DatabaseImportPreviewJobResult
            {
                Submitted = false,
                Status = "forbidden_scope",
                Message = "O grupo, CNPJ ou loja informados nao pertencem ao escopo do usuario.",
                Query = queryDto
            };
        }

        // The "N" format gives 32 hex digits with no hyphens. This id doubles as the idempotency
        // key when the caller's key is null or only whitespace.
        var jobId = Guid.NewGuid().ToString("N");
        var idempotencyKey = string.IsNullOrWhiteSpace(request.IdempotencyKey)
            ? jobId
            : request.IdempotencyKey.Trim();

        var payload = JsonSerializer.SerializeToElement(new
        {
            querySetId = query.Query.QuerySetId,
            queryVersionId = query.Query.QueryVersionId,
            queryVersion = query.Query.Version,
            databaseType = query.Query.DatabaseType,
            importType = query.Query.ImportType,
            checksum = query.Query.Checksum,
            parameters = request.Parameters
        }, JsonOptions);

        // Non-staff jobs always use the actor's own group for both source and target, whatever the
        // request says. For staff, the source is the actor's group or else the request's group.
        // The target is the request's target, then its group, then the actor's. The cross-tenant
        // flag is set only when both resolve and differ. Example: staff in group 1 targeting 7
        // gives true. Staff with no group sending only BusinessGroupId 7 gives 7 and 7, so false.
        // The job expires 15 minutes after submission.
        var result = await migrationCatalog.SubmitRemoteJobAsync(
            bearerToken,
            new RemoteEngineJobRequest
            {
                JobId = jobId,
                IdempotencyKey = idempotencyKey,
                ProductCode = "CORE",
                AccessMode = actor.IsStaff ? "staff" : "common",
                BusinessGroupId = actor.IsStaff
                    ? actor.BusinessGroupId ?? request.BusinessGroupId
                    : actor.BusinessGroupId,
                TargetBusinessGroupId = actor.IsStaff
                    ? request.TargetBusinessGroupId ?? request.BusinessGroupId ?? actor.BusinessGroupId
                    : actor.BusinessGroupId,
                StaffCrossTenantAccess = actor.IsStaff
                    && (actor.BusinessGroupId ?? request.BusinessGroupId) is { } sourceGroupId
                    && (request.TargetBusinessGroupId ?? request.BusinessGroupId ?? actor.BusinessGroupId) is { } targetGroupId
                    && sourceGroupId != targetGroupId,
                Cnpj = request.Cnpj,
                StoreId = request.StoreId,
                BranchId = request.BranchId,
                RequestedByOneUserId = actor.OneUserId,
                GestoresUserId = actor.GestoresUserId,
                GestoresLogin = actor.GestoresLogin,
                Capability = "core.legacydb.extract.preview",
                Mode = "preview",
                QuerySetId = query.Query.QuerySetId,
                QueryVersion = query.Query.Version,
                QueryVersionId = query.Query.QueryVersionId,
                QueryChecksum = query.Query.Checksum,
                DatabaseType = query.Query.DatabaseType,
                ImportType = query.Query.ImportType,
                Payload = payload,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15)
            },
            actor,
            cancellationToken);

        // Non-blank fields from the remote response win. A blank JobId falls back to the locally
        // generated id, and a blank status falls back to "submitted".
        return new DatabaseImportPreviewJobResult
        {
            Submitted = true,
            JobId = string.IsNullOrWhiteSpace(result.JobId) ? jobId : result.JobId,
            Status = string.IsNullOrWhiteSpace(result.Status) ? "submitted" : result.Status,
            Message = string.IsNullOrWhiteSpace(result.Message)
                ? "Job de preview enviado ao Remote Engine."
                : result.Message,
            Query = queryDto
        };
    }

    /// <summary>
    /// Group ids in the request are not compared here because non-staff submissions are always sent
    /// with the actor's own group. An actor with no group fails outright.
    /// </summary>
    private static bool IsWithinActorScope(DatabaseImportPreviewJobRequest request, CoreWriteUser actor)
    {
        if (actor.BusinessGroupId is null)
        {
            return false;
        }

        // A blank CNPJ is not checked. Otherwise it must exactly match an entry, so
        // "12.345.678/0001-90" and "12345678000190" count as different values.
        if (!string.IsNullOrWhiteSpace(request.Cnpj) && !actor.AuthorizedCnpjs.Contains(request.Cnpj))
        {
            return false;
        }

        // A request with no StoreId passes; a supplied id must appear in AuthorizedStoreIds.
        return !(request.StoreId is int storeId && !actor.AuthorizedStoreIds.Contains(storeId));
    }

    /// <summary>
    /// Flattens the query metadata together with its validity and issues for the caller.
    /// </summary>
    private static MigrationQueryValidationResultDto ToDto(MigrationQueryValidationResult query)
        => new()
        {
            QuerySetId = query.Query.QuerySetId,
            QueryVersionId = query.Query.QueryVersionId,
            Version = query.Query.Version,
            DatabaseType = query.Query.DatabaseType,
            ImportType = query.Query.ImportType,
            Checksum = query.Query.Checksum,
            IsValid = query.IsValid,
            Issues = query.Issues
        };
}
