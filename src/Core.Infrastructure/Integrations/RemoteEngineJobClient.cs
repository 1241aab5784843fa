/*
 * Submits jobs to RemoteEngine and reads a job's state back, both as JSON through JsonHttp, with
 * the base URL taken from the settings passed in each call.
 */
using System.Net.Http.Json;
using Core.Application.Abstractions;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Infrastructure.Integrations;

public sealed class RemoteEngineJobClient : IRemoteEngineJobClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public RemoteEngineJobClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public Task<RemoteEngineJobResult> SubmitJobAsync(
        RemoteEngineSettings settings,
        RemoteEngineJobSubmission submission,
        CancellationToken cancellationToken) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, JsonHttp.Url(settings.BaseUrl, "jobs", "RemoteEngine"))
        {
            Content = JsonContent.Create(submission, options: JsonHttp.Options)
        }, cancellationToken);

    public Task<RemoteEngineJobResult> GetJobAsync(
        RemoteEngineSettings settings,
        string jobId,
        CancellationToken cancellationToken) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, JsonHttp.Url(settings.BaseUrl, $"jobs/{Uri.EscapeDataString(jobId)}", "RemoteEngine")), cancellationToken);

    /// <summary>
    /// Failures become InvalidOperationException carrying the service's "error" text, or for
    /// example "RemoteEngine respondeu HTTP 500." when it gave none.
    /// </summary>
    private Task<RemoteEngineJobResult> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        JsonHttp.SendAsync<RemoteEngineJobResult>(
            _httpClientFactory.CreateClient(),
            request,
            (status, message) => new InvalidOperationException(message ?? $"RemoteEngine respondeu HTTP {status}."),
            cancellationToken);
}
