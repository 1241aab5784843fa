/*
 * Builds service URLs and sends requests whose success answers are read as JSON; the One and
 * RemoteEngine clients both use it. The status and any error message reach the caller's exception
 * factory, and a body that deserializes to null also goes through that factory.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Core.Infrastructure.Integrations;

// JSON (web camelCase) over HTTP for the outside services; an error answer becomes the exception the caller chooses,
// with the message the service gave in its "error" field (null when it gave none).
internal static class JsonHttp
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Trailing slashes are trimmed from the base, so a base ending in "/" joined with "jobs" gives
    /// a single slash. The path is not escaped here; callers escape their own segments.
    /// </summary>
    public static Uri Url(string baseUrl, string path, string service) =>
        string.IsNullOrWhiteSpace(baseUrl)
            ? throw new InvalidOperationException($"URL do {service} nao configurada.")
            : new Uri($"{baseUrl.TrimEnd('/')}/{path}");

    public static async Task<T> SendAsync<T>(
        HttpClient client,
        HttpRequestMessage request,
        Func<int, string?, Exception> error,
        CancellationToken cancellationToken)
    {
        using var response = await client.SendAsync(request, cancellationToken);
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            throw error(status, await ReadErrorAsync(response, cancellationToken));
        }

        // A success body that deserializes to null, such as a literal JSON null, throws through
        // the caller's factory with the success status and "Resposta vazia.".
        return await response.Content.ReadFromJsonAsync<T>(Options, cancellationToken)
            ?? throw error(status, "Resposta vazia.");
    }

    /// <summary>
    /// Only a JSON object with a string "error" property yields a message. An empty or non-JSON
    /// body raises JsonException while parsing and gives null, so the caller falls back to its
    /// default text.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return body.RootElement.ValueKind == JsonValueKind.Object &&
                   body.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
