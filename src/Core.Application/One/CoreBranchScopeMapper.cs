/*
 * Turns the stores, CNPJs and tenants that an access context authorizes into ProductBranch lists.
 * It can either filter an existing branch list or build a new one from the context, and both paths
 * compare CNPJs by their digits only, so formatting punctuation does not matter. Building adds
 * entries in a fixed order: listed stores, then the principal store, then loose CNPJs, then
 * tenants. AddBranch drops any later entry whose code or CNPJ digits repeat an earlier one, so
 * earlier sources win.
 */
using Core.Domain.One;
using Core.Domain.Products;

namespace Core.Application.One;

public static class CoreBranchScopeMapper
{
    public static IReadOnlyList<ProductBranch> FilterAuthorizedBranches(
        IReadOnlyList<ProductBranch> branches,
        CoreAccessContext context)
    {
        // Only values with exactly 14 digits after stripping count: "12.345.678/0001-90" becomes
        // 12345678000190 and qualifies, while a shorter or empty value is ignored, so a context
        // with no valid CNPJ yields an empty result.
        var allowed = context.AuthorizedStores
            .Select(s => OnlyDigits(s.Cnpj))
            .Concat(context.AuthorizedCnpjs.Select(OnlyDigits))
            .Where(cnpj => cnpj.Length == 14)
            .ToHashSet(StringComparer.Ordinal);
        return branches.Where(branch => allowed.Contains(OnlyDigits(branch.Cnpj))).ToArray();
    }

    public static IReadOnlyList<ProductBranch> MapOneBranches(CoreAccessContext context)
    {
        var branches = new List<ProductBranch>();
        foreach (var store in context.AuthorizedStores)
        {
            AddBranch(
                branches,
                PreferredCode(branches, store.Id),
                string.IsNullOrWhiteSpace(store.Name) ? $"Filial {store.Id}" : store.Name,
                string.IsNullOrWhiteSpace(store.LegalName) ? store.Name : store.LegalName,
                store.Cnpj,
                store.City,
                store.Uf,
                store.TaxRegime);
        }

        // Falls back to the first authorized store id when StoreId is null. With no ids this is 0,
        // and the entry is still added when a principal CNPJ exists, taking the next free code.
        var storeId = context.StoreId ?? context.AuthorizedStoreIds.FirstOrDefault();
        if (storeId > 0 || !string.IsNullOrWhiteSpace(context.PrincipalCnpj))
        {
            AddBranch(
                branches,
                PreferredCode(branches, storeId),
                string.IsNullOrWhiteSpace(context.BusinessGroupName) ? "Filial autorizada no One" : context.BusinessGroupName,
                context.BusinessGroupName,
                context.PrincipalCnpj);
        }

        // Loose CNPJs carry no id of their own, so each one always takes the next free code.
        foreach (var cnpj in context.AuthorizedCnpjs)
        {
            AddBranch(branches, NextCode(branches), "Filial " + OnlyDigits(cnpj), string.Empty, cnpj);
        }

        foreach (var tenant in context.AvailableTenants)
        {
            // A tenant with neither a group id nor a CNPJ has nothing to identify it by, so it is
            // skipped.
            if (tenant.BusinessGroupId is null && string.IsNullOrWhiteSpace(tenant.PrincipalCnpj))
            {
                continue;
            }

            var name = string.IsNullOrWhiteSpace(tenant.BusinessGroupName) ? "Grupo empresarial autorizado no One" : tenant.BusinessGroupName;
            AddBranch(
                branches,
                PreferredCode(branches, tenant.BusinessGroupId.GetValueOrDefault()),
                name,
                name,
                tenant.PrincipalCnpj);
        }

        return branches.Where(branch => branch.Code > 0).ToArray();
    }

    private static void AddBranch(
        List<ProductBranch> branches,
        int code,
        string name,
        string legalName,
        string? cnpj,
        string? city = "",
        string? uf = "",
        string? taxRegime = "")
    {
        var normalizedCnpj = OnlyDigits(cnpj);
        // An entry is skipped when its code is already taken or its non-empty CNPJ digits match an
        // existing branch; an empty CNPJ never counts as a duplicate, so such entries are
        // deduplicated by code alone.
        if (branches.Any(branch => branch.Code == code ||
            !string.IsNullOrWhiteSpace(normalizedCnpj) && string.Equals(OnlyDigits(branch.Cnpj), normalizedCnpj, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        branches.Add(new ProductBranch
        {
            Code = code,
            Name = string.IsNullOrWhiteSpace(name) ? $"Filial {code}" : name,
            LegalName = legalName,
            Cnpj = cnpj,
            City = city,
            Uf = uf,
            TaxRegime = taxRegime
        });
    }

    private static int PreferredCode(IReadOnlyCollection<ProductBranch> branches, int preferred)
    {
        // Uses the given id as the code when it is positive and still free; otherwise falls back
        // to NextCode. For example, store id 7 becomes code 7 unless 7 is already taken.
        return preferred > 0 && branches.All(branch => branch.Code != preferred) ? preferred : NextCode(branches);
    }

    private static int NextCode(IReadOnlyCollection<ProductBranch> branches)
    {
        // Starts at Count + 1 and steps past taken codes: existing codes {2, 3} give a start of 3,
        // which is taken, so the result is 4.
        var code = branches.Count + 1;
        while (branches.Any(branch => branch.Code == code))
        {
            code++;
        }

        return code;
    }

    private static string OnlyDigits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
