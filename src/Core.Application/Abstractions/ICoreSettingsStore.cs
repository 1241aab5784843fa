using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ICoreSettingsStore
{
    Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken);

    Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken);
}
