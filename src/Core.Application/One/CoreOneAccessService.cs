/*
 * Decides whether a user authenticated by the One service may operate the configured product code,
 * and builds the access context and capability flags that go with that decision. Each public entry
 * point loads the core settings, calls the One client with the One section of those settings, and
 * hands the resulting auth response to Validate along with the configured product code. Validate
 * collects denial messages, and access is allowed only when none were added. The helpers merge
 * ERP-context data with user data, preferring the ERP context. They also filter licensed apps and
 * stores by active status, contracted quantity and product code.
 */
using Core.Application.Abstractions;
using Core.Domain.One;

namespace Core.Application.One;

public sealed class CoreOneAccessService
{
    private readonly ICoreSettingsStore settingsStore;
    private readonly IOneCoreClient oneClient;

    public CoreOneAccessService(ICoreSettingsStore settingsStore, IOneCoreClient oneClient)
    {
        this.settingsStore = settingsStore;
        this.oneClient = oneClient;
    }

    /// <summary>
    /// Passes the request through unchanged and returns the raw One response together with its
    /// validation, so callers get both the tokens and the access verdict.
    /// </summary>
    public async Task<OneAuthResult> LoginAsync(OneLoginRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var response = await oneClient.LoginAsync(settings.One, request, cancellationToken);
        return new OneAuthResult(response, Validate(response, settings.One.ProductCode));
    }

    /// <summary>
    /// The challenge id goes to the One client as given. Like LoginAsync, this validates against
    /// the product code read from settings on this call.
    /// </summary>
    public async Task<OneAuthResult> VerifyTwoFactorAsync(string challengeId, OneTwoFactorVerifyRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var response = await oneClient.VerifyTwoFactorAsync(settings.One, challengeId, request, cancellationToken);
        return new OneAuthResult(response, Validate(response, settings.One.ProductCode));
    }

    public async Task<OneAuthResult> ResolveContextAsync(string bearerToken, OneContextRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var response = await oneClient.ResolveContextAsync(settings.One, bearerToken, request, cancellationToken);
        // When the context call issues no new token, the caller's bearer token is put back into
        // the response. Validate then still sees a token, which feeds the staff two-factor
        // inference in Validate.
        if (string.IsNullOrWhiteSpace(response.AccessToken))
        {
            response = response with { AccessToken = bearerToken };
        }

        return new OneAuthResult(response, Validate(response, settings.One.ProductCode));
    }

    /// <summary>
    /// Builds the auth response from two separate One calls, current user and licensed apps,
    /// instead of a single login response, and returns only the validation.
    /// </summary>
    public async Task<CoreAccessValidation> GetCurrentAccessAsync(string bearerToken, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetCoreAsync(cancellationToken);
        var user = await oneClient.GetCurrentUserAsync(settings.One, bearerToken, cancellationToken);
        var licensedApps = await oneClient.GetLicensedAppsAsync(settings.One, bearerToken, cancellationToken);
        // If the user carries no ERP context, one is assembled from the user's own fields, with
        // the staff flag computed locally. Fields not set here keep the defaults of a new
        // OneErpContext.
        var response = new OneAuthResponse
        {
            AccessToken = bearerToken,
            User = user,
            LicensedApps = licensedApps,
            RequiresTwoFactor = user.RequiresTwoFactor,
            ErpContext = user.ErpContext ?? new OneErpContext
            {
                IsStaff = IsStaffUser(user),
                BusinessGroupId = user.BusinessGroupId,
                BusinessGroupName = user.BusinessGroupName,
                PrincipalCnpj = user.PrincipalCnpj,
                StoreId = user.StoreId,
                AuthorizedStoreIds = user.AuthorizedStoreIds,
                AuthorizedStores = user.AuthorizedStores,
                AuthorizedCompanies = user.AuthorizedCompanies,
                Permissions = user.Permissions,
                GestoresUserId = user.GestoresUserId,
                IdUsuarioGestores = user.IdUsuarioGestores,
                GestoresPersonId = user.GestoresPersonId,
                IdPessoaGestores = user.IdPessoaGestores,
                GestoresLogin = user.GestoresLogin
            }
        };

        return Validate(response, settings.One.ProductCode);
    }

    /// <summary>
    /// Each failed rule adds a message instead of returning early, so the caller sees every reason
    /// at once. The returned context and capabilities are built whether or not access is allowed.
    /// </summary>
    public CoreAccessValidation Validate(OneAuthResponse response, string productCode)
    {
        var messages = new List<string>();
        // A missing ERP context becomes a default instance, so every later check reads that
        // instance's defaults rather than failing on null.
        var erpContext = response.ErpContext ?? new OneErpContext();
        var isStaff = erpContext.IsStaff || IsStaffUser(response.User);
        var accessMode = isStaff ? "staff" : "common";
        // A staff user with tenants to choose from but no group, store, CNPJ or authorized list
        // yet must select a tenant, even if One did not set the flag.
        var requiresTenantSelection = erpContext.RequiresTenantSelection || RequiresStaffTenantSelection(erpContext, isStaff);
        var accessTokenIssued = !string.IsNullOrWhiteSpace(response.AccessToken);
        // Staff count as verified when the user flag is set, or when a token was issued and One
        // does not ask for 2FA. For example, a staff login with a token and RequiresTwoFactor
        // false is verified even if TwoFactorVerified is false.
        var twoFactorVerified = response.User?.TwoFactorVerified == true || (isStaff && accessTokenIssued && !response.RequiresTwoFactor);
        // Only staff can be marked as still needing 2FA here; for common users the requirement
        // comes solely from response.RequiresTwoFactor.
        var twoFactorRequired = isStaff && !twoFactorVerified;

        if (response.User is null)
        {
            messages.Add("Usuario One nao retornado no contexto de autenticacao.");
        }

        if (response.RequiresTwoFactor || twoFactorRequired)
        {
            messages.Add(isStaff ? "Usuario staff precisa concluir 2FA antes da area staff." : "Login exige etapa adicional informada pelo One.");
        }

        // The One-supplied message is preferred and a fixed text is used only when it is blank.
        if (!erpContext.OperationalAccessAllowed)
        {
            messages.Add(string.IsNullOrWhiteSpace(erpContext.Message) ? "Contexto operacional nao autorizado pelo One." : erpContext.Message);
        }

        if (requiresTenantSelection)
        {
            messages.Add("Selecione o contexto empresarial antes de operar o CORE.");
        }

        var hasLicensedCore = HasLicensedCore(response, productCode);
        // The licence message is suppressed while a tenant must still be chosen, because licensing
        // is judged per context and no context exists yet.
        if (!requiresTenantSelection && !hasLicensedCore)
        {
            messages.Add($"Produto {productCode} nao licenciado no One para este contexto.");
        }

        var context = BuildContext(response, productCode, accessMode, isStaff);
        // Authorized store ids come from three sources: the id list from the ERP context or user,
        // the ERP context's store objects, and the user's store objects.
        var authorizedStoreIds = ResolveAuthorizedStoreIds(erpContext, response.User)
            .Concat(erpContext.AuthorizedStores.Select(store => store.Id))
            .Concat(response.User?.AuthorizedStores.Select(store => store.Id) ?? Array.Empty<int>());
        var licensedStoreIds = ResolveLicensedStores(response, productCode)
            .Select(store => store.StoreId);
        // Licensed stores for the product also count as allowed. Ids of zero or below are dropped
        // and duplicates removed.
        var allowedStoreIds = authorizedStoreIds
            .Concat(licensedStoreIds)
            .Where(storeId => storeId > 0)
            .Distinct()
            .ToArray();

        // The store scope check is skipped for staff, when no store is selected, or when no
        // allowed ids are known. For example, selected store 7 with allowed ids [3, 5] adds a
        // message, while allowed ids [] adds none.
        if (!isStaff && context.StoreId.HasValue && allowedStoreIds.Length > 0 && !allowedStoreIds.Contains(context.StoreId.Value))
        {
            messages.Add($"Loja {context.StoreId.Value} fora do escopo autorizado pelo One.");
        }

        // Runs only when some active licence exists, so a product with no licence at all yields
        // just the earlier message rather than two.
        if (hasLicensedCore && !isStaff && !HasLicensedCoreForContext(response, productCode, context.StoreId, context.PrincipalCnpj))
        {
            messages.Add($"Produto {productCode} nao licenciado para a loja/CNPJ selecionado no One.");
        }

        var allowed = messages.Count == 0;

        return new CoreAccessValidation
        {
            Allowed = allowed,
            AccessMode = accessMode,
            RequiresTwoFactor = response.RequiresTwoFactor || twoFactorRequired,
            RequiresTenantSelection = requiresTenantSelection,
            Messages = messages,
            Context = context,
            Capabilities = BuildCapabilities(context, allowed)
        };
    }

    /// <summary>
    /// Returns false for common users and when no tenants are offered. Otherwise it returns true
    /// only when none of the five tenant indicators is present.
    /// </summary>
    private static bool RequiresStaffTenantSelection(OneErpContext context, bool isStaff)
    {
        if (!isStaff || context.AvailableTenants.Count <= 0)
        {
            return false;
        }

        var hasSelectedTenant = context.BusinessGroupId.HasValue
            || context.StoreId.HasValue
            || !string.IsNullOrWhiteSpace(context.PrincipalCnpj)
            || context.AuthorizedStores.Count > 0
            || context.AuthorizedCompanies.Count > 0;

        return !hasSelectedTenant;
    }

    /// <summary>
    /// Almost every capability needs both an allowed result and staff mode. CanApplyFiscalReview is
    /// the exception: every allowed common user gets it, while staff need an apply or gestores
    /// write permission.
    /// </summary>
    private static CoreAccessCapabilities BuildCapabilities(CoreAccessContext context, bool allowed)
    {
        var hasStaffScope = allowed && context.IsStaff;

        return new CoreAccessCapabilities
        {
            CanReadSettings = hasStaffScope && HasPermission(context.Permissions, "core:settings:read"),
            CanWriteSettings = hasStaffScope && HasPermission(context.Permissions, "core:settings:write"),
            CanAccessStaffArea = hasStaffScope && (
                HasPermission(context.Permissions, "core:imports:staff")
                || HasPermission(context.Permissions, "core:settings:read")
                || HasPermission(context.Permissions, "core:settings:write")
                || HasPermission(context.Permissions, "core:imports:preview")
                || HasPermission(context.Permissions, "core:migration:catalog")
                || HasPermission(context.Permissions, "core:connectors:execute")
                || HasPermission(context.Permissions, "core:remote-engine:jobs")
                || HasPermission(context.Permissions, "core:fiscal-review:lookup")),
            CanPreviewImports = hasStaffScope && HasPermission(context.Permissions, "core:imports:preview"),
            CanCommitImports = hasStaffScope && (
                HasPermission(context.Permissions, "core:imports:commit")
                || HasPermission(context.Permissions, "core:gestores:write")),
            CanUseMigrationCatalog = hasStaffScope && HasPermission(context.Permissions, "core:migration:catalog"),
            CanExecuteConnectors = hasStaffScope && HasPermission(context.Permissions, "core:connectors:execute"),
            CanSubmitRemoteEngineJobs = hasStaffScope && HasPermission(context.Permissions, "core:remote-engine:jobs"),
            CanApplyFiscalReview = allowed && (!context.IsStaff || HasPermission(context.Permissions, "core:fiscal-review:apply") || HasPermission(context.Permissions, "core:gestores:write")),
            CanLookupFiscalReview = hasStaffScope && HasPermission(context.Permissions, "core:fiscal-review:lookup")
        };
    }

    /// <summary>
    /// True when at least one licensed app passes the active, quantity and product code filters,
    /// regardless of store.
    /// </summary>
    private static bool HasLicensedCore(OneAuthResponse response, string productCode)
    {
        return ActiveCoreApps(response, productCode).Any();
    }

    /// <summary>
    /// Narrows the licence check to the selected store or CNPJ. It returns false with no matching
    /// apps and true at once if any matching app lists no stores, which is treated as unrestricted.
    /// </summary>
    private static bool HasLicensedCoreForContext(
        OneAuthResponse response,
        string productCode,
        int? storeId,
        string? cnpj)
    {
        var apps = ActiveCoreApps(response, productCode).ToArray();
        if (apps.Length == 0)
        {
            return false;
        }

        if (apps.Any(app => app.Stores.Count == 0))
        {
            return true;
        }

        var normalizedCnpj = OnlyDigits(cnpj);
        var hasCommercialContext = storeId.HasValue || !string.IsNullOrWhiteSpace(normalizedCnpj);
        // With neither store nor CNPJ selected, any active licensed store is enough.
        if (!hasCommercialContext)
        {
            return apps
                .SelectMany(app => app.Stores)
                .Any(store => IsActive(store.Status));
        }

        // A store matches by id or by CNPJ digits only, so a punctuated CNPJ and its bare digits
        // compare equal. Inactive stores never match.
        return apps
            .SelectMany(app => app.Stores)
            .Where(store => IsActive(store.Status))
            .Any(store =>
                (storeId.HasValue && store.StoreId == storeId.Value)
                || (!string.IsNullOrWhiteSpace(normalizedCnpj)
                    && string.Equals(OnlyDigits(store.Cnpj), normalizedCnpj, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// An app matches the product when any of its three code fields equals the product code,
    /// compared after trimming and ignoring case.
    /// </summary>
    private static IEnumerable<OneLicensedApp> ActiveCoreApps(OneAuthResponse response, string productCode)
    {
        return response.LicensedApps.Where(app =>
            IsActive(app.Status)
            && HasAvailableQuantity(app)
            && (IsSameCode(app.Code, productCode) || IsSameCode(app.ProductCode, productCode) || IsSameCode(app.AppCode, productCode)));
    }

    /// <summary>
    /// A null contracted quantity counts as unlimited. Zero or negative excludes the app.
    /// </summary>
    private static bool HasAvailableQuantity(OneLicensedApp app)
    {
        if (app.ContractedQuantity is null)
        {
            return true;
        }

        return app.ContractedQuantity > 0;
    }

    /// <summary>
    /// A user is staff when role, level or type equals "staff" ignoring case and surrounding
    /// spaces, or when the email ends with the fixed domain suffix. A null user is never staff.
    /// </summary>
    private static bool IsStaffUser(OneUserInfo? user)
    {
        if (user is null)
        {
            return false;
        }

        return IsSameCode(user.Role, "staff")
            || IsSameCode(user.Level, "staff")
            || IsSameCode(user.Type, "staff")
            || user.Email.EndsWith("@vendor.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces the effective context by taking each value from the ERP context first, then the
    /// user, and for some fields from licensed stores.
    /// </summary>
    private static CoreAccessContext BuildContext(OneAuthResponse response, string productCode, string accessMode, bool isStaff)
    {
        var user = response.User;
        var context = response.ErpContext ?? new OneErpContext();
        // Lists are taken whole from one source, not merged: a non-empty ERP-context list wins
        // outright over the user's list.
        var authorizedStores = context.AuthorizedStores.Count > 0
            ? context.AuthorizedStores
            : user?.AuthorizedStores ?? Array.Empty<OneAuthorizedStore>();
        // Licensed stores are reshaped as authorized stores so they join the authorized list. The
        // display name falls back to the business group name when the store name is blank.
        var licensedStoresAsAuthorized = ResolveLicensedStores(response, productCode)
            .Select(store => new OneAuthorizedStore
            {
                Id = store.StoreId,
                Name = string.IsNullOrWhiteSpace(store.StoreName) ? store.BusinessGroupName : store.StoreName,
                LegalName = store.StoreName,
                CompanyId = store.BusinessGroupId > 0 ? store.BusinessGroupId : null,
                Cnpj = store.Cnpj
            });
        // Licensed stores come after the authorized ones, so on an id or CNPJ clash the authorized
        // entry's data is kept.
        var effectiveAuthorizedStores = MergeAuthorizedStores(authorizedStores.Concat(licensedStoresAsAuthorized));
        var authorizedCompanies = context.AuthorizedCompanies.Count > 0
            ? context.AuthorizedCompanies
            : user?.AuthorizedCompanies ?? Array.Empty<OneAuthorizedCompany>();
        var authorizedStoreIds = ResolveOperationalStoreIds(context, user, effectiveAuthorizedStores);
        var permissions = context.Permissions.Count > 0
            ? context.Permissions
            : user?.Permissions ?? Array.Empty<string>();
        // Each id takes the first non-null value in this order: context English name, context
        // alternate name, then the same two on the user.
        var gestoresUserId = context.GestoresUserId ?? context.IdUsuarioGestores ?? user?.GestoresUserId ?? user?.IdUsuarioGestores;
        var gestoresPersonId = context.GestoresPersonId ?? context.IdPessoaGestores ?? user?.GestoresPersonId ?? user?.IdPessoaGestores;
        var gestoresLogin = ResolveGestoresLogin(user, context, isStaff);
        var principalCnpj = !string.IsNullOrWhiteSpace(context.PrincipalCnpj)
            ? context.PrincipalCnpj
            : user?.PrincipalCnpj ?? string.Empty;
        // With no principal CNPJ anywhere and exactly one effective store, that store's CNPJ
        // becomes the principal one.
        if (string.IsNullOrWhiteSpace(principalCnpj) && effectiveAuthorizedStores.Count == 1)
        {
            principalCnpj = effectiveAuthorizedStores[0].Cnpj;
        }

        // The first licensed store matching the selected store, the user's store or the principal
        // CNPJ is used only to fill in missing business group id and name.
        var licensedStore = ResolveLicensedStores(response, productCode)
            .FirstOrDefault(store =>
                (context.StoreId.HasValue && store.StoreId == context.StoreId.Value)
                || (user?.StoreId is not null && store.StoreId == user.StoreId.Value)
                || (!string.IsNullOrWhiteSpace(principalCnpj)
                    && string.Equals(OnlyDigits(store.Cnpj), OnlyDigits(principalCnpj), StringComparison.OrdinalIgnoreCase)));

        // CNPJs here are deduplicated as written, ignoring case, without reducing them to digits.
        // Blank values, including an empty principal CNPJ, are removed.
        var authorizedCnpjs = effectiveAuthorizedStores
            .Select(store => store.Cnpj)
            .Concat(authorizedCompanies.Select(company => company.Cnpj))
            .Append(principalCnpj)
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new CoreAccessContext
        {
            ProductCode = productCode,
            OneUserId = user?.Id ?? 0,
            Email = user?.Email ?? string.Empty,
            IsStaff = isStaff,
            AccessMode = accessMode,
            TenantId = context.TenantId,
            BusinessGroupId = context.BusinessGroupId ?? user?.BusinessGroupId ?? (licensedStore?.BusinessGroupId > 0 ? licensedStore.BusinessGroupId : null),
            BusinessGroupName = !string.IsNullOrWhiteSpace(context.BusinessGroupName)
                ? context.BusinessGroupName
                : !string.IsNullOrWhiteSpace(user?.BusinessGroupName)
                    ? user.BusinessGroupName
                    : licensedStore?.BusinessGroupName ?? string.Empty,
            PrincipalCnpj = principalCnpj,
            StoreId = ResolveStoreId(context, user, authorizedStoreIds),
            AuthorizedCnpjs = authorizedCnpjs,
            AuthorizedStoreIds = authorizedStoreIds,
            AuthorizedStores = effectiveAuthorizedStores,
            AvailableTenants = FilterAvailableTenants(context.AvailableTenants, response, productCode, isStaff),
            Permissions = permissions,
            GestoresUserId = gestoresUserId,
            GestoresPersonId = gestoresPersonId,
            GestoresLogin = gestoresLogin,
            GestoresDisplayName = context.GestoresDisplayName
        };
    }

    /// <summary>
    /// Compares after trimming both sides and ignoring case. Two nulls are equal, while a null and
    /// a non-null value are not.
    /// </summary>
    private static bool IsSameCode(string? value, string expected)
    {
        return string.Equals(value?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A permission is granted by an exact entry, by the global core:* entry, or by its group
    /// wildcard. For example, core:settings:read is also granted by core:settings:*.
    /// </summary>
    private static bool HasPermission(IReadOnlyList<string> permissions, string permission)
    {
        return !string.IsNullOrWhiteSpace(permission)
            && (permissions.Any(value => IsSameCode(value, permission))
                || permissions.Any(value => IsSameCode(value, "core:*"))
                || permissions.Any(value => IsSameCode(value, ResolvePermissionGroup(permission))));
    }

    /// <summary>
    /// Cuts at the last colon, so core:imports:preview becomes core:imports:*. Input with no colon,
    /// or only a leading one, yields an empty string.
    /// </summary>
    private static string ResolvePermissionGroup(string permission)
    {
        var separatorIndex = permission.LastIndexOf(':');

        return separatorIndex > 0
            ? $"{permission[..separatorIndex]}:*"
            : string.Empty;
    }

    /// <summary>
    /// Keeps digit characters only, so punctuation in a CNPJ is ignored. Null becomes an empty
    /// string.
    /// </summary>
    private static string OnlyDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// An explicit context store wins. When a business group is set with context store ids, the
    /// result is that id if there is exactly one and null otherwise, without falling back to the
    /// user. After that the user's store is used, then the only authorized id if there is exactly
    /// one.
    /// </summary>
    private static int? ResolveStoreId(OneErpContext context, OneUserInfo? user, IReadOnlyList<int> authorizedStoreIds)
    {
        if (context.StoreId.HasValue)
        {
            return context.StoreId;
        }

        if (context.BusinessGroupId.HasValue && context.AuthorizedStoreIds.Count > 0)
        {
            return context.AuthorizedStoreIds.Count == 1 ? context.AuthorizedStoreIds[0] : null;
        }

        if (user?.StoreId is not null)
        {
            return user.StoreId;
        }

        return authorizedStoreIds.Count == 1 ? authorizedStoreIds[0] : null;
    }

    /// <summary>
    /// The user's list is used only when the context list is empty; a null user gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<int> ResolveAuthorizedStoreIds(OneErpContext context, OneUserInfo? user)
    {
        return context.AuthorizedStoreIds.Count > 0
            ? context.AuthorizedStoreIds
            : user?.AuthorizedStoreIds ?? Array.Empty<int>();
    }

    /// <summary>
    /// Union of the id list, the merged store objects and the selected store. Ids below one are
    /// dropped, and duplicates removed with first-seen order kept.
    /// </summary>
    private static IReadOnlyList<int> ResolveOperationalStoreIds(
        OneErpContext context,
        OneUserInfo? user,
        IReadOnlyList<OneAuthorizedStore> authorizedStores)
    {
        var authorizedStoreIds = ResolveAuthorizedStoreIds(context, user);
        var selectedStoreId = ResolveStoreId(context, user, authorizedStoreIds);

        return authorizedStoreIds
            .Concat(authorizedStores.Select(store => store.Id))
            .Concat(selectedStoreId.HasValue ? new[] { selectedStoreId.Value } : Array.Empty<int>())
            .Where(storeId => storeId > 0)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Stores from all matching apps, filtered to active ones that have a positive id or a CNPJ. An
    /// unrestricted app with no stores contributes nothing.
    /// </summary>
    private static IReadOnlyList<OneLicensedStore> ResolveLicensedStores(OneAuthResponse response, string productCode)
    {
        return ActiveCoreApps(response, productCode)
            .SelectMany(app => app.Stores)
            .Where(store => IsActive(store.Status))
            .Where(store => store.StoreId > 0 || !string.IsNullOrWhiteSpace(store.Cnpj))
            .ToArray();
    }

    /// <summary>
    /// Without any licensed store, tenants pass through unfiltered. Otherwise only tenants whose
    /// business group id or principal CNPJ digits match a licensed store survive.
    /// </summary>
    private static IReadOnlyList<OneAvailableTenant> FilterAvailableTenants(
        IReadOnlyList<OneAvailableTenant> tenants,
        OneAuthResponse response,
        string productCode,
        bool isStaff)
    {
        var licensedStores = ResolveLicensedStores(response, productCode);
        if (licensedStores.Count == 0)
        {
            return tenants;
        }

        // A staff user with no offered tenants gets a list synthesized from licensed stores.
        // Common users keep their empty list.
        var effectiveTenants = tenants.Count == 0 && isStaff
            ? BuildAvailableTenantsFromLicensedStores(licensedStores)
            : tenants;
        if (effectiveTenants.Count == 0)
        {
            return effectiveTenants;
        }

        var licensedGroupIds = licensedStores
            .Where(store => store.BusinessGroupId > 0)
            .Select(store => store.BusinessGroupId)
            .ToHashSet();
        var licensedCnpjs = licensedStores
            .Select(store => OnlyDigits(store.Cnpj))
            .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return effectiveTenants
            .Where(tenant =>
                (tenant.BusinessGroupId.HasValue && licensedGroupIds.Contains(tenant.BusinessGroupId.Value))
                || (!string.IsNullOrWhiteSpace(tenant.PrincipalCnpj)
                    && licensedCnpjs.Contains(OnlyDigits(tenant.PrincipalCnpj))))
            .ToArray();
    }

    /// <summary>
    /// Groups licensed stores into tenants, skipping a store whose group id or CNPJ digits already
    /// appear. For example, two stores in group 4 yield one tenant named after the first store's
    /// group.
    /// </summary>
    private static IReadOnlyList<OneAvailableTenant> BuildAvailableTenantsFromLicensedStores(IReadOnlyList<OneLicensedStore> stores)
    {
        var tenants = new List<OneAvailableTenant>();
        foreach (var store in stores)
        {
            var cnpj = OnlyDigits(store.Cnpj);
            if (tenants.Any(tenant =>
                    (store.BusinessGroupId > 0 && tenant.BusinessGroupId == store.BusinessGroupId)
                    || (!string.IsNullOrWhiteSpace(cnpj) && string.Equals(OnlyDigits(tenant.PrincipalCnpj), cnpj, StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            tenants.Add(new OneAvailableTenant
            {
                BusinessGroupId = store.BusinessGroupId > 0 ? store.BusinessGroupId : null,
                BusinessGroupName = string.IsNullOrWhiteSpace(store.BusinessGroupName) ? store.StoreName : store.BusinessGroupName,
                PrincipalCnpj = store.Cnpj
            });
        }

        return tenants;
    }

    /// <summary>
    /// A trimmed context login wins over the user's. When both are blank, common users get an empty
    /// string and staff get a derived audit name.
    /// </summary>
    private static string ResolveGestoresLogin(OneUserInfo? user, OneErpContext context, bool isStaff)
    {
        var normalizedContextLogin = context.GestoresLogin?.Trim();
        var normalizedUserLogin = user?.GestoresLogin?.Trim();
        var login = !string.IsNullOrWhiteSpace(normalizedContextLogin)
            ? normalizedContextLogin
            : normalizedUserLogin ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(login))
        {
            return login;
        }

        if (!isStaff)
        {
            return string.Empty;
        }

        return ResolveStaffAuditUser(user, context);
    }

    /// <summary>
    /// Tries username, then Gestores display name, then email, and falls back to the literal
    /// "staff" when all are blank.
    /// </summary>
    private static string ResolveStaffAuditUser(OneUserInfo? user, OneErpContext context)
    {
        var candidates = new[]
        {
            user?.Username,
            context.GestoresDisplayName,
            user?.Email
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
        var normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var atIndex = normalized.IndexOf('@');
        if (atIndex > 0)
        {
            normalized = normalized[..atIndex];
        }

        return normalized.Trim();
    }

    /// <summary>
    /// Keeps the first store for each positive id or CNPJ digit string, in input order. Stores with
    /// neither a positive id nor a CNPJ are dropped.
    /// </summary>
    private static IReadOnlyList<OneAuthorizedStore> MergeAuthorizedStores(IEnumerable<OneAuthorizedStore> stores)
    {
        var merged = new List<OneAuthorizedStore>();
        foreach (var store in stores.Where(store => store.Id > 0 || !string.IsNullOrWhiteSpace(store.Cnpj)))
        {
            var cnpj = OnlyDigits(store.Cnpj);
            if (merged.Any(existing =>
                    (store.Id > 0 && existing.Id == store.Id)
                    || (!string.IsNullOrWhiteSpace(cnpj) && string.Equals(OnlyDigits(existing.Cnpj), cnpj, StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            merged.Add(store);
        }

        return merged;
    }

    /// <summary>
    /// A blank status counts as active, as do active, ativo and available in any case.
    /// </summary>
    private static bool IsActive(string? status)
    {
        return string.IsNullOrWhiteSpace(status)
            || IsSameCode(status, "active")
            || IsSameCode(status, "ativo")
            || IsSameCode(status, "available");
    }
}
