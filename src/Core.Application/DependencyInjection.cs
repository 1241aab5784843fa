/*
 * Registers the application services with the dependency injection container through one extension
 * method, so a host calls AddCoreApplication once while building its service collection.
 * FiscalDescriptionService has no fields, so one shared instance can serve every caller; all other
 * services here are scoped, so each scope gets its own instance along with its scoped
 * dependencies.
 */
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.Migration;
using Core.Application.One;
using Core.Application.Products;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreApplication(this IServiceCollection services)
    {
        services.AddSingleton<FiscalDescriptionService>();
        services.AddSingleton<SqlSelectOnlyValidator>();
        services.AddScoped<ProductRegistrationService>();
        services.AddScoped<CsvImportService>();
        services.AddScoped<ImportBatchService>();
        services.AddScoped<ImportBatchCommitService>();
        services.AddScoped<ProductFiscalReviewService>();
        services.AddScoped<CoreOneAccessService>();
        services.AddScoped<CoreWriteAuthorizationService>();
        services.AddScoped<MigrationCatalogService>();
        services.AddScoped<DatabaseImportPreviewJobService>();
        services.AddScoped<DatabaseImportPreviewResultService>();
        // Returning the same collection lets the host chain further registrations.
        return services;
    }
}
