using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Core.Tests;

// Calls the CORE API that stubs/run started (CORE_API_URL).
public sealed class ApiTests
{
    [Fact]
    public async Task StartAnswersThePageHealthAndRetiredImportKinds()
    {
        using var api = CoreServices.Api();
        Assert.Contains("CORE API ativa", await api.GetStringAsync("/"));
        Assert.Equal("ok", (await api.GetFromJsonAsync<JsonElement>("/api/health")).GetProperty("status").GetString());

        using var form = new MultipartFormDataContent { { new ByteArrayContent("nome\nJoao\n"u8.ToArray()), "file", "clientes.csv" } };
        var retired = await api.PostAsync("/api/imports/customers/csv/preview", form);
        Assert.Equal(HttpStatusCode.Gone, retired.StatusCode);
        Assert.Contains("nao importa mais pessoas ou financeiro", await retired.Content.ReadAsStringAsync());
    }
}
