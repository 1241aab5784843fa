using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IMixFiscalConsultaClient
{
    Task<IReadOnlyList<ProductLookupOption>> SearchProductsAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken);

    Task<ProductCandidate?> LookupProductAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken);
}
