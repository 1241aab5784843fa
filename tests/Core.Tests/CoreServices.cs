/*
 * Gives the tests a ready CORE service provider, an HTTP client for the running API, and one staff
 * writing user shared by several test classes. Build layers its configuration so that later
 * sources win: the product code and branch defaults come first, environment variables can override
 * them, the data path comes next, and the caller's settings come last. Every provider gets its own
 * temporary folder, so stores kept under Core:DataPath do not leak between tests.
 */
using Core.Application;
using Core.Application.One;
using Core.Domain.One;
using Core.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace Core.Tests;

// Builds CORE's services as Program.cs joins them (AddCoreApplication + AddCoreInfrastructure), with the settings that
// stubs/run exports (stand-ins and PostgreSQL on loopback) and a fresh data folder per provider.
public static class CoreServices
{
    /// <summary>
    /// A staff writer in business group 10 whose one authorized CNPJ is that of the first Gestores
    /// branch. Its login "staff" is what GestoresTests expects to find as usuario_cadastro after a
    /// commit.
    /// </summary>
    public static readonly CoreWriteUser Staff = new()
    {
        OneUserId = 1,
        Email = "staff@garrobex.example",
        IsStaff = true,
        BusinessGroupId = 10,
        PrincipalCnpj = "11222333000181",
        AuthorizedCnpjs = ["11222333000181"],
        Permissions = ["core:*"],
        GestoresUserId = 7,
        GestoresLogin = "staff"
    };

    public static ServiceProvider Build(IDictionary<string, string?>? settings = null)
    {
        var dataPath = Path.Combine(Path.GetTempPath(), "core-tests", Guid.NewGuid().ToString("N"));
        // Order matters: environment variables come after the defaults, so for example
        // Core__Gestores__ConnectionString fills Core:Gestores:ConnectionString. The fresh data
        // path follows them, so the environment cannot move it, and the caller's settings override
        // everything.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Core:One:ProductCode"] = "CORE", ["Core:Gestores:Branch"] = "1" })
            .AddEnvironmentVariables()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Core:DataPath"] = dataPath })
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        // The content root is the same temporary data folder.
        services.AddSingleton<IHostEnvironment>(new TestHostEnvironment(dataPath));
        services.AddLogging();
        services.AddCoreApplication();
        services.AddCoreInfrastructure();
        // Each scope gets a new default OneContextRequest.
        services.AddScoped(_ => new OneContextRequest());
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Without CORE_API_URL this uses loopback port 5080, the same default that RemoteEngineStub
    /// uses for CoreBaseUrl.
    /// </summary>
    public static HttpClient Api() => new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("CORE_API_URL") ?? "http://127.0.0.1:5080") };

    private sealed class TestHostEnvironment(string contentRoot) : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = Environments.Production;
        public string ApplicationName { get; set; } = "Core.Tests";
        public string ContentRootPath { get; set; } = contentRoot;
        /// <summary>
        /// An empty file provider, so nothing can be read through the content root provider.
        /// </summary>
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }
}
