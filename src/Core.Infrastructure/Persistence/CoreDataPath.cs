/*
 * Resolves the data folder from Core:DataPath against the content root, defaulting to "data", and
 * creates the folder before handing out any file path inside it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Core.Infrastructure.Persistence;

public sealed class CoreDataPath
{
    public CoreDataPath(IConfiguration configuration, IHostEnvironment environment)
    {
        var configured = configuration["Core:DataPath"];
        // An absolute configured path replaces the content root, because Path.Combine drops
        // earlier parts when a later one is rooted.
        Root = Path.GetFullPath(Path.Combine(environment.ContentRootPath, string.IsNullOrWhiteSpace(configured) ? "data" : configured));
    }

    public string Root { get; }

    public string File(string name)
    {
        Directory.CreateDirectory(Root);
        return Path.Combine(Root, name);
    }
}
