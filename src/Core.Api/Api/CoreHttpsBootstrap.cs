using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.Infrastructure.Persistence;

namespace Core.Api;

public sealed record CoreHttpsBootstrapResult
{
    public bool Enabled { get; init; }
    public int Port { get; init; }
    public X509Certificate2? Certificate { get; init; }
    public string CertificatePath { get; init; } = string.Empty;
    public IReadOnlyList<string> SuggestedAddresses { get; init; } = [];
}

public static class CoreHttpsBootstrap
{
    private const string CertificatePassword = "garrobex-core-local";

    public static CoreHttpsBootstrapResult Prepare(IConfiguration configuration, IWebHostEnvironment environment)
    {
        if (!configuration.GetValue<bool>("CoreHttps:Enabled"))
        {
            return new CoreHttpsBootstrapResult();
        }

        var port = configuration.GetValue("CoreHttps:Port", 5443);
        var certificatePath = new CoreDataPath(configuration, environment).File("core-https.pfx");
        var addresses = LocalAddresses();
        if (!File.Exists(certificatePath))
        {
            File.WriteAllBytes(certificatePath, CreateSelfSignedCertificate(addresses));
        }

        return new CoreHttpsBootstrapResult
        {
            Enabled = true,
            Port = port,
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, CertificatePassword),
            CertificatePath = certificatePath,
            SuggestedAddresses = addresses.Select(address => $"https://{address}:{port}").ToArray()
        };
    }

    private static byte[] CreateSelfSignedCertificate(IReadOnlyList<IPAddress> addresses)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Garrobex CORE", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Dns.GetHostName());
        foreach (var address in addresses)
        {
            names.AddIpAddress(address);
        }

        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return certificate.Export(X509ContentType.Pfx, CertificatePassword);
    }

    private static IReadOnlyList<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .Where(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Distinct()
            .ToArray();
}
