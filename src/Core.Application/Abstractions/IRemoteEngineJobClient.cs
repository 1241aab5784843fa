/*
 * Declares submitting a job to a remote engine and reading it back by id. Both calls take
 * RemoteEngineSettings on each call and return the same RemoteEngineJobResult type.
 */
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IRemoteEngineJobClient
{
    Task<RemoteEngineJobResult> SubmitJobAsync(
        RemoteEngineSettings settings,
        RemoteEngineJobSubmission submission,
        CancellationToken cancellationToken);

    Task<RemoteEngineJobResult> GetJobAsync(
        RemoteEngineSettings settings,
        string jobId,
        CancellationToken cancellationToken);
}
