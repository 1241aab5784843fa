/*
 * Drives remote jobs through MigrationCatalogService and DatabaseImportPreviewJobService against a
 * remote engine and One reached over HTTP. Jobs are built by Job and submitted with the token from
 * OneTests.SignInStaffAsync. A job is then left pending, answered by a callback, or completed
 * within a wait. TicketOfAsync asks the engine for the ticket a job was given, so a callback can
 * present it. On the preview path, DatabaseImportPreviewResultService turns the callback's rows
 * into an import batch.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Migration;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

// Store jobs through MigrationCatalogService (behind the licence check) and the RemoteEngine and One stand-ins.
public sealed class RemoteEngineTests
{
    /// <summary>
    /// Each job gets a new 32-hex-digit id and lookup mode; callers switch the mode with a with
    /// expression.
    /// </summary>
    private static RemoteEngineJobRequest Job(string capability, object payload) => new()
    {
        JobId = Guid.NewGuid().ToString("N"),
        Capability = capability,
        Mode = MigrationCatalogService.LookupMode,
        Payload = JsonSerializer.SerializeToElement(payload)
    };

    // The ticket the store engine receives with the job.
    private static async Task<string> TicketOfAsync(string jobId)
    {
        using var http = new HttpClient();
        // The engine URL comes from the Core__RemoteEngine__BaseUrl environment variable, the
        // environment form of Core:RemoteEngine:BaseUrl. A job without a ticket property makes
        // GetProperty throw.
        var job = await http.GetFromJsonAsync<JsonElement>($"{Environment.GetEnvironmentVariable("Core__RemoteEngine__BaseUrl")}/jobs/{jobId}");
        return job.GetProperty("ticket").GetString()!;
    }

    [Fact]
    public async Task AnUnsupportedCapabilityAndALegacyPreviewWithoutPublishedQueryAreRefused()
    {
        using var services = CoreServices.Build();
        var migration = services.GetRequiredService<MigrationCatalogService>();

        var unsupported = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            migration.SubmitRemoteJobAsync("token", Job("core.gestores.products.delete", new { }), CoreServices.Staff, default));
        Assert.Contains("Capability nao suportada", unsupported.Message);
        var preview = Job(MigrationCatalogService.LegacyDatabasePreviewCapability, new { }) with { Mode = MigrationCatalogService.PreviewMode };
        // A legacy database preview in preview mode needs querySetId and queryVersion in its
        // payload, so an empty payload is refused.
        var withoutQuery = await Assert.ThrowsAsync<InvalidOperationException>(() => migration.SubmitRemoteJobAsync("token", preview, CoreServices.Staff, default));
        Assert.Contains("exige querySetId e queryVersion", withoutQuery.Message);
    }

    [Fact]
    public async Task AJobNoStoreEngineRunsGetsAOneTicketAndIsStillPendingWhenTheWaitRunsOut()
    {
        using var services = CoreServices.Build();
        var token = await OneTests.SignInStaffAsync(services);
        var job = Job(MigrationCatalogService.GestoresBranchesListCapability, new { });

        var result = await services.GetRequiredService<MigrationCatalogService>()
            .SubmitRemoteJobAndWaitAsync(token, job, CoreServices.Staff, TimeSpan.FromSeconds(1), default);

        Assert.Equal((job.JobId, "pending"), (result.JobId, result.Status));
        Assert.NotEqual(token, await TicketOfAsync(job.JobId)); // One's ticket, not the bearer token (its fallback)
    }

    [Fact]
    public async Task APreviewJobIsSubmittedOnlyForAValidQueryAndItsResultWithTheJobTicketMakesOneBatch()
    {
        using var services = CoreServices.Build();
        var token = await OneTests.SignInStaffAsync(services);
        var previewJobs = services.GetRequiredService<DatabaseImportPreviewJobService>();

        // A query without a published checksum is not submitted; the result reports invalid_query
        // instead of throwing.
        var invalid = await previewJobs.SubmitPreviewJobAsync(
            token, new DatabaseImportPreviewJobRequest { QuerySetId = "alfa-produtos-sem-checksum", QueryVersion = 1 }, CoreServices.Staff, default);
        Assert.Equal((false, "invalid_query"), (invalid.Submitted, invalid.Status));
        var submitted = await previewJobs.SubmitPreviewJobAsync(
            token, new DatabaseImportPreviewJobRequest { QuerySetId = "alfa-produtos", QueryVersion = 3 }, CoreServices.Staff, default);
        Assert.Equal((true, "pending"), (submitted.Submitted, submitted.Status));

        // The store engine posts the rows back with the ticket it received.
        var ticket = await TicketOfAsync(submitted.JobId);
        var query = submitted.Query!;
        // Every contract field is copied from the submitted query, so in the calls below only the
        // ticket and the checksum vary.
        var callback = new DatabaseImportPreviewJobCallbackRequest
        {
            QuerySetId = query.QuerySetId,
            QueryVersionId = query.QueryVersionId,
            QueryVersion = query.Version,
            QueryChecksum = query.Checksum,
            DatabaseType = query.DatabaseType,
            ImportType = query.ImportType,
            Rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(
                """[{"cod_barra":"7891000100103","descricao":"Cafe torrado 500g","preco_venda":19.9,"estoque":1.500,"ncm":"09012100"}]""")!
        };
        var results = services.GetRequiredService<DatabaseImportPreviewResultService>();
        // A ticket One does not know is refused with invalid_ticket and no batch.
        var unknown = await results.AcceptPreviewResultAsync("tkt_desconhecido", submitted.JobId, callback, default);
        Assert.Equal((false, "invalid_ticket", "Ticket do job desconhecido no Garrobex One."), (unknown.Accepted, unknown.Status, unknown.Message));

        var batch = await results.AcceptPreviewResultAsync(ticket, submitted.JobId, callback, default);
        Assert.True(batch.Accepted, batch.Message);
        var product = (await services.GetRequiredService<IImportBatchStore>().GetAsync(batch.BatchId, default))!.Preview.GetProperty("products")[0];
        // The row's preco_venda and estoque end up as price and stockQuantity. The JSON 1.500
        // equals 1.5m because decimal equality ignores trailing zeros.
        Assert.Equal((19.9m, 1.5m), (product.GetProperty("price").GetDecimal(), product.GetProperty("stockQuantity").GetDecimal()));
        // Resending the same result is accepted and returns the first batch id, so one job yields
        // one batch.
        var again = await results.AcceptPreviewResultAsync(ticket, submitted.JobId, callback, default);
        Assert.Equal((true, batch.BatchId, "Resultado do job ja havia sido convertido em lote de preview."), (again.Accepted, again.BatchId, again.Message));
        // The contract is still checked after the job was converted: a different checksum answers
        // contract_mismatch, not the earlier batch.
        var mismatch = await results.AcceptPreviewResultAsync(ticket, submitted.JobId, callback with { QueryChecksum = "sha256:outro" }, default);
        Assert.Equal((false, "contract_mismatch"), (mismatch.Accepted, mismatch.Status));
    }

    [Fact]
    public async Task AJobNamingACoreEndpointEndsWithTheCoresAnswer()
    {
        using var services = CoreServices.Build();
        var token = await OneTests.SignInStaffAsync(services);
        var migration = services.GetRequiredService<MigrationCatalogService>();

        // The payload names a CORE endpoint and a body. This call fails, and the job message
        // relays the HTTP 403 that the store's CORE answered.
        var local = await migration.SubmitRemoteJobAndWaitAsync(token, Job(MigrationCatalogService.GestoresBrandsListCapability,
            new { endpoint = "/api/local/gestores/brands", body = new { } }), CoreServices.Staff, TimeSpan.FromSeconds(10), default);
        Assert.Equal(("failed", "CORE da loja respondeu HTTP 403."), (local.Status, local.Message));

        // A lookup endpoint completes within the wait, and the job result is that endpoint's JSON
        // answer, read here by its description.
        var lookup = await migration.SubmitRemoteJobAndWaitAsync(token, Job(MigrationCatalogService.GestoresProductLookupCapability,
            new { endpoint = "/api/products/lookup", body = new { query = "7893500018353" } }), CoreServices.Staff, TimeSpan.FromSeconds(10), default);
        Assert.Equal("completed", lookup.Status);
        Assert.Equal("ARROZ BRANCO TIPO 1 TIO JOAO 5KG", lookup.Result!.Value.GetProperty("description").GetString());
    }
}
