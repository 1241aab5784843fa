/*
 * Settings for the One service, the Gestores database, the remote engine and MixFiscal, grouped
 * under CoreSettings, plus the status shown for the SEFAZ GTIN certificate. Each section defaults
 * to a new instance, and ProductCode defaults to CORE.
 */
namespace Core.Domain.Settings;

public sealed record CoreSettings
{
    public OneSettings One { get; init; } = new();
    public GestoresSettings Gestores { get; init; } = new();
    public RemoteEngineSettings RemoteEngine { get; init; } = new();
    public MixFiscalSettings MixFiscal { get; init; } = new();
}

public sealed record OneSettings
{
    public string BaseUrl { get; init; } = string.Empty;
    public string ProductCode { get; init; } = "CORE";
}

public sealed record GestoresSettings
{
    /// <summary>
    /// A blank value makes GestoresDatabase.RunAsync throw its connection error before any
    /// connection is tried.
    /// </summary>
    public string ConnectionString { get; init; } = string.Empty;
    public int Branch { get; init; }
    /// <summary>
    /// Zero means products are registered under the branch passed in:
    /// GestoresDatabase.CadastroBranch gives 3 for branch 3 with a setting of 0, and 1 with a
    /// setting of 1.
    /// </summary>
    public int CadastroBranch { get; init; }
}

public sealed record RemoteEngineSettings
{
    public string BaseUrl { get; init; } = string.Empty;
}

public sealed record MixFiscalSettings
{
    public string BaseUrl { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
}

public sealed record SefazGtinCertificateStatus
{
    public bool Configured { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public DateTimeOffset? ValidUntil { get; init; }
    public string Message { get; init; } = string.Empty;
}
