/*
 * Registers the infrastructure services behind the application's interfaces: the HTTP client
 * factory, data protection, the data path, the JSON stores, the certificate store, the MixFiscal
 * client, the Gestores repositories and the One and remote engine clients. Every class registered
 * here is a singleton except OneCoreClient, which is scoped, so each scope gets its own instance.
 */
using Core.Application.Abstractions;
using Core.Infrastructure.Gestores;
using Core.Infrastructure.MixFiscal;
using Core.Infrastructure.Integrations;
using Core.Infrastructure.Persistence;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreInfrastructure(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddDataProtection();
        services.AddSingleton<CoreDataPath>();
        services.AddSingleton<ICoreSettingsStore, JsonCoreSettingsStore>();
        services.AddSingleton<IImportBatchStore, JsonImportBatchStore>();
        services.AddSingleton<ISefazGtinCertificateStore, FileSefazGtinCertificateStore>();
        services.AddSingleton<IMixFiscalConsultaClient, MixFiscalConsultaClient>();
        services.AddSingleton<IGestoresSequenceService, GestoresSequenceService>();
        services.AddSingleton<IGestoresProductRepository, GestoresProductRepository>();
        services.AddSingleton<IGestoresImportRepository, GestoresImportRepository>();
        services.AddScoped<IOneCoreClient, OneCoreClient>();
        services.AddSingleton<IRemoteEngineJobClient, RemoteEngineJobClient>();
        return services;
    }
}
