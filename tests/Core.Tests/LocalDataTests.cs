/*
 * Checks three kinds of state CORE keeps in its data folder. Core settings come from configuration
 * until a save overrides them. The SEFAZ GTIN certificate store opens a PFX with its password
 * before keeping it. The HTTPS bootstrap creates a certificate once and reuses it. The first two
 * go through the service provider, while the HTTPS test calls CoreHttpsBootstrap.Prepare directly
 * with an in-memory configuration and a minimal web environment.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.Api;
using Core.Application.Abstractions;
using Core.Domain.Settings;
using Core.Infrastructure.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace Core.Tests;

public sealed class LocalDataTests
{
    [Fact]
    public async Task SettingsComeFromConfigurationUntilSavedThenFromTheDataFolder()
    {
        // The configuration string "2" is read back as the integer branch.
        using var services = CoreServices.Build(new Dictionary<string, string?> { ["Core:Gestores:Branch"] = "2" });
        var store = services.GetRequiredService<ICoreSettingsStore>();
        var configured = await store.GetCoreAsync(CancellationToken.None);
        Assert.Equal(2, configured.Gestores.Branch);

        // Saving a copy built with with expressions is enough; the next read returns branch 5 and
        // cadastro branch 1, not the configured 2.
        await store.SaveAsync(configured with { Gestores = configured.Gestores with { Branch = 5, CadastroBranch = 1 } }, CancellationToken.None);
        var saved = await store.GetCoreAsync(CancellationToken.None);
        Assert.Equal((5, 1), (saved.Gestores.Branch, saved.Gestores.CadastroBranch));
    }

    [Fact]
    public async Task SefazCertificateIsAcceptedWithItsPasswordRefusedOtherwiseAndRemoved()
    {
        using var services = CoreServices.Build();
        var store = services.GetRequiredService<ISefazGtinCertificateStore>();
        using var key = RSA.Create(2048);
        // Self-signed RSA certificate valid for one year, exported as a password-protected PFX so
        // the store has a real file to open.
        using var certificate = new CertificateRequest("CN=LOJA TESTE:11222333000181", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
        var pfx = certificate.Export(X509ContentType.Pfx, "senha-a1");

        // A wrong password and bytes that are not a PFX are both refused, and neither attempt
        // leaves the store configured.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync("a1.pfx", pfx, "errada", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync("a1.pfx", [1, 2, 3], "senha-a1", CancellationToken.None));
        Assert.False((await store.GetStatusAsync(CancellationToken.None)).Configured);

        await store.SaveAsync("a1.pfx", pfx, "senha-a1", CancellationToken.None);
        // The metadata file the store writes in the data folder must not hold the password as
        // plain text.
        Assert.DoesNotContain("senha-a1", File.ReadAllText(services.GetRequiredService<CoreDataPath>().File("sefaz-gtin-certificate.json")));
        var status = await store.GetStatusAsync(CancellationToken.None);
        Assert.Equal((true, "a1.pfx", "CN=LOJA TESTE:11222333000181"), (status.Configured, status.FileName, status.Subject));

        await store.RemoveAsync(CancellationToken.None);
        Assert.False((await store.GetStatusAsync(CancellationToken.None)).Configured);
    }

    [Fact]
    public void AutomaticHttpsIsOffByDefaultAndReusesTheCertificateItMadeInTheDataFolder()
    {
        // A new root per run means no certificate from an earlier run can be found.
        var root = Path.Combine(Path.GetTempPath(), "core-tests", Guid.NewGuid().ToString("N"));
        var environment = new WebEnvironment(root);
        // An empty configuration leaves HTTPS off.
        Assert.False(CoreHttpsBootstrap.Prepare(new ConfigurationBuilder().Build(), environment).Enabled);

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["CoreHttps:Enabled"] = "true", ["CoreHttps:Port"] = "5449" })
            .Build();
        var first = CoreHttpsBootstrap.Prepare(configuration, environment);
        // The second Prepare against the same root must load the PFX the first one wrote, which
        // the equal thumbprints show.
        var second = CoreHttpsBootstrap.Prepare(configuration, environment);

        Assert.Equal((true, 5449, Path.Combine(root, "data", "core-https.pfx")), (first.Enabled, first.Port, first.CertificatePath));
        Assert.Equal(first.Certificate!.Thumbprint, second.Certificate!.Thumbprint);
        Assert.True(first.Certificate.HasPrivateKey);
    }

    /// <summary>
    /// Host environment whose content and web roots are both the temporary root, so the certificate
    /// lands in that root's data subfolder.
    /// </summary>
    private sealed class WebEnvironment(string root) : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = root;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "Core.Api";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = root;
        public string EnvironmentName { get; set; } = Environments.Production;
    }
}
