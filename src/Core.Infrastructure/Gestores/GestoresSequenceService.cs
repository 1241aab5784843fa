/*
 * Reports whether the sequence tables a caller names are ready for a branch, together with the
 * registration branch that GestoresDatabase.CadastroBranch maps it to.
 */
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Settings;

namespace Core.Infrastructure.Gestores;

public sealed class GestoresSequenceService : IGestoresSequenceService
{
    public async Task<GestoresSequenceStatus> ValidateSequencesAsync(GestoresSettings settings, int branch, IReadOnlyList<string> tables, CancellationToken cancellationToken)
    {
        var cadastroBranch = GestoresDatabase.CadastroBranch(settings, branch);
        var missing = await GestoresDatabase.RunAsync(settings, connection => GestoresDatabase.MissingTablesAsync(connection, branch, tables, cancellationToken), cancellationToken);
        // The third argument flags a registration branch that differs from the requested one, and
        // readiness means no table came back missing; e.g. branch 2 mapped to 1 with nothing
        // missing gives (2, 1, true, true, tables, empty).
        return new GestoresSequenceStatus(branch, cadastroBranch, cadastroBranch != branch, missing.Count == 0, tables, missing);
    }
}
