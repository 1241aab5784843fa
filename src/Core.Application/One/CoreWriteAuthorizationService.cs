/*
 * Decides whether the current One user may perform a CORE operation that needs a given permission,
 * and builds the user profile returned with that decision. Each public entry point loads the CORE
 * settings and then fetches the user and licensed apps from the One client with the caller's
 * bearer token. It then runs one shared set of checks that appends a readable denial message per
 * failed rule. Access is allowed only when no message was added. Values from the user's ERP
 * context generally take precedence over the user's own fields, and licensed store data from
 * matching apps is the last fallback.
 */
using Core.Application.Abstractions;
using Core.Domain.One;
using Core.Domain.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Application.One;

public sealed class CoreWriteAuthorizationService
{
    private readonly ICoreSettingsStore _settingsStore;
    private readonly IOneCoreClient _oneClient;

    public CoreWriteAuthorizationService(ICoreSettingsStore settingsStore, IOneCoreClient oneClient)
    {
        _settingsStore = settingsStore;
        _oneClient = oneClient;
    }

    /// <summary>
    /// Settings are loaded first because both One calls need settings.One. Unlike
    /// AuthorizeGestoresWriteAsync, this path does not require a linked Gestores identity.
    /// </summary>
    public async Task<CoreWriteAuthorization> AuthorizeCoreAccessAsync(string? bearerToken, string permission, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var user = await _oneClient.GetCurrentUserAsync(settings.One, bearerToken, cancellationToken);
        var apps = await _oneClient.GetLicensedAppsAsync(settings.One, bearerToken, cancellationToken);
        var messages = new List<string>();
        var context = user.ErpContext;
        var permissions = ResolvePermissions(user);
        // Staff status comes from the user's role, level, type or email, or from the context flag.
        // Staff skip the store/CNPJ licensing and store-scope checks, but must have 2FA verified.
        var isStaff = IsStaffUser(user) || (context?.IsStaff ?? false);

        AddCoreAccessMessages(settings.One.ProductCode, apps, user, context, isStaff, permissions, permission, messages);

        return new CoreWriteAuthorization
        {
            Allowed = messages.Count == 0,
            Permission = permission,
            Messages = messages,
            User = BuildWriteUser(user, isStaff, permissions, apps, settings.One.ProductCode)
        };
    }

    /// <summary>
    /// Runs the same checks as AuthorizeCoreAccessAsync plus an audit-identity rule. A non-staff
    /// user with no Gestores id, person id or login is denied even when the license and permission
    /// checks pass.
    /// </summary>
    public async Task<CoreWriteAuthorization> AuthorizeGestoresWriteAsync(string? bearerToken, string permission, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetCoreAsync(cancellationToken);
        var user = await _oneClient.GetCurrentUserAsync(settings.One, bearerToken, cancellationToken);
        var apps = await _oneClient.GetLicensedAppsAsync(settings.One, bearerToken, cancellationToken);
        var messages = new List<string>();
        var context = user.ErpContext;
        var permissions = ResolvePermissions(user);
        var isStaff = IsStaffUser(user) || (context?.IsStaff ?? false);

        AddCoreAccessMessages(settings.One.ProductCode, apps, user, context, isStaff, permissions, permission, messages);

        if (MissingGestoresAuditUser(user, context, isStaff))
        {
            messages.Add("Usuario One sem usuario Gestores vinculado para auditoria de escrita.");
        }

        return new CoreWriteAuthorization
        {
            Allowed = messages.Count == 0,
            Permission = permission,
            Messages = messages,
            User = BuildWriteUser(user, isStaff, permissions, apps, settings.One.ProductCode)
        };
    }

    /// <summary>
    /// Every failed rule adds its own message instead of stopping at the first failure, so the
    /// caller receives all reasons at once. Messages appear in the order the checks run below.
    /// </summary>
    private static void AddCoreAccessMessages(
        string productCode,
        IReadOnlyList<OneLicensedApp> apps,
        OneUserInfo user,
        OneErpContext? context,
        bool isStaff,
        IReadOnlyList<string> permissions,
        string permission,
        List<string> messages)
    {
        var hasLicensedGarrobexCore = HasLicensedCore(apps, productCode);
        if (!hasLicensedGarrobexCore)
        {
            messages.Add($"Produto {productCode} nao licenciado no One para este usuario/contexto.");
        }

        // This check runs only when the product is licensed at all, so an unlicensed product
        // yields one licensing message rather than two.
        if (hasLicensedGarrobexCore &&
            !isStaff &&
            !HasLicensedCoreForContext(
                apps,
                productCode,
                ResolveStoreId(user, apps, productCode),
                ResolvePrincipalCnpj(user, apps, productCode)))
        {
            messages.Add($"Produto {productCode} nao licenciado para a loja/CNPJ selecionado no One.");
        }

        // A null context skips this check. Only an explicit false from the context adds a message,
        // and the context's own message is used when it has text.
        if (context is not null && !context.OperationalAccessAllowed)
        {
            messages.Add(string.IsNullOrWhiteSpace(context.Message)
                ? "Contexto operacional nao autorizado pelo One."
                : context.Message);
        }

        if (!user.OperationalAccessAllowed)
        {
            messages.Add("Usuario sem contexto operacional autorizado pelo One.");
        }

        if (isStaff && !user.TwoFactorVerified)
        {
            messages.Add("Usuario staff precisa concluir 2FA antes de acessar esta area.");
        }

        if (context?.RequiresTenantSelection == true)
        {
            messages.Add("Selecione o contexto empresarial no One antes de operar o CORE.");
        }

        var selectedStoreId = ResolveStoreId(user, apps, productCode);
        var authorizedStoreIds = ResolveAuthorizedStoreIds(user, apps, productCode);
        // Skipped when no store is selected or no authorized store ids resolve. An empty
        // authorized list therefore means no restriction, not deny-all.
        if (!isStaff && selectedStoreId.HasValue && authorizedStoreIds.Count > 0 && !authorizedStoreIds.Contains(selectedStoreId.Value))
        {
            messages.Add($"Loja {selectedStoreId.Value} fora do escopo autorizado pelo One.");
        }

        // A blank permission always passes. Otherwise any of these grants it: an exact match,
        // core:*, or the group wildcard (for example "core:imports:*" grants
        // "core:imports:commit"). In addition, core:gestores:write grants the import-commit and
        // fiscal-review-apply permissions.
        var hasPermission =
            string.IsNullOrWhiteSpace(permission) ||
            HasPermission(permissions, permission) ||
            (permission is "core:imports:commit" or "core:fiscal-review:apply" && HasPermission(permissions, "core:gestores:write")) ||
            HasPermission(permissions, "core:*") ||
            HasPermission(permissions, ResolvePermissionGroup(permission));

        if (!hasPermission)
        {
            messages.Add($"Usuario One sem permissao funcional '{permission}'.");
        }
    }

    /// <summary>
    /// Builds the profile from the same sources the checks use. Each field prefers the context,
    /// then the user, then data from licensed stores of active apps for the product.
    /// </summary>
    private static CoreWriteUser BuildWriteUser(OneUserInfo user, bool isStaff, IReadOnlyList<string> permissions, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var context = user.ErpContext;
        var principalCnpj = ResolvePrincipalCnpj(user, apps, productCode);

        return new CoreWriteUser
        {
            OneUserId = user.Id,
            Email = user.Email,
            IsStaff = isStaff,
            BusinessGroupId = context?.BusinessGroupId ?? user.BusinessGroupId ?? ResolveLicensedBusinessGroupId(apps, productCode),
            BusinessGroupName = string.IsNullOrWhiteSpace(context?.BusinessGroupName)
                ? (string.IsNullOrWhiteSpace(user.BusinessGroupName) ? ResolveLicensedBusinessGroupName(apps, productCode) : user.BusinessGroupName)
                : context.BusinessGroupName,
            PrincipalCnpj = principalCnpj,
            StoreId = ResolveStoreId(user, apps, productCode),
            AuthorizedCnpjs = ResolveAuthorizedCnpjs(user, apps, productCode),
            AuthorizedStoreIds = ResolveOperationalStoreIds(user, apps, productCode),
            Permissions = permissions,
            GestoresUserId = context?.GestoresUserId ?? context?.IdUsuarioGestores ?? user.GestoresUserId ?? user.IdUsuarioGestores,
            GestoresPersonId = context?.GestoresPersonId ?? context?.IdPessoaGestores ?? user.GestoresPersonId ?? user.IdPessoaGestores,
            GestoresLogin = ResolveGestoresLogin(user, context, isStaff)
        };
    }

    private static bool HasLicensedCore(IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        return ActiveCoreApps(apps, productCode).Any();
    }

    /// <summary>
    /// An active app with no stores counts as licensed for every store. With neither a store id nor
    /// a CNPJ, any active store suffices. Otherwise an active store must match the store id or the
    /// digits-only CNPJ, so "12.345" and "12345" compare equal.
    /// </summary>
    private static bool HasLicensedCoreForContext(IReadOnlyList<OneLicensedApp> apps, string productCode, int? storeId, string cnpj)
    {
        var activeApps = ActiveCoreApps(apps, productCode).ToArray();
        if (activeApps.Length == 0)
        {
            return false;
        }

        if (activeApps.Any(app => app.Stores.Count == 0))
        {
            return true;
        }

        var normalizedCnpj = OnlyDigits(cnpj);
        if (!storeId.HasValue && string.IsNullOrWhiteSpace(normalizedCnpj))
        {
            return activeApps.SelectMany(app => app.Stores).Any(store => IsActive(store.Status));
        }

        return activeApps
            .SelectMany(app => app.Stores)
            .Where(store => IsActive(store.Status))
            .Any(store =>
                (storeId.HasValue && store.StoreId == storeId.Value) ||
                (!string.IsNullOrWhiteSpace(normalizedCnpj) && string.Equals(OnlyDigits(store.Cnpj), normalizedCnpj, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// An app matches when its status is active (blank counts as active), its contracted quantity
    /// is missing or positive, and any of Code, ProductCode or AppCode equals the product code,
    /// ignoring case and surrounding whitespace. The query is lazy and is re-evaluated by each
    /// caller.
    /// </summary>
    private static IEnumerable<OneLicensedApp> ActiveCoreApps(IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        return apps.Where(app =>
            IsActive(app.Status) &&
            HasAvailableQuantity(app) &&
            (IsSameCode(app.Code, productCode) || IsSameCode(app.ProductCode, productCode) || IsSameCode(app.AppCode, productCode)));
    }

    /// <summary>
    /// A null quantity is treated as unlimited. A zero or negative quantity disables the app.
    /// </summary>
    private static bool HasAvailableQuantity(OneLicensedApp app)
    {
        return !app.ContractedQuantity.HasValue || app.ContractedQuantity.Value > 0;
    }

    /// <summary>
    /// True only for non-staff users who have none of the eight id fields set and no non-blank
    /// login in the context or on the user. Staff never count as missing because
    /// ResolveGestoresLogin derives a login for them.
    /// </summary>
    private static bool MissingGestoresAuditUser(OneUserInfo user, OneErpContext? context, bool isStaff)
    {
        return !isStaff &&
            context?.GestoresUserId is null &&
            context?.IdUsuarioGestores is null &&
            context?.GestoresPersonId is null &&
            context?.IdPessoaGestores is null &&
            user.GestoresUserId is null &&
            user.IdUsuarioGestores is null &&
            user.GestoresPersonId is null &&
            user.IdPessoaGestores is null &&
            string.IsNullOrWhiteSpace(context?.GestoresLogin) &&
            string.IsNullOrWhiteSpace(user.GestoresLogin);
    }

    /// <summary>
    /// A non-blank context login wins over the user's login, and the result is trimmed. Non-staff
    /// without a login get an empty string, while staff fall back to a derived audit name.
    /// </summary>
    private static string ResolveGestoresLogin(OneUserInfo user, OneErpContext? context, bool isStaff)
    {
        var login = string.IsNullOrWhiteSpace(context?.GestoresLogin) ? user.GestoresLogin : context!.GestoresLogin;
        if (!string.IsNullOrWhiteSpace(login))
        {
            return login.Trim();
        }

        if (!isStaff)
        {
            return string.Empty;
        }

        return ResolveStaffAuditUser(user, context);
    }

    /// <summary>
    /// Tries the username, then the Gestores display name, then the email, in that order, and
    /// returns the first one that normalizes to non-blank text. Returns "staff" when none does.
    /// </summary>
    private static string ResolveStaffAuditUser(OneUserInfo user, OneErpContext? context)
    {
        var candidates = new[]
        {
            user.Username,
            context?.GestoresDisplayName,
            user.Email
        };

        foreach (var candidate in candidates)
        {
            var normalized = NormalizeAuditCandidate(candidate);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return "staff";
    }

    private static string NormalizeAuditCandidate(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var at = text.IndexOf('@');
        if (at > 0)
        {
            text = text[..at];
        }

        return text.Trim();
    }

    /// <summary>
    /// Matches "staff" in role, level or type, trimmed and case-insensitive, or an email ending in
    /// one fixed domain.
    /// </summary>
    private static bool IsStaffUser(OneUserInfo user)
    {
        return IsSameCode(user.Role, "staff")
            || IsSameCode(user.Level, "staff")
            || IsSameCode(user.Type, "staff")
            || user.Email.EndsWith("@staff-vendor.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank status counts as active. Otherwise the status must equal one of three codes,
    /// ignoring case and whitespace.
    /// </summary>
    private static bool IsActive(string status)
    {
        return string.IsNullOrWhiteSpace(status)
            || IsSameCode(status, "active")
            || IsSameCode(status, "ativo")
            || IsSameCode(status, "available");
    }

    /// <summary>
    /// Both sides are trimmed, so whitespace-only text compares as empty. Two nulls compare equal.
    /// </summary>
    private static bool IsSameCode(string? value, string? expected)
    {
        return string.Equals(value?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> ResolvePermissions(OneUserInfo user)
    {
        // Context permissions replace the user's permissions entirely when the context has at
        // least one; the two lists are not merged.
        return user.ErpContext?.Permissions.Count > 0 ? user.ErpContext.Permissions : user.Permissions;
    }

    private static bool HasPermission(IReadOnlyList<string> permissions, string permission)
    {
        // Returns false for a blank permission, unlike the caller, which treats a blank permission
        // as granted. A held core:* or the permission's group wildcard also counts as a match.
        return !string.IsNullOrWhiteSpace(permission) &&
            (permissions.Any(value => IsSameCode(value, permission)) ||
             permissions.Any(value => IsSameCode(value, "core:*")) ||
             permissions.Any(value => IsSameCode(value, ResolvePermissionGroup(permission))));
    }

    /// <summary>
    /// The group is everything before the last colon plus ":*", so "core:imports:commit" gives
    /// "core:imports:*". With no colon, or only a leading colon, the result is empty, and
    /// HasPermission rejects it.
    /// </summary>
    private static string ResolvePermissionGroup(string permission)
    {
        var separator = permission.LastIndexOf(':');
        return separator > 0 ? $"{permission[..separator]}:*" : string.Empty;
    }

    /// <summary>
    /// Keeps only digits, so formatted and plain CNPJs compare equal.
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Tries the context CNPJ, then the user's, then the CNPJ of the only licensed store. With zero
    /// or several licensed stores the result is empty. The value is returned as given, without
    /// normalizing it to digits.
    /// </summary>
    private static string ResolvePrincipalCnpj(OneUserInfo user, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var context = user.ErpContext;
        var explicitCnpj = string.IsNullOrWhiteSpace(context?.PrincipalCnpj) ? user.PrincipalCnpj : context!.PrincipalCnpj;
        if (!string.IsNullOrWhiteSpace(explicitCnpj))
        {
            return explicitCnpj;
        }

        var licensedStores = ResolveLicensedStores(apps, productCode);
        return licensedStores.Count == 1 ? licensedStores[0].Cnpj : string.Empty;
    }

    /// <summary>
    /// Combines store CNPJs, company CNPJs, licensed store CNPJs and the principal CNPJ; non-empty
    /// context lists replace the user's lists. Blank entries are dropped and duplicates removed
    /// case-insensitively. Differently formatted copies of the same CNPJ stay separate because
    /// nothing here strips them to digits.
    /// </summary>
    private static IReadOnlyList<string> ResolveAuthorizedCnpjs(OneUserInfo user, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var context = user.ErpContext;
        var authorizedStores = context?.AuthorizedStores.Count > 0 ? context.AuthorizedStores : user.AuthorizedStores;
        var authorizedCompanies = context?.AuthorizedCompanies.Count > 0 ? context.AuthorizedCompanies : user.AuthorizedCompanies;
        return authorizedStores.Select(store => store.Cnpj)
            .Concat(authorizedCompanies.Select(company => company.Cnpj))
            .Concat(ResolveLicensedStores(apps, productCode).Select(store => store.Cnpj))
            .Append(ResolvePrincipalCnpj(user, apps, productCode))
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Tries the context store, then the user's store, then the single authorized id. With several
    /// authorized ids the result is null, meaning no store is selected.
    /// </summary>
    private static int? ResolveStoreId(OneUserInfo user, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var context = user.ErpContext;
        if (context?.StoreId is not null)
        {
            return context.StoreId;
        }

        if (user.StoreId is not null)
        {
            return user.StoreId;
        }

        var authorizedStoreIds = ResolveAuthorizedStoreIds(user, apps, productCode);
        return authorizedStoreIds.Count == 1 ? authorizedStoreIds[0] : null;
    }

    /// <summary>
    /// Non-empty context ids replace the user's ids, and then licensed store ids are appended. Ids
    /// of zero or below are dropped, and duplicates are removed.
    /// </summary>
    private static IReadOnlyList<int> ResolveAuthorizedStoreIds(OneUserInfo user, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var context = user.ErpContext;
        return (context?.AuthorizedStoreIds.Count > 0 ? context.AuthorizedStoreIds : user.AuthorizedStoreIds)
            .Concat(ResolveLicensedStores(apps, productCode).Select(store => store.StoreId))
            .Where(storeId => storeId > 0)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Appends the selected store to the authorized ids. Because that store can come straight from
    /// the context or the user, it can appear here even when it lies outside the authorized list.
    /// </summary>
    private static IReadOnlyList<int> ResolveOperationalStoreIds(OneUserInfo user, IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var storeId = ResolveStoreId(user, apps, productCode);
        var authorizedStoreIds = ResolveAuthorizedStoreIds(user, apps, productCode);
        var ids = storeId is null
            ? Array.Empty<int>()
            : new[] { storeId.Value };

        return authorizedStoreIds.Concat(ids).Distinct().ToArray();
    }

    /// <summary>
    /// Keeps stores of matching active apps that are themselves active and have either a positive
    /// id or a non-blank CNPJ.
    /// </summary>
    private static IReadOnlyList<OneLicensedStore> ResolveLicensedStores(IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        return ActiveCoreApps(apps, productCode)
            .SelectMany(app => app.Stores)
            .Where(store => IsActive(store.Status))
            .Where(store => store.StoreId > 0 || !string.IsNullOrWhiteSpace(store.Cnpj))
            .ToArray();
    }

    /// <summary>
    /// When no positive id exists, FirstOrDefault returns the default, and this maps it to null.
    /// </summary>
    private static int? ResolveLicensedBusinessGroupId(IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        var id = ResolveLicensedStores(apps, productCode)
            .Select(store => store.BusinessGroupId)
            .FirstOrDefault(id => id > 0);

        return id > 0 ? id : null;
    }

    /// <summary>
    /// Returns the first non-blank group name, or an empty string when there is none.
    /// </summary>
    private static string ResolveLicensedBusinessGroupName(IReadOnlyList<OneLicensedApp> apps, string productCode)
    {
        return ResolveLicensedStores(apps, productCode)
            .Select(store => store.BusinessGroupName)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
            ?? string.Empty;
    }
}
