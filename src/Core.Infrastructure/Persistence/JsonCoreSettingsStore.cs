/*
 * Loads and saves the core settings as indented web JSON in core-settings.json under the data
 * folder. Until that file exists, settings come from the "Core" configuration section.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Settings;
using Microsoft.Extensions.Configuration;

namespace Core.Infrastructure.Persistence;

public sealed class JsonCoreSettingsStore : ICoreSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IConfiguration _configuration;
    private readonly string _path;

    public JsonCoreSettingsStore(IConfiguration configuration, CoreDataPath dataPath)
    {
        _configuration = configuration;
        _path = dataPath.File("core-settings.json");
    }

    public async Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // A first read writes nothing, and a missing section gives a default CoreSettings.
            return _configuration.GetSection("Core").Get<CoreSettings>() ?? new CoreSettings();
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<CoreSettings>(stream, JsonOptions, cancellationToken) ?? new CoreSettings();
    }

    public async Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken)
    {
        // The whole file is rewritten on each save, and the same instance is returned.
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(settings, JsonOptions), cancellationToken);
        return settings;
    }
}
