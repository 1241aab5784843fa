// Stand-in of Garrobex One, the sign-in and licence service CORE asks: login (a 2FA challenge for users with a code),
// business-group context, current user, licensed apps, migration catalog, published queries and RemoteEngine job
// tickets. Users, business groups, catalog and queries come from one-data.json; tokens, 2FA challenges and tickets
// live in memory. Licensed apps are ALWAYS an empty list: no user is ever licensed for CORE here.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public static class OneStub
{
    public static void MapOneStub(this WebApplication app)
    {
        var data = JsonSerializer.Deserialize<OneData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "one-data.json")), JsonSerializerOptions.Web)!;
        var sessions = new ConcurrentDictionary<string, OneSession>();
        var challenges = new ConcurrentDictionary<string, OneUser>();
        var tickets = new ConcurrentDictionary<string, OneTicket>();
        var one = app.MapGroup("/one");

        one.MapPost("/auth/login", (OneLogin body) =>
        {
            var user = data.Users.FirstOrDefault(candidate => string.Equals(candidate.Email, body.Email, StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != body.Password)
            {
                return Error(401, "E-mail ou senha invalidos.");
            }

            if (string.IsNullOrEmpty(user.TwoFactorCode))
            {
                return SignIn(new OneSession(user, user.BusinessGroupIds[0], false));
            }

            var challengeId = Guid.NewGuid().ToString("N");
            challenges[challengeId] = user;
            return Results.Ok(new { requiresTwoFactor = true, challengeId });
        });

        one.MapPost("/auth/2fa/challenges/{challengeId}/verify", (string challengeId, OneCode body) =>
            challenges.TryGetValue(challengeId, out var user) && user.TwoFactorCode == body.Code && challenges.TryRemove(challengeId, out _)
                ? SignIn(new OneSession(user, user.BusinessGroupIds[0], true))
                : Error(401, "Codigo 2FA invalido ou desafio expirado."));

        one.MapPost("/auth/context", (HttpRequest request, OneContext body) => WithSession(request, session =>
        {
            if (body.BusinessGroupId is not { } groupId || !session.User.BusinessGroupIds.Contains(groupId))
            {
                return Error(403, "Grupo empresarial nao autorizado para o usuario.");
            }

            var selected = sessions[Bearer(request)] = session with { BusinessGroupId = groupId };
            return Results.Ok(AuthAnswer(Bearer(request), selected));
        }));

        one.MapGet("/me", (HttpRequest request) => WithSession(request, session => Results.Ok(UserInfo(session))));

        one.MapGet("/me/licensed-apps", (HttpRequest request) => WithSession(request, _ => Results.Ok(Array.Empty<object>())));

        one.MapGet("/migration/catalog", (HttpRequest request, string? productCode) => WithSession(request, _ =>
            Results.Ok(string.Equals(productCode, (string?)data.Catalog["productCode"], StringComparison.OrdinalIgnoreCase)
                ? data.Catalog
                : new JsonObject { ["productCode"] = productCode, ["erps"] = new JsonArray() })));

        one.MapGet("/migration/query-sets/{querySetId}/versions/{version:int}", (HttpRequest request, string querySetId, int version) =>
            WithSession(request, _ => FindQuery(querySetId, version) is { } query
                ? Results.Ok(query)
                : Error(404, $"Query {querySetId} versao {version} nao publicada no One.")));

        one.MapPost("/remote-engine/job-tickets", (HttpRequest request, JsonObject body) => WithSession(request, session =>
        {
            var ticket = new OneTicket("tkt_" + Guid.NewGuid().ToString("N"), body, session, DateTimeOffset.UtcNow.AddMinutes(15));
            tickets[ticket.Ticket] = ticket;
            return Results.Ok(new { ticket = ticket.Ticket, expiresAt = ticket.ExpiresAt });
        }));

        one.MapPost("/remote-engine/job-tickets/validate", (HttpRequest request) =>
        {
            if (!tickets.TryGetValue(Bearer(request), out var ticket))
            {
                return Results.Ok(new { valid = false, message = "Ticket do job desconhecido no Garrobex One." });
            }

            var answer = (JsonObject)ticket.Request.DeepClone();
            answer["valid"] = true;
            answer["message"] = "Ticket valido.";
            answer["accessMode"] = ticket.Session.User.Staff ? "staff" : "common";
            answer["twoFactorVerified"] = ticket.Session.TwoFactorVerified;
            answer["oneUserId"] = ticket.Session.User.Id;
            answer["oneUserEmail"] = ticket.Session.User.Email;
            answer["expiresAt"] = ticket.ExpiresAt;
            answer["query"] = FindQuery((string?)answer["querySetId"], (int?)answer["queryVersion"])?.DeepClone();
            return Results.Ok(answer);
        });

        IResult SignIn(OneSession session)
        {
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = session;
            return Results.Ok(AuthAnswer(token, session));
        }

        // The session of the bearer token; header X-One-Business-Group-Id picks another of the user's groups for one call.
        IResult WithSession(HttpRequest request, Func<OneSession, IResult> answer)
        {
            if (!sessions.TryGetValue(Bearer(request), out var session))
            {
                return Error(401, "Token One ausente ou invalido.");
            }

            var header = request.Headers["X-One-Business-Group-Id"].ToString();
            if (header.Length == 0)
            {
                return answer(session);
            }

            return int.TryParse(header, out var groupId) && session.User.BusinessGroupIds.Contains(groupId)
                ? answer(session with { BusinessGroupId = groupId })
                : Error(403, "Grupo empresarial nao autorizado para o usuario.");
        }

        JsonObject? FindQuery(string? querySetId, int? version) =>
            data.Queries.FirstOrDefault(query => (string?)query["querySetId"] == querySetId && (int?)query["version"] == version);

        object AuthAnswer(string token, OneSession session) => new
        {
            accessToken = token,
            requiresTwoFactor = false,
            user = UserInfo(session),
            licensedApps = Array.Empty<object>(),
            erpContext = ErpContext(session)
        };

        object UserInfo(OneSession session) => new
        {
            id = session.User.Id,
            email = session.User.Email,
            username = session.User.GestoresLogin,
            role = session.User.Staff ? "staff" : "common",
            twoFactorVerified = session.TwoFactorVerified,
            businessGroupId = session.BusinessGroupId,
            permissions = session.User.Permissions,
            gestoresUserId = session.User.GestoresUserId,
            gestoresLogin = session.User.GestoresLogin,
            erpContext = ErpContext(session)
        };

        object ErpContext(OneSession session)
        {
            var group = data.BusinessGroups.First(candidate => candidate.Id == session.BusinessGroupId);
            return new
            {
                isStaff = session.User.Staff,
                operationalAccessAllowed = true,
                businessGroupId = group.Id,
                businessGroupName = group.Name,
                principalCnpj = group.Stores[0].Cnpj,
                authorizedStoreIds = group.Stores.Select(store => store.Id),
                authorizedStores = group.Stores,
                availableTenants = data.BusinessGroups
                    .Where(candidate => session.User.BusinessGroupIds.Contains(candidate.Id))
                    .Select(candidate => new { businessGroupId = candidate.Id, businessGroupName = candidate.Name, principalCnpj = candidate.Stores[0].Cnpj }),
                permissions = session.User.Permissions,
                gestoresUserId = session.User.GestoresUserId,
                gestoresLogin = session.User.GestoresLogin
            };
        }
    }

    private static string Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : string.Empty;
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private sealed record OneStore(int Id, string Name, string LegalName, string Cnpj, string City, string Uf, string TaxRegime);

    private sealed record OneGroup(int Id, string Name, IReadOnlyList<OneStore> Stores);

    private sealed record OneUser(
        int Id, string Email, string Password, bool Staff, string? TwoFactorCode, IReadOnlyList<string> Permissions,
        IReadOnlyList<int> BusinessGroupIds, int GestoresUserId, string GestoresLogin);

    private sealed record OneData(IReadOnlyList<OneGroup> BusinessGroups, IReadOnlyList<OneUser> Users, JsonObject Catalog, IReadOnlyList<JsonObject> Queries);

    private sealed record OneSession(OneUser User, int BusinessGroupId, bool TwoFactorVerified);

    private sealed record OneTicket(string Ticket, JsonObject Request, OneSession Session, DateTimeOffset ExpiresAt);

    private sealed record OneLogin(string? Email, string? Password);

    private sealed record OneCode(string? Code);

    private sealed record OneContext(int? BusinessGroupId);
}
