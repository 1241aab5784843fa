/*
 * Keeps one A1 (PKCS#12) certificate for the SEFAZ GTIN service on disk: the .pfx bytes, plus a
 * JSON file with the original file name and the Data-Protection-protected password. Saving loads
 * the certificate first, so a bad file or wrong password is rejected before anything is written.
 * Reading the status unprotects the password and loads the certificate again to report its subject
 * and expiry.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Settings;
using Microsoft.AspNetCore.DataProtection;

namespace Core.Infrastructure.Persistence;

public sealed class FileSefazGtinCertificateStore : ISefazGtinCertificateStore
{
    private readonly string _certificatePath;
    private readonly string _metadataPath;
    private readonly IDataProtector _passwordProtector;

    public FileSefazGtinCertificateStore(CoreDataPath dataPath, IDataProtectionProvider dataProtection)
    {
        // The purpose string isolates these payloads, so a different purpose string cannot
        // unprotect passwords already stored.
        _passwordProtector = dataProtection.CreateProtector("Core.SefazGtinCertificate.Password");
        _certificatePath = dataPath.File("sefaz-gtin-certificate.pfx");
        _metadataPath = dataPath.File("sefaz-gtin-certificate.json");
    }

    public async Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Both files are required; either one alone reads as not configured rather than failing.
        if (!File.Exists(_certificatePath) || !File.Exists(_metadataPath))
        {
            return new SefazGtinCertificateStatus { Message = "Certificado A1 nao configurado." };
        }

        var metadata = JsonSerializer.Deserialize<CertificateMetadata>(await File.ReadAllTextAsync(_metadataPath, cancellationToken))
            ?? throw new InvalidOperationException("Dados do certificado A1 ilegiveis.");
        // An Unprotect failure is not turned into the certificate message, since only Load maps
        // CryptographicException.
        using var certificate = Load(await File.ReadAllBytesAsync(_certificatePath, cancellationToken), _passwordProtector.Unprotect(metadata.Password));
        return BuildStatus(metadata.FileName, certificate, "Certificado A1 configurado.");
    }

    public async Task<SefazGtinCertificateStatus> SaveAsync(string fileName, byte[] certificateBytes, string password, CancellationToken cancellationToken)
    {
        using var certificate = Load(certificateBytes, password);
        // The certificate bytes are written before the metadata, and each overwrites any earlier
        // file.
        await File.WriteAllBytesAsync(_certificatePath, certificateBytes, cancellationToken);
        await File.WriteAllTextAsync(_metadataPath, JsonSerializer.Serialize(new CertificateMetadata(fileName, _passwordProtector.Protect(password))), cancellationToken);
        return BuildStatus(fileName, certificate, "Certificado A1 salvo.");
    }

    public Task RemoveAsync(CancellationToken cancellationToken)
    {
        // File.Delete does not throw for a missing file, so removing an absent certificate
        // succeeds.
        File.Delete(_certificatePath);
        File.Delete(_metadataPath);
        return Task.CompletedTask;
    }

    private static X509Certificate2 Load(byte[] bytes, string password)
    {
        try
        {
            // A corrupt file or a wrong password raises CryptographicException, which becomes one
            // message covering both cases.
            return X509CertificateLoader.LoadPkcs12(bytes, password);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("Certificado A1 invalido ou senha incorreta.");
        }
    }

    /// <summary>
    /// ValidUntil takes NotAfter, which X509Certificate2 reports in local time.
    /// </summary>
    private static SefazGtinCertificateStatus BuildStatus(string fileName, X509Certificate2 certificate, string message) =>
        new()
        {
            Configured = true,
            FileName = fileName,
            Subject = certificate.Subject,
            ValidUntil = certificate.NotAfter,
            Message = message
        };

    // Password: protected by ASP.NET Core Data Protection, whose keys live outside the data folder.
    private sealed record CertificateMetadata(string FileName, string Password);
}
