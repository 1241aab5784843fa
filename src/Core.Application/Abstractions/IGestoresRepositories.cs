using Core.Domain.Gestores;
using Core.Domain.Imports;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IGestoresSequenceService
{
    Task<GestoresSequenceStatus> ValidateSequencesAsync(GestoresSettings settings, int branch, IReadOnlyList<string> tables, CancellationToken cancellationToken);
}

public interface IGestoresProductRepository
{
    Task<bool> IsBarcodeAvailableAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken);

    Task<ProductGestoresInfo> FindProductAsync(GestoresSettings settings, string barcode, CancellationToken cancellationToken);

    Task<ProductRegistrationResult> RegisterProductAsync(GestoresSettings settings, ProductRegistrationOptions options, CancellationToken cancellationToken);

    Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken cancellationToken);
}

public interface IGestoresImportRepository
{
    Task<ImportBatchCommitResult> CommitProductsAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken);

    Task<ImportBatchCommitResult> CommitPeopleAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken);

    Task<ImportBatchCommitResult> CommitFinancialTitlesAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken);

    Task<ImportBatchCommitResult> CommitProductPackagesAsync(GestoresSettings settings, ImportBatchRecord batch, ImportBatchCommitPlan plan, CancellationToken cancellationToken);
}
