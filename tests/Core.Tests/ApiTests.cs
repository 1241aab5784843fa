using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Core.Tests;

// Calls the CORE API that stubs/run started (CORE_API_URL).
public sealed class ApiTests
{
    [Fact]
    public async Task StartAnswersThePageHealthAndRetiredImportKinds()
    {
        // Runs against a live API, so it needs the one stubs/run started.
        using var api = CoreServices.Api();
        Assert.Contains("CORE API ativa", await api.GetStringAsync("/"));
        Assert.Equal("ok", (await api.GetFromJsonAsync<JsonElement>("/api/health")).GetProperty("status").GetString());

        // The customers kind no longer imports and answers 410 Gone.
        using var form = new MultipartFormDataContent { { new ByteArrayContent("nome\nJoao\n"u8.ToArray()), "file", "clientes.csv" } };
        var retired = await api.PostAsync("/api/imports/customers/csv/preview", form);
        Assert.Equal(HttpStatusCode.Gone, retired.StatusCode);
        Assert.Contains("nao importa mais pessoas ou financeiro", await retired.Content.ReadAsStringAsync());
    }

    // The API hosted in the test answers a client that is not on this machine (no loopback address): without a One
    // token, only this machine's own jobs may look up or register products.
    [Fact]
    public async Task LookupAndStoreJobRegistrationRefuseAClientOfAnotherMachineWithoutToken()
    {
        await using var api = new WebApplicationFactory<Program>();
        using var client = api.CreateClient();
        // This is the header the RemoteEngine stub sends on the jobs it carries out. Here it comes
        // from a client that is not on loopback, so it must not open access.
        client.DefaultRequestHeaders.Add("X-Core-Remote-Job", "true");

        var lookup = await client.PostAsJsonAsync("/api/products/lookup", new { query = "7893500018353", branch = 1 });
        var register = await client.PostAsJsonAsync("/api/products/register",
            new { branch = 1, auditUser = "loja", product = new { barcode = "7890000000154", description = "Produto remoto" } });

        // Both codes are asserted together, so a failure shows both answers.
        Assert.Equal((HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized), (lookup.StatusCode, register.StatusCode));
    }
}
