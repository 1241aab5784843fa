using Core.Domain.Imports;

namespace Core.Domain.Gestores;

public sealed record GestoresSequenceStatus(
    int OperationalBranch,
    int CadastroBranch,
    bool SharedCadastro,
    bool Ready,
    IReadOnlyList<string> RequiredTables,
    IReadOnlyList<string> MissingTables);

/// <summary>
/// Lists the tables whose sequences must exist before a batch of each kind can be committed.
/// </summary>
public static class GestoresSequenceTables
{
    public static IReadOnlyList<string> ProductRegistrationRequired { get; } = ["cad_produto", "cad_produto_barra"];

    /// <summary>
    /// The kind is normalized first, so aliases map to the same tables. Any other kind needs no
    /// tables.
    /// </summary>
    public static IReadOnlyList<string> ForImportKind(string kind)
    {
        return ImportBatchKinds.Normalize(kind) switch
        {
            ImportBatchKinds.Products => ProductRegistrationRequired,
            ImportBatchKinds.ProductPackages => ["cad_produto_embalagem"],
            _ => []
        };
    }
}
