/*
 * Checks sign-in, two-factor verification, licence checks, business-group context and the
 * migration catalog as CORE's services see them through One. SignInStaffAsync logs the staff user
 * in and then answers the two-factor challenge with the challenge id from that login; other test
 * classes reuse the access token it returns. Refusals come back in two forms. Licence and
 * permission gaps appear as validation results with messages. Errors One reports appear as
 * OneIntegrationException, carrying a status code, a message and a retry hint.
 */
using System.Net;
using Core.Application.Abstractions;
using Core.Application.Migration;
using Core.Application.One;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.Settings;
using Core.Infrastructure.Integrations;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

// Garrobex One through CORE's services against the One stand-in (users of stubs/one-data.json).
public sealed class OneTests
{
    private static readonly OneLoginRequest Common = new() { Email = "loja@cliente.example", Password = "loja-senha" };
    private static readonly OneLoginRequest Staff = new() { Email = "staff@garrobex.example", Password = "staff-senha" };
    private static readonly OneTwoFactorVerifyRequest StaffCode = new() { Code = "246810" };

    /// <summary>
    /// Login must come first: its ChallengeId is the only link to the challenge being answered, and
    /// only the verified response carries the access token.
    /// </summary>
    internal static async Task<string> SignInStaffAsync(IServiceProvider services)
    {
        var access = services.GetRequiredService<CoreOneAccessService>();
        var login = await access.LoginAsync(Staff, default);
        return (await access.VerifyTwoFactorAsync(login.Response.ChallengeId!, StaffCode, default)).Response.AccessToken!;
    }

    [Fact]
    public async Task LoginOfACommonUserIsRefusedForTheLicence()
    {
        using var services = CoreServices.Build();
        var result = await services.GetRequiredService<CoreOneAccessService>().LoginAsync(Common, default);

        // The login itself returns a token, since one is used below. The refusal is reported in
        // the validation result because the product is not licensed.
        Assert.False(result.Validation.Allowed);
        Assert.Contains(result.Validation.Messages, message => message.Contains("Produto CORE nao licenciado"));

        // The user's core:gestores:write stands for import commits, not for every permission.
        var settingsWrite = await services.GetRequiredService<CoreWriteAuthorizationService>().AuthorizeCoreAccessAsync(result.Response.AccessToken, "core:settings:write", default);
        Assert.Contains("Usuario One sem permissao funcional 'core:settings:write'.", settingsWrite.Messages);
    }

    [Fact]
    public async Task StaffLoginAsksFor2faAndAWrongPasswordIsRefusedWithOnesMessage()
    {
        using var services = CoreServices.Build();
        var access = services.GetRequiredService<CoreOneAccessService>();
        var login = await access.LoginAsync(Staff, default);
        Assert.True(login.Validation.RequiresTwoFactor);

        var wrongPassword = await Assert.ThrowsAsync<OneIntegrationException>(() => access.LoginAsync(Staff with { Password = "x" }, default));
        // A wrong password keeps One's own message and recommends no retry, unlike the 503 case
        // further down.
        Assert.Equal((401, "E-mail ou senha invalidos.", false), (wrongPassword.StatusCode, wrongPassword.Message, wrongPassword.RetryRecommended));

        var verified = await access.VerifyTwoFactorAsync(login.Response.ChallengeId!, StaffCode, default);
        // Verification marks the user verified and clears the 2FA requirement, but the licence
        // refusal still stands.
        Assert.True(verified.Response.User!.TwoFactorVerified);
        Assert.False(verified.Validation.RequiresTwoFactor);
        Assert.Contains(verified.Validation.Messages, message => message.Contains("Produto CORE nao licenciado"));

        // A staff user One signs in without a 2FA step stays verified when the current access is read again.
        var withoutCode = await access.LoginAsync(new() { Email = "suporte@garrobex.example", Password = "suporte-senha" }, default);
        Assert.False(withoutCode.Validation.RequiresTwoFactor);
        Assert.False((await access.GetCurrentAccessAsync(withoutCode.Response.AccessToken!, default)).RequiresTwoFactor);
    }

    [Fact]
    public async Task ContextPicksOneOfTheUsersBusinessGroupsAndCurrentAccessStaysRefused()
    {
        using var services = CoreServices.Build();
        var token = await SignInStaffAsync(services);
        var access = services.GetRequiredService<CoreOneAccessService>();

        // The business group of the request goes with every call; One refuses a group the user does not have.
        var settings = (await services.GetRequiredService<ICoreSettingsStore>().GetCoreAsync(default)).One;
        // Built directly with a group-20 context, so every call from this client asks for business
        // group 20.
        var inGroup20 = new OneCoreClient(services.GetRequiredService<IHttpClientFactory>(), new OneContextRequest { BusinessGroupId = 20 });
        Assert.Equal(20, (await inGroup20.GetCurrentUserAsync(settings, token, default)).ErpContext!.BusinessGroupId);
        var common = (await access.LoginAsync(Common, default)).Response.AccessToken!;
        // The same client with the common user's token is refused with 403, because group 20 is
        // not one of that user's groups.
        var refused = await Assert.ThrowsAsync<OneIntegrationException>(() => inGroup20.GetCurrentUserAsync(settings, common, default));
        Assert.Equal(403, refused.StatusCode);

        // Resolving picks group 20 and its principal CNPJ. Reading the current access afterwards
        // with the same token reports that group, still refused for lack of a licence.
        var context = (await access.ResolveContextAsync(token, new OneContextRequest { BusinessGroupId = 20 }, default)).Validation.Context;
        Assert.Equal((20, "44555666000172"), (context.BusinessGroupId, context.PrincipalCnpj));
        var current = await access.GetCurrentAccessAsync(token, default);
        Assert.Equal((20, false), (current.Context.BusinessGroupId, current.Allowed));
        Assert.Contains(current.Messages, message => message.Contains("Produto CORE nao licenciado"));
    }

    [Fact]
    public async Task CatalogKeepsOnlyExecutableQuerySetsAndAQueryWithoutChecksumIsRefused()
    {
        using var services = CoreServices.Build();
        var token = await SignInStaffAsync(services);
        var migration = services.GetRequiredService<MigrationCatalogService>();

        var catalog = await migration.GetCatalogAsync(token, new MigrationCatalogFilter(), CoreServices.Staff, default);
        // Flattening the single ERP's versions gives exactly two query sets, in this order.
        var querySets = Assert.Single(catalog.Erps).Versions.SelectMany(version => version.QuerySets).Select(querySet => querySet.QuerySetId);
        Assert.Equal(["alfa-produtos", "alfa-produtos-sem-checksum"], querySets);

        // Version 3 of the published set validates. Version 1 of the other set fails with a single
        // issue, the missing published checksum.
        var published = await migration.GetQueryAsync(token, "alfa-produtos", 3, default);
        Assert.True(published.IsValid, string.Join(" ", published.Issues));
        var withoutChecksum = await migration.GetQueryAsync(token, "alfa-produtos-sem-checksum", 1, default);
        Assert.False(withoutChecksum.IsValid);
        Assert.Equal(["Query sem checksum publicado."], withoutChecksum.Issues);
    }

    [Fact]
    public async Task AServerErrorOfOneRecommendsARetry()
    {
        // The handler answers 503 to every request, so the base URL, a local port with no server,
        // is never contacted.
        var client = new OneCoreClient(new FixedAnswer(HttpStatusCode.ServiceUnavailable, """{"error":"One em manutencao."}"""), new OneContextRequest());

        var error = await Assert.ThrowsAsync<OneIntegrationException>(() =>
            client.GetLicensedAppsAsync(new OneSettings { BaseUrl = "http://127.0.0.1:9/one" }, "token", default));

        // The message is the error property of One's JSON body, and a server error recommends a
        // retry.
        Assert.Equal((503, "One em manutencao.", true), (error.StatusCode, error.Message, error.RetryRecommended));
    }

    /// <summary>
    /// Serves as both handler and client factory, answering every request with the same status and
    /// body whatever its name or content.
    /// </summary>
    private sealed class FixedAnswer(HttpStatusCode status, string body) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler false keeps the shared handler alive when a client built from it is
        /// disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
