/*
 * Tests CORE's checks on a One sign-in answer, the mapping of One stores and tenants to ERP branch
 * codes, and the SQL validator for migration queries. Each call to Validate builds and disposes
 * its own provider, so no test depends on state left by another.
 */
using Core.Application.Migration;
using Core.Application.One;
using Core.Domain.One;
using Core.Domain.Products;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public sealed class AccessTests
{
    /// <summary>
    /// An active CORE licence. Answers that carry it pass the licence check; the first case below
    /// leaves it out to get the "nao licenciado" message.
    /// </summary>
    private static readonly OneLicensedApp CoreLicence = new() { Status = "active", ProductCode = "CORE" };

    /// <summary>
    /// A new provider and scope are created for every call and disposed on return. The service is
    /// resolved from the scope and asked to validate for product code "CORE".
    /// </summary>
    private static CoreAccessValidation Validate(OneAuthResponse response)
    {
        using var services = CoreServices.Build();
        using var scope = services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<CoreOneAccessService>().Validate(response, "CORE");
    }

    [Fact]
    public void AccessValidationRefusesMissingLicenceStaffWithout2FaTenantSelectionAndStoresOutsideScope()
    {
        // A common user whose StoreId 3 lies outside AuthorizedStoreIds [1, 2]; each case below
        // changes one or two of these fields with `with`.
        var common = new OneUserInfo { Id = 5, Email = "loja@cliente.example", StoreId = 3, AuthorizedStoreIds = [1, 2] };

        // StoreId 1 is inside the scope, so the missing licence must be the only message, since
        // Assert.Equal compares the whole list.
        var unlicensed = Validate(new OneAuthResponse { AccessToken = "t", User = common with { StoreId = 1 } });
        Assert.Equal(["Produto CORE nao licenciado no One para este contexto."], unlicensed.Messages);

        // The licence is present, but store 3 is outside [1, 2]. Contains allows other messages
        // beside this one.
        var outside = Validate(new OneAuthResponse { AccessToken = "t", User = common, LicensedApps = [CoreLicence] });
        Assert.Contains("Loja 3 fora do escopo autorizado pelo One.", outside.Messages);

        // Staff with no store and 2FA not verified. The answer below has no AccessToken and
        // RequiresTwoFactor true, and it must be flagged as pending 2FA and not allowed.
        var staff = common with { Role = "staff", StoreId = null, TwoFactorVerified = false };
        var pending2Fa = Validate(new OneAuthResponse { User = staff, RequiresTwoFactor = true, LicensedApps = [CoreLicence] });
        Assert.True(pending2Fa.RequiresTwoFactor);
        Assert.False(pending2Fa.Allowed);

        // Staff with 2FA verified, no stores, one tenant (group 10) and no licence. Tenant
        // selection must be asked for, and no licence message may show at this stage.
        var tenants = Validate(new OneAuthResponse
        {
            AccessToken = "t",
            User = staff with { TwoFactorVerified = true, AuthorizedStoreIds = [] },
            ErpContext = new OneErpContext { AvailableTenants = [new OneAvailableTenant { BusinessGroupId = 10 }] }
        });
        Assert.True(tenants.RequiresTenantSelection);
        Assert.DoesNotContain(tenants.Messages, message => message.Contains("licenciado"));

        var allowed = Validate(new OneAuthResponse { AccessToken = "t", User = common with { StoreId = 1 }, LicensedApps = [CoreLicence] });
        Assert.True(allowed.Allowed);
        // Even an allowed common user with a licence gets no import preview capability.
        Assert.False(allowed.Capabilities.CanPreviewImports);
    }

    [Fact]
    public void BranchScopeMapperKeepsAuthorizedCnpjsAndMapsOneStoresWithoutRepeatingCodes()
    {
        // The authorized CNPJ is written with punctuation while branch 1's is bare digits, so
        // keeping branch 1 below means the filter compares digits only. Branch 2 carries the
        // tenant's CNPJ, which is not authorized, so it is dropped.
        var context = new CoreAccessContext
        {
            PrincipalCnpj = "11222333000181",
            AuthorizedCnpjs = ["11.222.333/0001-81"],
            AuthorizedStores = [new OneAuthorizedStore { Id = 2, Name = "Loja Centro", Cnpj = "11222333000181" }],
            AvailableTenants = [new OneAvailableTenant { BusinessGroupId = 2, BusinessGroupName = "Grupo", PrincipalCnpj = "44555666000172" }]
        };
        var branches = new[]
        {
            new ProductBranch { Code = 1, Cnpj = "11222333000181" },
            new ProductBranch { Code = 2, Cnpj = "44555666000172" }
        };

        Assert.Equal([1], CoreBranchScopeMapper.FilterAuthorizedBranches(branches, context).Select(branch => branch.Code));
        var mapped = CoreBranchScopeMapper.MapOneBranches(context);
        // Store Id 2 keeps code 2. The tenant, whose BusinessGroupId is also 2, gets code 3 and
        // does not reuse a code already taken.
        Assert.Equal([(2, "11222333000181"), (3, "44555666000172")], mapped.Select(branch => (branch.Code, branch.Cnpj)));
    }

    [Fact]
    public void SqlValidatorAcceptsSelectsAndRefusesEachForbiddenConstruction()
    {
        var validator = new SqlSelectOnlyValidator();
        // Keywords and a semicolon inside a string literal, a block comment and a line comment
        // must not trip any check. The trailing newline ends the line comment.
        Assert.True(validator.Validate("WITH p AS (SELECT codigo FROM produto) SELECT * FROM p WHERE nome <> 'drop; delete' /* alter */ -- update\n").IsValid);

        // A query of only whitespace yields exactly one issue.
        Assert.Equal(["SQL vazio."], validator.Validate(" ").Issues);
        Assert.Contains("A query precisa iniciar com SELECT ou WITH.", validator.Validate("UPDATE produto SET preco = 0").Issues);
        Assert.Contains("A query nao pode conter multiplas instrucoes nem ponto e virgula.", validator.Validate("SELECT 1; SELECT 2").Issues);
        // INTO inside a SELECT is refused as a command, and it is the only issue.
        Assert.Equal(["Comando nao permitido em query de migracao: INTO."], validator.Validate("SELECT * INTO copia FROM produto").Issues);
        Assert.Equal(["Construcao nao permitida em query de migracao: pg_sleep(."], validator.Validate("SELECT pg_sleep(5)").Issues);
        Assert.Equal(["Comando nao permitido em query de migracao: DROP."], validator.Validate("SELECT codigo FROM produto /*!50000 DROP TABLE produto */").Issues);
    }
}
