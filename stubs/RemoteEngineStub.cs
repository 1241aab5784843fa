// Stand-in of RemoteEngine, the server that carries CORE jobs to the GarrobexEngine of a store. Submitted jobs live
// in memory and are answered by id with the ticket each came with (as the store engine receives it). A job whose
// payload has `endpoint` and `body` is carried out as the store engine would: `body` is posted to that endpoint of the
// CORE address (configuration RemoteEngine:CoreBaseUrl) with header X-Core-Remote-Job: true, and the job completes
// with the JSON answer or fails with its error. Any other job stays pending (no store engine runs a legacy database here).
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public static class RemoteEngineStub
{
    public static void MapRemoteEngineStub(this WebApplication app)
    {
        var jobs = new ConcurrentDictionary<string, EngineJob>();
        var core = new HttpClient { BaseAddress = new Uri(app.Configuration["RemoteEngine:CoreBaseUrl"] ?? "http://127.0.0.1:5080") };
        var engine = app.MapGroup("/remote-engine");

        engine.MapPost("/jobs", (EngineSubmission submission) =>
        {
            var jobId = (string?)submission.Job?["jobId"];
            if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(submission.Ticket))
            {
                return Results.BadRequest(new { error = "Job sem jobId ou sem ticket do Garrobex One." });
            }

            var job = jobs[jobId] = new EngineJob(jobId, "pending", "Job aguardando o GarrobexEngine da loja.", null, submission.Ticket, submission.Job!);
            if (submission.Job!["payload"] is JsonObject payload && (string?)payload["endpoint"] is { Length: > 0 } endpoint && payload["body"] is { } body)
            {
                _ = Task.Run(() => RunAsync(job, endpoint, body.DeepClone()));
            }

            return Results.Ok(job);
        });

        engine.MapGet("/jobs/{jobId}", (string jobId) => jobs.TryGetValue(jobId, out var job)
            ? Results.Ok(job)
            : Results.NotFound(new { error = $"Job {jobId} nao encontrado no RemoteEngine." }));

        async Task RunAsync(EngineJob job, string endpoint, JsonNode body)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(body) };
                request.Headers.Add("X-Core-Remote-Job", "true");
                using var response = await core.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                JsonElement? answer = text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : null;
                var error = answer is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("error", out var field) ? field.GetString() : null;
                jobs[job.JobId] = response.IsSuccessStatusCode
                    ? job with { Status = "completed", Message = "Job concluido pelo CORE da loja.", Result = answer }
                    : job with { Status = "failed", Message = error ?? $"CORE da loja respondeu HTTP {(int)response.StatusCode}." };
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                jobs[job.JobId] = job with { Status = "failed", Message = $"CORE da loja indisponivel: {ex.Message}" };
            }
        }
    }

    private sealed record EngineSubmission(JsonObject? Job, string? Ticket);

    private sealed record EngineJob(string JobId, string Status, string Message, JsonElement? Result, string Ticket, JsonObject Job);
}
