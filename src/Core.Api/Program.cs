using System.Text.Json;
using Core.Api;
using Core.Application;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.One;
using Core.Application.Migration;
using Core.Application.Products;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Gestores;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.Products;
using Core.Domain.Settings;
using Core.Domain.RemoteEngine;
using Core.Infrastructure;
using Microsoft.AspNetCore.Http.HttpResults;

var builder = WebApplication.CreateBuilder(args);

// Windows service hosting is only set up on Windows; on other systems the same code runs as an
// ordinary console host.
if (OperatingSystem.IsWindows())
{
    builder.Host.UseWindowsService(options =>
    {
        options.ServiceName = "GarrobexCore";
    });
}

// The prepared result is used twice: here to add the Kestrel HTTPS listener, and after Build to
// log the URL and the suggested internal addresses.
var automaticHttps = CoreHttpsBootstrap.Prepare(builder.Configuration, builder.Environment);

if (automaticHttps.Enabled)
{
    // ListenAnyIP binds the port on every interface with the prepared certificate. Because
    // endpoints are configured in code, Kestrel uses them in place of URLs coming from
    // configuration.
    builder.WebHost.ConfigureKestrel(options =>
    {
        options.ListenAnyIP(
            automaticHttps.Port,
            listenOptions => listenOptions.UseHttps(automaticHttps.Certificate));
    });
}

builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        policy
            .AllowAnyOrigin()
            .AllowAnyHeader()
            .AllowAnyMethod();
    });
});

builder.Services.AddOpenApi();
builder.Services.AddCoreApplication();
builder.Services.AddCoreInfrastructure();
builder.Services.AddHttpContextAccessor();
// Builds one OneContextRequest per request scope from the "X-One-Business-Group-Id" header. For
// example, a missing or blank header gives an empty request, "12" gives BusinessGroupId 12, and
// "0", "-3" or "abc" throw BadHttpRequestException.
builder.Services.AddScoped(services =>
{
    var context = services.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>().HttpContext;
    // Outside an HTTP request HttpContext is null, so businessGroup is null and the empty request
    // below is returned.
    var businessGroup = context?.Request.Headers["X-One-Business-Group-Id"].ToString();
    if (string.IsNullOrWhiteSpace(businessGroup))
    {
        return new OneContextRequest();
    }

    // TryParse fails for non-numeric text and for values outside the int range, and zero or
    // negative ids are rejected as well, so any stored BusinessGroupId is at least 1.
    if (!int.TryParse(businessGroup, out var parsedBusinessGroup) || parsedBusinessGroup <= 0)
    {
        throw new Microsoft.AspNetCore.Http.BadHttpRequestException("Grupo empresarial invalido.");
    }

    return new OneContextRequest { BusinessGroupId = parsedBusinessGroup };
});

var app = builder.Build();

if (automaticHttps.Enabled)
{
    // Registered on ApplicationStarted so the HTTPS messages are logged only once the server is
    // listening, and only when automatic HTTPS was enabled.
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        app.Logger.LogInformation(
            "CORE HTTPS automatico ativo em {Url}. Certificado local: {CertificatePath}",
            $"https://0.0.0.0:{automaticHttps.Port}",
            automaticHttps.CertificatePath);
        foreach (var host in automaticHttps.SuggestedAddresses)
        {
            app.Logger.LogInformation("Acesso interno sugerido: {Address}", host);
        }
    });
}

if (app.Environment.IsDevelopment())
{
    app.MapOpenApi();
}

// Registered first, so it wraps every later middleware and endpoint. A OneIntegrationException
// becomes a JSON body with the message and retry flag, and its status goes through ToStatus. For
// example, 502 becomes 503 and 404 becomes 400. FileNotFoundException and
// InvalidOperationException become 400 with the message. Any other exception passes on unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (OneIntegrationException ex)
    {
        context.Response.StatusCode = ToStatus(ex.StatusCode);
        await context.Response.WriteAsJsonAsync(new
        {
            error = ex.Message,
            retryRecommended = ex.RetryRecommended,
            source = "Garrobex One"
        });
    }
    catch (Exception ex) when (ex is FileNotFoundException or InvalidOperationException)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new
        {
            error = ex.Message
        });
    }
});

// Gate for two path families before any endpoint runs. A short-circuited request gets its status
// and body here, and routing is skipped.
app.Use(async (context, next) =>
{
    // StartsWithSegments matches whole segments, so "/api/local/gestores/branches" is covered and
    // "/api/localx" is not. These paths need a Windows host and a loopback caller; anything else
    // gets an empty 403.
    if (context.Request.Path.StartsWithSegments("/api/local") &&
        (!OperatingSystem.IsWindows() ||
         context.Connection.RemoteIpAddress is null ||
         !System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress)))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }

    var path = context.Request.Path.Value ?? "";
    var retiredImportKinds = new[] { "customers", "suppliers", "payables", "receivables" };
    // The kind must be followed by a slash, so "/API/Imports/Payables/csv/preview" matches (the
    // comparison ignores case) and gets 410, while "/api/imports/payables" with nothing after it
    // does not match. This also covers "/api/imports/{kind}/csv/batches/preview" when kind is one
    // of these four.
    if (retiredImportKinds.Any(kind => path.StartsWith($"/api/imports/{kind}/", StringComparison.OrdinalIgnoreCase)))
    {
        context.Response.StatusCode = StatusCodes.Status410Gone;
        await context.Response.WriteAsJsonAsync(new
        {
            error = "O CORE nao importa mais pessoas ou financeiro."
        });
        return;
    }

    await next();
});

// CORS runs after the gate above, so the gate's 403 and 410 answers are written without CORS
// headers, and a preflight to a gated path gets the gate's answer.
app.UseCors();

// If a wwwroot folder exists under the content root, the built frontend is served from it.
// Otherwise only a placeholder HTML page is mapped at "/".
var frontendPath = Path.Combine(app.Environment.ContentRootPath, "wwwroot");
if (Directory.Exists(frontendPath))
{
    var fileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(frontendPath);
    // Default files must run before static files: it rewrites "/" to the index file, which
    // UseStaticFiles then serves from the same provider.
    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });
    // The fallback handles any path that no endpoint matched. Unknown "/api" paths get an empty
    // 404; every other path gets index.html, so client-side routes still load when the page is
    // reloaded.
    app.MapFallback(async context =>
    {
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.SendFileAsync(Path.Combine(frontendPath, "index.html"));
    });
}
else
{
    app.MapGet("/", () => Results.Content("""
<html>
  <head><title>CORE</title></head>
  <body style="font-family:Segoe UI,Arial,sans-serif;margin:40px">
    <h1>CORE API ativa</h1>
    <p>O backend está respondendo, mas o frontend Web não foi encontrado.</p>
    <p>Coloque os arquivos do Flutter Web na pasta <strong>wwwroot</strong> ao lado do Core.Api.exe.</p>
    <p>Teste da API: <a href="/api/health">/api/health</a></p>
  </body>
</html>
""", "text/html; charset=utf-8"));
}

// Unauthenticated liveness probe; timeUtc is computed on each call.
app.MapGet("/api/health", () => Results.Ok(new
{
    app = "CORE",
    status = "ok",
    mode = "IntegracaoMix",
    version = 1,
    timeUtc = DateTimeOffset.UtcNow
}));

// Pattern used by the settings endpoints: RequireStaffAccessAsync returns null when the bearer
// token is valid, has the permission and belongs to a staff user; otherwise it returns the 401/403
// result, which is returned unchanged.
app.MapGet("/api/settings", async (HttpContext context, ICoreSettingsStore store, CoreWriteAuthorizationService authorization, CancellationToken cancellationToken) =>
{
    var authUnauthorized = await RequireStaffAccessAsync(context, authorization, "core:settings:read", cancellationToken);
    if (authUnauthorized is not null)
    {
        return authUnauthorized;
    }

    var settings = await store.GetCoreAsync(cancellationToken);
    return Results.Ok(settings);
});

// IsAuthFlowAccepted treats a pending two-factor step or tenant selection as success, so those
// states return 200 and the client can continue the flow. Only a plain refusal becomes 400 with
// the joined messages.
app.MapPost("/api/one/login", async (OneLoginRequest request, CoreOneAccessService service, CancellationToken cancellationToken) =>
{
    var result = await service.LoginAsync(request, cancellationToken);
    return IsAuthFlowAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(AuthFlowErrorPayload(result.Validation));
});

app.MapPost("/api/one/2fa/challenges/{challengeId}/verify", async (string challengeId, OneTwoFactorVerifyRequest request, CoreOneAccessService service, CancellationToken cancellationToken) =>
{
    var result = await service.VerifyTwoFactorAsync(challengeId, request, cancellationToken);
    return IsAuthFlowAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(AuthFlowErrorPayload(result.Validation));
});

// FromBody is explicit because OneContextRequest is also registered as a scoped service above;
// without the attribute, minimal APIs would bind this parameter from DI, the header-derived
// instance, instead of the request body.
app.MapPost("/api/one/context", async (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] OneContextRequest request, CoreOneAccessService service, CancellationToken cancellationToken) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var token))
    {
        return Results.Json(new { error = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var result = await service.ResolveContextAsync(token, request, cancellationToken);
    return IsAuthFlowAccepted(result)
        ? Results.Ok(result)
        : Results.BadRequest(AuthFlowErrorPayload(result.Validation));
});

// A denied access result is still sent as the body, with 403, so the caller can see the validation
// details.
app.MapGet("/api/one/access-context", async (HttpContext context, CoreOneAccessService service, CancellationToken cancellationToken) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var token))
    {
        return Results.Json(new { error = "Token One nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var result = await service.GetCurrentAccessAsync(token, cancellationToken);
    return result.Allowed
        ? Results.Ok(result)
        : Results.Json(result, statusCode: StatusCodes.Status403Forbidden);
});

app.MapGet("/api/settings/sefaz-gtin-certificate", async (HttpContext context, CoreWriteAuthorizationService authorization, ISefazGtinCertificateStore certificateStore, CancellationToken cancellationToken) =>
{
    var authUnauthorized = await RequireStaffAccessAsync(context, authorization, "core:settings:read", cancellationToken);
    if (authUnauthorized is not null)
    {
        return authUnauthorized;
    }

    var status = await certificateStore.GetStatusAsync(cancellationToken);
    return Results.Ok(status);
});

// The uploaded file is fully buffered into memory and handed to the store as a byte array together
// with its name and the password. Form-bound parameters make minimal APIs require antiforgery
// validation, and DisableAntiforgery removes that requirement for this endpoint.
app.MapPost("/api/settings/sefaz-gtin-certificate", async (
    HttpContext context,
    [Microsoft.AspNetCore.Mvc.FromForm] IFormFile file,
    [Microsoft.AspNetCore.Mvc.FromForm] string password,
    CoreWriteAuthorizationService authorization,
    ISefazGtinCertificateStore certificateStore,
    CancellationToken cancellationToken) =>
{
    var authUnauthorized = await RequireStaffAccessAsync(context, authorization, "core:settings:write", cancellationToken);
    if (authUnauthorized is not null)
    {
        return authUnauthorized;
    }

    await using var stream = file.OpenReadStream();
    using var memory = new MemoryStream();
    await stream.CopyToAsync(memory, cancellationToken);
    var status = await certificateStore.SaveAsync(file.FileName, memory.ToArray(), password, cancellationToken);
    return Results.Ok(status);
}).DisableAntiforgery();

// After removal, the response is a new status object carrying only the message; the store is not
// read again.
app.MapDelete("/api/settings/sefaz-gtin-certificate", async (HttpContext context, CoreWriteAuthorizationService authorization, ISefazGtinCertificateStore certificateStore, CancellationToken cancellationToken) =>
{
    var authUnauthorized = await RequireStaffAccessAsync(context, authorization, "core:settings:write", cancellationToken);
    if (authUnauthorized is not null)
    {
        return authUnauthorized;
    }

    await certificateStore.RemoveAsync(cancellationToken);
    return Results.Ok(new SefazGtinCertificateStatus { Message = "Certificado A1 removido." });
});

app.MapPut("/api/settings", async (HttpContext context, CoreSettings settings, ICoreSettingsStore store, CoreWriteAuthorizationService authorization, CancellationToken cancellationToken) =>
{
    var authUnauthorized = await RequireStaffAccessAsync(context, authorization, "core:settings:write", cancellationToken);
    if (authUnauthorized is not null)
    {
        return authUnauthorized;
    }

    // The response is whatever the store returns from SaveAsync, so any normalisation the store
    // applies is visible to the client.
    var saved = await store.SaveAsync(settings, cancellationToken);
    return Results.Ok(saved);
});

app.MapGet("/api/gestores/status", async (ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    var status = await service.ValidateGestoresAsync(cancellationToken);
    return Results.Ok(status);
});

// A missing branch query value is passed as 0. InvalidOperationException from the check becomes
// 400 here, which is the same status the outer middleware would give.
app.MapGet("/api/gestores/sequences/status", async (int? branch, string kind, ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    try
    {
        var status = await service.ValidateGestoresSequencesAsync(branch ?? 0, kind, cancellationToken);
        return Results.Ok(status);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

// Lists branches for the caller in three tiers: the direct ProductRegistrationService listing,
// then a remote job when the local connection is unavailable, then branches from the caller's
// access context. Every tier is filtered through FilterAuthorizedBranches with the scope read at
// the start.
app.MapGet("/api/gestores/branches", async (HttpContext context, ProductRegistrationService service, CoreOneAccessService oneAccess, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, CancellationToken cancellationToken) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var bearerToken))
    {
        return Results.Unauthorized();
    }

    // The scope resolved here is the one all results are filtered against, including the results
    // of the fallback paths below.
    var authorizedScope = await oneAccess.GetCurrentAccessAsync(bearerToken, cancellationToken);
    if (!authorizedScope.Allowed)
    {
        return Results.Json(authorizedScope, statusCode: StatusCodes.Status403Forbidden);
    }

    try
    {
        var branches = await service.ListBranchesAsync(cancellationToken);
        // An empty direct listing is replaced by the branches mapped from the access context, but
        // only when that mapping yields at least one branch; otherwise the empty list is returned.
        if (branches.Count == 0 &&
            RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
        {
            var oneBranchScope = await oneAccess.GetCurrentAccessAsync(oneToken, cancellationToken);
            if (oneBranchScope.Allowed)
            {
                var fallbackBranches = CoreBranchScopeMapper.MapOneBranches(oneBranchScope.Context);
                if (fallbackBranches.Count > 0)
                {
                    branches = fallbackBranches;
                }
            }
        }
        return Results.Ok(new { branches = CoreBranchScopeMapper.FilterAuthorizedBranches(branches, authorizedScope.Context) });
    }
    catch (Exception ex) when (IsLocalDesktopUnavailable(ex) && RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var access = await oneAccess.GetCurrentAccessAsync(oneToken, cancellationToken);
        if (!access.Allowed)
        {
            return Results.Json(access, statusCode: StatusCodes.Status403Forbidden);
        }

        var permission = await AuthorizeCoreAccessAsync(context, authorization, string.Empty, cancellationToken);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        try
        {
            // The remote job runs under the authorized user, so its target CNPJ and store come
            // from PrimaryCnpj and the user's StoreId.
            var branches = await LoadLocalBranchesAsync(
                RequestAuth.RequireBearerToken(context.Request),
                remoteJobs,
                permission.Authorization.User,
                cancellationToken);
            return Results.Ok(new { branches = CoreBranchScopeMapper.FilterAuthorizedBranches(branches, authorizedScope.Context) });
        }
        catch (InvalidOperationException localError)
        {
            var branches = CoreBranchScopeMapper.FilterAuthorizedBranches(
                CoreBranchScopeMapper.MapOneBranches(access.Context),
                authorizedScope.Context);
            return Results.Ok(new
            {
                branches,
                warnings = new[] { BuildLocalConnectionUnavailableMessage(localError) }
            });
        }
    }
});

// Same tiered approach as the branch list, except that the direct listing runs before any token
// check. When the remote job fails there is no other source, so an empty brand list with a warning
// is returned.
app.MapGet("/api/gestores/brands", async (HttpContext context, ProductRegistrationService service, CoreOneAccessService oneAccess, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, CancellationToken cancellationToken) =>
{
    try
    {
        var brands = await service.ListBrandsAsync(cancellationToken);
        return Results.Ok(new { brands });
    }
    catch (Exception ex) when (IsLocalDesktopUnavailable(ex) && RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var access = await oneAccess.GetCurrentAccessAsync(oneToken, cancellationToken);
        if (!access.Allowed)
        {
            return Results.Json(access, statusCode: StatusCodes.Status403Forbidden);
        }

        var permission = await AuthorizeCoreAccessAsync(context, authorization, string.Empty, cancellationToken);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        try
        {
            var brands = await LoadLocalBrandsAsync(
                RequestAuth.RequireBearerToken(context.Request),
                remoteJobs,
                permission.Authorization.User,
                cancellationToken);
            return Results.Ok(new { brands });
        }
        catch (InvalidOperationException localError)
        {
            return Results.Ok(new
            {
                brands = Array.Empty<ProductBrand>(),
                warnings = new[] { BuildLocalConnectionUnavailableMessage(localError) }
            });
        }
    }
});

// A bearer token routes the search through a remote job even when the caller is local. Without a
// token, only a loopback caller on a Windows host gets the direct search, and everyone else gets
// 401.
app.MapPost("/api/products/search", async (HttpContext context, ProductLookupRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken ct) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var permission = await AuthorizeCoreAccessAsync(context, authorization, string.Empty, ct);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        var jobResult = await SubmitLocalWriteJobAsync(
            oneToken,
            remoteJobs,
            permission.Authorization.User,
            "core.gestores.product.lookup",
            "/api/products/search",
            JsonSerializer.SerializeToElement(request),
            request.CnpjEmpresa,
            request.Branch,
            ct);
        // SubmitLocalWriteJobAsync has already thrown for any status other than completed, so this
        // covers a completed job that carried no result; it becomes 503 so the client retries.
        if (jobResult.Result is null)
        {
            return Results.Json(new { error = "A busca ainda nao retornou resultados. Tente novamente." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // The job's JSON result is passed through as the response body without being deserialised.
        return Results.Json(jobResult.Result.Value);
    }

    if (OperatingSystem.IsWindows() &&
        context.Connection.RemoteIpAddress is not null &&
        System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        var options = await service.SearchAsync(request, ct);
        return Results.Ok(new { options });
    }

    return Results.Unauthorized();
});

// Same routing as the search endpoint: a remote job with a token, the direct check for a loopback
// caller on Windows, 401 otherwise. Only the local path wraps the answer as { available }.
app.MapPost("/api/products/barcode-availability", async (HttpContext context, BarcodeAvailabilityRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken ct) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var permission = await AuthorizeCoreAccessAsync(context, authorization, string.Empty, ct);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        var jobResult = await SubmitLocalWriteJobAsync(
            oneToken,
            remoteJobs,
            permission.Authorization.User,
            "core.gestores.product.lookup",
            "/api/products/barcode-availability",
            JsonSerializer.SerializeToElement(request),
            request.CnpjEmpresa,
            request.Branch,
            ct);
        if (jobResult.Result is null)
        {
            return Results.Json(new { error = "Nao foi possivel validar o codigo no Gestores." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        return Results.Json(jobResult.Result.Value);
    }

    if (OperatingSystem.IsWindows() &&
        context.Connection.RemoteIpAddress is not null &&
        System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        var available = await service.IsBarcodeAvailableAsync(request, ct);
        return Results.Ok(new { available });
    }

    return Results.Unauthorized();
});

// With a token, the lookup goes through a remote job. A job error whose message reads as "product
// not found" becomes 404. Any other job error triggers a direct local lookup, and if that yields
// nothing the result is 503. Without a token, only loopback callers may look up, and the host OS
// is not checked.
app.MapPost("/api/products/lookup", async (HttpContext context, ProductLookupRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService remoteJobs, ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var permission = await AuthorizeCoreAccessAsync(context, authorization, string.Empty, cancellationToken);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        try
        {
            var product = await LookupProductThroughRemoteJobAsync(oneToken, request, remoteJobs, permission.Authorization.User, cancellationToken);
            return product is null
                ? Results.NotFound(LookupNotFoundPayload())
                : Results.Ok(product);
        }
        catch (InvalidOperationException remoteError)
        {
            if (IsMixFiscalProductNotFoundMessage(remoteError.Message))
            {
                return Results.NotFound(LookupNotFoundPayload());
            }

            // A product from the fallback is returned with 200 and a status note. An error message
            // from the fallback becomes 503. If the fallback found nothing without failing, the
            // 503 message is built from the original remote error.
            var fallback = await TryLocalFallbackLookupAsync(request, service, remoteError, cancellationToken);
            if (fallback.Product is not null)
            {
                return Results.Ok(fallback.Product);
            }

            if (!string.IsNullOrWhiteSpace(fallback.ErrorMessage))
            {
                return Results.Json(new { error = fallback.ErrorMessage }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            return Results.Json(new { error = BuildLocalConnectionUnavailableMessage(remoteError) }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    if (context.Connection.RemoteIpAddress is null || !System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        return Results.Unauthorized();
    }

    var localProduct = await service.LookupAsync(request, cancellationToken);
    if (localProduct is not null)
    {
        return Results.Ok(localProduct);
    }

    // For a caller recognised by IsLocalDesktopJob, "not found" is returned as 200 with notFound
    // true. That is the shape IsEmptyGestoresLookupResult checks in the job result, which
    // LookupProductThroughRemoteJobAsync then turns into null and this endpoint into 404.
    return IsLocalDesktopJob(context)
        ? Results.Ok(LookupNotFoundPayload())
        : Results.NotFound(LookupNotFoundPayload());
});

// There are two entry paths. A bearer token submits a staff-only register job aimed at the
// loopback-only local endpoint. A loopback request marked with the X-Core-Remote-Job header
// registers directly with the given options.
app.MapPost("/api/products/register", async (HttpContext context, ProductRegistrationOptions options, CoreWriteAuthorizationService authorization, ProductRegistrationService service, MigrationCatalogService remoteJobs, CancellationToken cancellationToken) =>
{
    if (RequestAuth.TryGetBearerToken(context.Request, out var oneToken))
    {
        var permission = await AuthorizeCoreAccessAsync(context, authorization, "core:gestores:write", cancellationToken);
        if (!permission.Allowed)
        {
            return permission.Result;
        }

        var scopeUnauthorized = RequireImportScope(permission.Authorization.User);
        if (scopeUnauthorized is not null)
        {
            return scopeUnauthorized;
        }

        // The with expression copies the options record and overwrites the company CNPJ with the
        // first non-blank authorized CNPJ. For example, [" ", "12345678000195"] gives the second
        // entry, and a list with no usable entry gives an empty string.
        var payloadOptions = options with
        {
            GestoresCompanyCnpj = permission.Authorization.User.AuthorizedCnpjs.FirstOrDefault(cnpj => !string.IsNullOrWhiteSpace(cnpj)) ?? string.Empty
        };

        var jobResult = await SubmitLocalWriteJobAsync(
            oneToken,
            remoteJobs,
            permission.Authorization.User,
            "core.gestores.product.register",
            "/api/local/gestores/products/register",
            JsonSerializer.SerializeToElement(payloadOptions),
            payloadOptions.GestoresCompanyCnpj,
            payloadOptions.Branch == 0 ? null : payloadOptions.Branch,
            cancellationToken);
        if (jobResult.Result is null)
        {
            return Results.Json(new { error = "Cadastro do produto ainda nao retornou resultado. Tente novamente." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        return Results.Json(jobResult.Result.Value);
    }

    if (IsLocalDesktopJob(context))
    {
        var result = await service.RegisterAsync(options, cancellationToken);
        // On failure the single result is wrapped as { results: [result] } for the remote caller,
        // while the other registration paths return the result object directly.
        return result.Success ? Results.Ok(result) : Results.BadRequest(new { results = new[] { result } });
    }

    var localPermission = await AuthorizeCoreAccessAsync(context, authorization, "core:gestores:write", cancellationToken);
    if (!localPermission.Allowed)
    {
        return localPermission.Result;
    }

    var localScopeUnauthorized = RequireImportScope(localPermission.Authorization.User);
    if (localScopeUnauthorized is not null)
    {
        return localScopeUnauthorized;
    }

    if (string.IsNullOrWhiteSpace(options.AuditUser) &&
        options.AuditGestoresUserId is null &&
        options.AuditGestoresPersonId is null)
    {
        return Results.BadRequest(new { error = "Job local sem usuario Gestores de auditoria." });
    }

    var localResult = await service.RegisterAsync(options, cancellationToken);
    return  localResult.Success ? Results.Ok(localResult) : Results.BadRequest(localResult);
});

// Reachable only through the gate at the top, that is from a loopback caller on Windows. A
// registration is refused unless at least one audit identity is given: an AuditUser name, an
// AuditGestoresUserId or an AuditGestoresPersonId.
app.MapPost("/api/local/gestores/products/register", async (ProductRegistrationOptions options, ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(options.AuditUser) &&
        options.AuditGestoresUserId is null &&
        options.AuditGestoresPersonId is null)
    {
        return Results.BadRequest(new { error = "Job local sem usuario Gestores de auditoria." });
    }

    var result = await service.RegisterAsync(options, cancellationToken);
    return result.Success ? Results.Ok(result) : Results.BadRequest(result);
});

// POST endpoints whose paths are the localEndpoint values used by LoadLocalBranchesAsync and
// LoadLocalBrandsAsync. The { branches } and { brands } shapes match what ReadRemoteArrayResult
// unwraps.
app.MapPost("/api/local/gestores/branches", async (ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    var branches = await service.ListBranchesAsync(cancellationToken);
    return Results.Ok(new { branches });
});

app.MapPost("/api/local/gestores/brands", async (ProductRegistrationService service, CancellationToken cancellationToken) =>
{
    var brands = await service.ListBrandsAsync(cancellationToken);
    return Results.Ok(new { brands });
});

// Synchronous preview of an uploaded product CSV. It needs a staff user with core:imports:preview,
// and a zero-length upload gets 400 before the parser sees the stream. The next endpoint is the
// same under a kind-specific path.
app.MapPost("/api/imports/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewProducts(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapPost("/api/imports/products/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewProducts(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapPost("/api/imports/customers/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewPeople(stream, "customer");
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapPost("/api/imports/suppliers/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewPeople(stream, "supplier");
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapPost("/api/imports/payables/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewFinancialTitles(stream, "payable");
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapPost("/api/imports/receivables/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewFinancialTitles(stream, "receivable");
    return Results.Ok(preview);
}).DisableAntiforgery();

// Same preview shape for product package CSV files, parsed by PreviewProductPackages.
app.MapPost("/api/imports/product-packages/csv/preview", async (HttpContext context, IFormFile file, CoreWriteAuthorizationService authorization, CsvImportService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    await using var stream = file.OpenReadStream();
    var preview = service.PreviewProductPackages(stream);
    return Results.Ok(preview);
}).DisableAntiforgery();

app.MapGet("/api/imports/batches", async (HttpContext context, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    // The authorized user is passed to the service, so the listing depends on that user.
    var batches = await service.ListAsync(permission.Authorization.User, cancellationToken);
    return Results.Ok(new { batches });
});

app.MapGet("/api/imports/batches/{batchId}", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var batch = await service.GetAsync(batchId, permission.Authorization.User, cancellationToken);
    return batch is null ? Results.NotFound(new { error = "Lote de importacao nao encontrado." }) : Results.Ok(batch);
});

// The batch is first fetched for this user; a batch that GetAsync does not return gives 404 before
// the pending fiscal review is listed.
app.MapGet("/api/imports/batches/{batchId}/fiscal-review/pending", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService batchService, ProductFiscalReviewService fiscalReviewService, CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var batch = await batchService.GetAsync(batchId, permission.Authorization.User, cancellationToken);
    if (batch is null)
    {
        return Results.NotFound(new { error = "Lote de importacao nao encontrado." });
    }
    try
    {
        var review = await fiscalReviewService.ListPendingAsync(batchId, cancellationToken);
        return Results.Ok(review);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

// Builds a lookup request from a batch row with BuildLookupAsync and runs it through
// ProductRegistrationService.LookupAsync directly, with no remote job. Found and Message are
// derived from whether that lookup returned a product.
app.MapPost("/api/imports/batches/{batchId}/fiscal-review/lookup", async (
    HttpContext context,
    string batchId,
    ProductFiscalReviewLookupRequest request,
    CoreWriteAuthorizationService authorization,
    ImportBatchService batchService,
    ProductFiscalReviewService fiscalReviewService,
    ProductRegistrationService productService,
    CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:fiscal-review:lookup", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var batch = await batchService.GetAsync(batchId, permission.Authorization.User, cancellationToken);
    if (batch is null)
    {
        return Results.NotFound(new { error = "Lote de importacao nao encontrado." });
    }

    ProductFiscalReviewLookupContext lookup;
    try
    {
        lookup = await fiscalReviewService.BuildLookupAsync(batchId, request, cancellationToken);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }

    var lookupResult = await productService.LookupAsync(lookup.LookupRequest, cancellationToken);

    return Results.Ok(new ProductFiscalReviewLookupResult
    {
        BatchId = lookup.BatchId,
        RowNumber = lookup.RowNumber,
        Query = lookup.Query,
        ImportedProduct = lookup.ImportedProduct,
        LookupResult = lookupResult,
        Found = lookupResult is not null,
        Message = lookupResult is null
            ? "Produto nao encontrado na consulta fiscal manual."
            : "Consulta fiscal manual concluida."
    });
});

app.MapPost("/api/imports/batches/{batchId}/confirm-preview", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken cancellationToken) =>
{
    var access = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!access.Allowed)
    {
        return access.Result;
    }

    // RequireImportBatchScopeAsync maps an access refusal to 403 and an unknown batch to 404
    // before any state change is attempted.
    var scopeUnauthorized = await RequireImportBatchScopeAsync(batchId, access.Authorization.User, service, cancellationToken);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    try
    {
        var batch = await service.MarkWaitingConfirmationAsync(batchId, access.Authorization.User, cancellationToken);
        return Results.Ok(batch);
    }
    catch (InvalidOperationException ex)
    {
        // A failed state change is reported as 404 with the service message.
        return Results.NotFound(new { error = ex.Message });
    }
});

app.MapPost("/api/imports/batches/{batchId}/cancel", async (HttpContext context, string batchId, CoreWriteAuthorizationService authorization, ImportBatchService service, CancellationToken cancellationToken) =>
{
    var access = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!access.Allowed)
    {
        return access.Result;
    }

    var scopeUnauthorized = await RequireImportBatchScopeAsync(batchId, access.Authorization.User, service, cancellationToken);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    try
    {
        var batch = await service.CancelAsync(batchId, access.Authorization.User, cancellationToken);
        return Results.Ok(batch);
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
});

// The checks run in a fixed order: write permission through AuthorizeGestoresWriteAsync, staff
// scope, batch visibility, then branch scope. branch is a required int query value, so a missing
// or non-numeric value is rejected by minimal API binding with 400 before this code runs.
app.MapGet("/api/imports/batches/{batchId}/commit-plan", async (HttpContext context, string batchId, int branch, CoreWriteAuthorizationService authorization, ImportBatchCommitService service, ImportBatchService batchService, ProductRegistrationService branchScopeService, CancellationToken cancellationToken) =>
{
    var writeAccess = await AuthorizeGestoresWriteAccessAsync(context, authorization, "core:imports:commit", cancellationToken);
    if (!writeAccess.Allowed)
    {
        return writeAccess.Result;
    }

    var scopeUnauthorized = RequireImportScope(writeAccess.Authorization.User);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    var batchScopeUnauthorized = await RequireImportBatchScopeAsync(batchId, writeAccess.Authorization.User, batchService, cancellationToken);
    if (batchScopeUnauthorized is not null)
    {
        return batchScopeUnauthorized;
    }

    var branchScopeUnauthorized = await RequireUserCanWriteBranchAsync(writeAccess.Authorization.User, branch, branchScopeService, cancellationToken);
    if (branchScopeUnauthorized is not null)
    {
        return branchScopeUnauthorized;
    }

    try
    {
        var plan = await service.BuildPlanAsync(batchId, branch, writeAccess.Authorization.User, cancellationToken);
        return Results.Ok(plan);
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
});

app.MapPost("/api/imports/batches/{batchId}/commit", async (HttpContext context, string batchId, int branch, CoreWriteAuthorizationService authorization, ImportBatchCommitService service, ImportBatchService batchService, ProductRegistrationService branchScopeService, CancellationToken cancellationToken) =>
{
    var writeAccess = await AuthorizeGestoresWriteAccessAsync(context, authorization, "core:imports:commit", cancellationToken);
    if (!writeAccess.Allowed)
    {
        return writeAccess.Result;
    }

    var scopeUnauthorized = RequireImportScope(writeAccess.Authorization.User);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    var batchScopeUnauthorized = await RequireImportBatchScopeAsync(batchId, writeAccess.Authorization.User, batchService, cancellationToken);
    if (batchScopeUnauthorized is not null)
    {
        return batchScopeUnauthorized;
    }

    var branchScopeUnauthorized = await RequireUserCanWriteBranchAsync(writeAccess.Authorization.User, branch, branchScopeService, cancellationToken);
    if (branchScopeUnauthorized is not null)
    {
        return branchScopeUnauthorized;
    }

    try
    {
        var result = await service.CommitAsync(batchId, branch, writeAccess.Authorization.User, cancellationToken);
        // An unsuccessful commit returns 409 with the full result, so the caller can see the rows
        // that failed; a missing batch or plan becomes 404 below.
        return result.Success ? Results.Ok(result) : Results.Conflict(result);
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
});

// Creates an import batch from an uploaded CSV of the given kind. Target fields come from the form
// and fall back to the caller's own tenant data. Supplied ids must be positive, and at least one
// of group, CNPJ or store must be resolved.
app.MapPost("/api/imports/{kind}/csv/batches/preview", async (
    HttpContext context,
    string kind,
    IFormFile file,
    [Microsoft.AspNetCore.Mvc.FromForm] int? businessGroupId,
    [Microsoft.AspNetCore.Mvc.FromForm] string cnpj,
    [Microsoft.AspNetCore.Mvc.FromForm] int? storeId,
    [Microsoft.AspNetCore.Mvc.FromForm] int? branchId,
    CoreWriteAuthorizationService authorization,
    ImportBatchService service,
    CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:imports:preview", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    if (file.Length == 0)
    {
        return Results.BadRequest(new { error = "Arquivo CSV vazio." });
    }

    if (businessGroupId.HasValue && businessGroupId <= 0)
    {
        return Results.BadRequest(new { error = "Grupo empresarial alvo invalido para o lote de importacao." });
    }

    if (storeId.HasValue && storeId <= 0)
    {
        return Results.BadRequest(new { error = "Loja alvo invalida para o lote de importacao." });
    }

    if (branchId.HasValue && branchId <= 0)
    {
        return Results.BadRequest(new { error = "Filial alvo invalida para o lote de importacao." });
    }

    var user = permission.Authorization.User;
    // Worked example: a staff user in group 5 who posts businessGroupId 7 gets target 7 and
    // StaffCrossTenantAccess true. Posting nothing gives target 5 and false. The flag is always
    // false for non-staff users and whenever either group id is unknown.
    var targetBusinessGroupId = businessGroupId ?? user.BusinessGroupId;
    // A blank form CNPJ falls back to the user's PrincipalCnpj; a supplied CNPJ is trimmed but
    // otherwise kept as sent.
    var resolvedCnpj = string.IsNullOrWhiteSpace(cnpj) ? user.PrincipalCnpj : cnpj.Trim();
    var targetStoreId = storeId ?? user.StoreId;
    var staffCrossTenantAccess = user.IsStaff &&
                                 targetBusinessGroupId.HasValue &&
                                 user.BusinessGroupId.HasValue &&
                                 targetBusinessGroupId != user.BusinessGroupId;
    if (!targetBusinessGroupId.HasValue && string.IsNullOrWhiteSpace(resolvedCnpj) && !targetStoreId.HasValue)
    {
        return Results.BadRequest(new { error = "Informe grupo empresarial, CNPJ ou loja alvo para criar lote de importacao CSV." });
    }

    try
    {
        // The stream is opened inside the try, so an InvalidOperationException from parsing or
        // batch creation becomes 400 with its message.
        await using var stream = file.OpenReadStream();
        // OriginBusinessGroupId records the caller's own group next to the target, and BranchId is
        // passed exactly as posted, with no default taken from the user.
        var batch = await service.CreateCsvPreviewAsync(stream, kind, file.FileName, new ImportBatchActor
        {
            AccessMode = user.IsStaff ? "staff" : "common",
            OneUserId = user.OneUserId,
            OneUserEmail = user.Email,
            BusinessGroupId = targetBusinessGroupId,
            OriginBusinessGroupId = user.BusinessGroupId,
            TargetBusinessGroupId = targetBusinessGroupId,
            StaffCrossTenantAccess = staffCrossTenantAccess,
            Cnpj = resolvedCnpj,
            StoreId = targetStoreId,
            BranchId = branchId,
            GestoresUserId = user.GestoresUserId,
            GestoresLogin = user.GestoresLogin
        }, cancellationToken);

        return Results.Ok(batch);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
}).DisableAntiforgery();

// AsParameters binds the filter's properties from the query string. The bearer token is read again
// with RequireBearerToken; the authorization step has already confirmed it is present.
app.MapGet("/api/migration/catalog", async (HttpContext context, [Microsoft.AspNetCore.Http.AsParameters] MigrationCatalogFilter filter, CoreWriteAuthorizationService authorization, MigrationCatalogService service, CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:migration:catalog", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var catalog = await service.GetCatalogAsync(RequestAuth.RequireBearerToken(context.Request), filter, permission.Authorization.User, cancellationToken);
    return Results.Ok(catalog);
});

// The int route constraint means a non-numeric version does not match this route. Such a request
// then falls to the fallback, which answers 404 for /api paths when the frontend folder exists.
app.MapGet("/api/migration/query-sets/{querySetId}/versions/{version:int}", async (HttpContext context, string querySetId, int version, CoreWriteAuthorizationService authorization, MigrationCatalogService service, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:migration:catalog", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var result = await service.GetQueryAsync(RequestAuth.RequireBearerToken(context.Request), querySetId, version, cancellationToken);
    return result.IsValid ? Results.Ok(result) : Results.BadRequest(result);
});

// The SQL text is checked in process by SqlSelectOnlyValidator, and the full validation result is
// returned with either status.
app.MapPost("/api/migration/sql/validate", async (HttpContext context, SqlValidationRequest request, CoreWriteAuthorizationService authorization, SqlSelectOnlyValidator validator, CancellationToken cancellationToken) =>
{
    var unauthorized = await RequireStaffAccessAsync(context, authorization, "core:migration:catalog", cancellationToken);
    if (unauthorized is not null)
    {
        return unauthorized;
    }

    var result = validator.Validate(request.Sql);
    return result.IsValid ? Results.Ok(result) : Results.BadRequest(result);
});

// Submits a job without waiting for it. An InvalidOperationException from submission becomes 400
// with its message.
app.MapPost("/api/remote-engine/jobs", async (HttpContext context, RemoteEngineJobRequest request, CoreWriteAuthorizationService authorization, MigrationCatalogService service, CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:remote-engine:jobs", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var scopeUnauthorized = RequireImportTargetScope(permission.Authorization.User, request.TargetBusinessGroupId, request.Cnpj);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    try
    {
        var result = await service.SubmitRemoteJobAsync(RequestAuth.RequireBearerToken(context.Request), request, permission.Authorization.User, cancellationToken);
        return Results.Ok(result);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

// Needs core:connectors:execute. The service result is returned as 200 when Submitted is true and
// as 400 otherwise.
app.MapPost("/api/migration/database/preview-jobs", async (
    HttpContext context,
    DatabaseImportPreviewJobRequest request,
    CoreWriteAuthorizationService authorization,
    DatabaseImportPreviewJobService service,
    CancellationToken cancellationToken) =>
{
    var permission = await AuthorizeStaffAccessAsync(context, authorization, "core:connectors:execute", cancellationToken);
    if (!permission.Allowed)
    {
        return permission.Result;
    }

    var scopeUnauthorized = RequireImportTargetScope(permission.Authorization.User, request.TargetBusinessGroupId, request.Cnpj);
    if (scopeUnauthorized is not null)
    {
        return scopeUnauthorized;
    }

    var result = await service.SubmitPreviewJobAsync(RequestAuth.RequireBearerToken(context.Request), request, permission.Authorization.User, cancellationToken);
    return result.Submitted ? Results.Ok(result) : Results.BadRequest(result);
});

// Callback endpoint that takes a job ticket instead of a user token. No user or staff
// authorization runs here; acceptance of the ticket for this jobId is decided by
// AcceptPreviewResultAsync.
app.MapPost("/api/migration/database/preview-jobs/{jobId}/result", async (
    HttpContext context,
    string jobId,
    DatabaseImportPreviewJobCallbackRequest request,
    DatabaseImportPreviewResultService service,
    CancellationToken cancellationToken) =>
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var jobTicket))
    {
        return Results.Json(new { error = "Job ticket nao informado no header Authorization." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var result = await service.AcceptPreviewResultAsync(jobTicket, jobId, request, cancellationToken);
    return result.Accepted ? Results.Ok(result) : Results.BadRequest(result);
});

// Run blocks until shutdown. The static functions below are local functions of the top-level
// program, so the endpoint lambdas above can call them.
app.Run();

// Keeps only digit characters and treats null as empty. For example, "12.345.678/0001-95" becomes
// "12345678000195".
static string DigitsOnly(string value)
{
    return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
}

// Joins every validation message with the platform newline, uses a fixed refusal text when there
// are none, and always includes the validation object.
static object AuthFlowErrorPayload(CoreAccessValidation validation) =>
    new
    {
        error = validation.Messages.Count == 0
            ? "Login One nao autorizado para o CORE."
            : string.Join(Environment.NewLine, validation.Messages),
        validation
    };

// True when access is granted or when the flow only awaits a further step (two-factor on either
// object, or tenant selection).
static bool IsAuthFlowAccepted(OneAuthResult result) =>
    result.Validation.Allowed ||
    result.Response.RequiresTwoFactor ||
    result.Validation.RequiresTwoFactor ||
    result.Validation.RequiresTenantSelection;

// notFound true is the flag IsEmptyGestoresLookupResult looks for when a remote lookup returns
// this payload as its job result.
static object LookupNotFoundPayload() =>
    new
    {
        code = "MIXFISCAL_PRODUCT_NOT_FOUND",
        notFound = true,
        error = "Produto nao encontrado na MixFiscal. Confira o codigo de barras ou preencha o cadastro manualmente."
    };

// Returns null when access is allowed; otherwise it returns the 401/403 result prepared by
// AuthorizeStaffAccessAsync.
static async Task<IResult?> RequireStaffAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken cancellationToken)
{
    var access = await AuthorizeStaffAccessAsync(context, authorization, permission, cancellationToken);
    return access.Allowed ? null : access.Result;
}

// With no bearer token, the result is 401 with an empty CoreWriteAuthorization. A denied
// authorization is serialised as the 403 body. Callers read Result only when Allowed is false and
// Authorization.User only when it is true.
static async Task<CoreAccessResolution> AuthorizeCoreAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken cancellationToken)
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var token))
    {
        return new CoreAccessResolution(false, new CoreWriteAuthorization(), Results.Json(
            new { error = "Token One nao informado no header Authorization." },
            statusCode: StatusCodes.Status401Unauthorized));
    }

    var auth = await authorization.AuthorizeCoreAccessAsync(token, permission, cancellationToken);
    return auth.Allowed
        ? new CoreAccessResolution(true, auth, null)
        : new CoreAccessResolution(false, auth, Results.Json(auth, statusCode: StatusCodes.Status403Forbidden));
}

// Same contract as AuthorizeCoreAccessAsync, but the permission check goes through
// AuthorizeGestoresWriteAsync.
static async Task<CoreAccessResolution> AuthorizeGestoresWriteAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken cancellationToken)
{
    if (!RequestAuth.TryGetBearerToken(context.Request, out var token))
    {
        return new CoreAccessResolution(false, new CoreWriteAuthorization(), Results.Json(
            new { error = "Token One nao informado no header Authorization." },
            statusCode: StatusCodes.Status401Unauthorized));
    }

    var auth = await authorization.AuthorizeGestoresWriteAsync(token, permission, cancellationToken);
    return auth.Allowed
        ? new CoreAccessResolution(true, auth, null)
        : new CoreAccessResolution(false, auth, Results.Json(auth, statusCode: StatusCodes.Status403Forbidden));
}

// Runs in two stages: token and permission first, then the staff check. A non-staff user with the
// permission gets a 403 resolution that keeps the authorization data.
static async Task<CoreAccessResolution> AuthorizeStaffAccessAsync(
    HttpContext context,
    CoreWriteAuthorizationService authorization,
    string permission,
    CancellationToken cancellationToken)
{
    var access = await AuthorizeCoreAccessAsync(context, authorization, permission, cancellationToken);
    if (!access.Allowed)
    {
        return access;
    }

    var scopeUnauthorized = RequireImportScope(access.Authorization.User);
    return scopeUnauthorized is null
        ? access
        : new CoreAccessResolution(false, access.Authorization, scopeUnauthorized);
}

// Staff flag check shared by the import, migration and register paths; non-staff users get 403.
static IResult? RequireImportScope(CoreWriteUser user)
{
    if (!user.IsStaff)
    {
        return Results.Json(new { error = "Area de importacao e migracao disponivel somente para staff autenticado no One com 2FA quando exigido." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return null;
}

// EnsureCanAccessAsync signals through exceptions: an access refusal becomes 403, an unknown batch
// becomes 404, and null means the caller may proceed.
static async Task<IResult?> RequireImportBatchScopeAsync(string batchId, CoreWriteUser user, ImportBatchService service, CancellationToken cancellationToken)
{
    try
    {
        await service.EnsureCanAccessAsync(batchId, user, cancellationToken);
        return null;
    }
    catch (UnauthorizedAccessException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
}

// Staff users may write to any branch. Other users may write only to a branch that
// IsBranchInUserScopeAsync places within their authorized CNPJs.
static async Task<IResult?> RequireUserCanWriteBranchAsync(CoreWriteUser user, int branch, ProductRegistrationService service, CancellationToken cancellationToken)
{
    if (user.IsStaff)
    {
        return null;
    }

    var allowed = await service.IsBranchInUserScopeAsync(branch, user.AuthorizedCnpjs, cancellationToken);

    return allowed
        ? null
        : Results.Json(new { error = "Usuario comum nao pode gravar no Gestores para filial/CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
}

// Staff users pass. For other users, a group mismatch is refused only when both group ids are
// known: user group 5 with target 7 gives 403, and a null target skips the check. CNPJs are
// compared digits-only, so "12.345.678/0001-95" matches an authorized "12345678000195", and a
// blank request CNPJ skips the check.
static IResult? RequireImportTargetScope(CoreWriteUser user, int? targetBusinessGroupId, string cnpj)
{
    if (user.IsStaff)
    {
        return null;
    }

    if (targetBusinessGroupId.HasValue && user.BusinessGroupId.HasValue && targetBusinessGroupId != user.BusinessGroupId)
    {
        return Results.Json(new { error = "Usuario comum nao pode executar importacao fora do proprio grupo empresarial." }, statusCode: StatusCodes.Status403Forbidden);
    }

    var normalizedCnpj = DigitsOnly(cnpj);
    if (!string.IsNullOrWhiteSpace(normalizedCnpj) &&
        !user.AuthorizedCnpjs.Select(DigitsOnly).Contains(normalizedCnpj, StringComparer.OrdinalIgnoreCase))
    {
        return Results.Json(new { error = "Usuario comum nao pode executar importacao para CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return null;
}

// Reads branches through a remote job against the local branch endpoint with an empty body.
// ReadRemoteArrayResult accepts either { branches: [...] } or a bare array and throws
// InvalidOperationException for anything else.
static async Task<IReadOnlyList<ProductBranch>> LoadLocalBranchesAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken cancellationToken)
{
    var result = await SubmitLocalReadJobAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.branches.list",
        "/api/local/gestores/branches",
        cancellationToken: cancellationToken);
    return ReadRemoteArrayResult<ProductBranch>(result, "branches");
}

// Same as LoadLocalBranchesAsync for brands, reading the "brands" property.
static async Task<IReadOnlyList<ProductBrand>> LoadLocalBrandsAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken cancellationToken)
{
    var result = await SubmitLocalReadJobAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.brands.list",
        "/api/local/gestores/brands",
        cancellationToken: cancellationToken);
    return ReadRemoteArrayResult<ProductBrand>(result, "brands");
}

// Returns null both when the completed job carried no result and when it returned the notFound
// payload. Any other result is deserialised with web defaults, so property names match regardless
// of case.
static async Task<ProductCandidate?> LookupProductThroughRemoteJobAsync(
    string bearerToken,
    ProductLookupRequest request,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    CancellationToken cancellationToken)
{
    var result = await SubmitLocalWriteJobAsync(
        bearerToken,
        remoteJobs,
        user,
        "core.gestores.product.lookup",
        "/api/products/lookup",
        JsonSerializer.SerializeToElement(request),
        request.CnpjEmpresa,
        request.Branch,
        cancellationToken);

    if (result.Result is null)
    {
        return null;
    }

    if (IsEmptyGestoresLookupResult(result.Result.Value))
    {
        return null;
    }

    return JsonSerializer.Deserialize<ProductCandidate>(result.Result.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
}

// The direct local lookup is the fallback. Null means "nothing found", with no error. A found
// product is copied with its Status replaced by a note that includes the remote error. Any failure
// except cancellation is folded into one message that combines the remote and local causes.
static async Task<ProductLookupFallbackResult> TryLocalFallbackLookupAsync(
    ProductLookupRequest request,
    ProductRegistrationService service,
    InvalidOperationException remoteError,
    CancellationToken cancellationToken)
{
    try
    {
        var localProduct = await service.LookupAsync(request, cancellationToken);
        if (localProduct is null)
        {
            return new ProductLookupFallbackResult(null, null);
        }

        return new ProductLookupFallbackResult(localProduct with
        {
            Gestores = localProduct.Gestores with
            {
                Status = "Dados fiscais recebidos da MixFiscal. Gestores local indisponivel via RemoteEngine: " + remoteError.Message
            }
        }, null);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
        // Example: a remote "ENGINE_OFFLINE" error and a local error mentioning "Token MixFiscal"
        // give "Nao foi possivel consultar o produto." followed by the offline text and "Fallback
        // local falhou: token MixFiscal nao configurado.".
        return new ProductLookupFallbackResult(
            null,
            $"Nao foi possivel consultar o produto. {BuildLocalConnectionUnavailableMessage(remoteError)}. Fallback local falhou: {BuildDetailedLookupErrorMessage(ex)}");
    }
}

// The checks run in order and the first match wins; messages that match none of them are passed
// through unchanged.
static string BuildDetailedLookupErrorMessage(Exception ex)
{
    if (ex.Message.Contains("consulta_api_desabilitada", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("Consulta via API", StringComparison.OrdinalIgnoreCase))
    {
        return "token MixFiscal sem consulta via API habilitada.";
    }

    if (ex.Message.Contains("Token MixFiscal", StringComparison.OrdinalIgnoreCase))
    {
        return "token MixFiscal nao configurado.";
    }

    if (IsLocalDesktopUnavailable(ex))
    {
        return "conexao local do Gestores indisponivel.";
    }

    return ex.Message;
}

// Both keywords are required and case is ignored. "Falha na conexao com Gestores" qualifies, while
// "Sem conexao" alone does not. Every FileNotFoundException qualifies.
static bool IsLocalDesktopUnavailable(Exception ex) =>
    ex is FileNotFoundException ||
    (ex is InvalidOperationException &&
     ex.Message.Contains("conexao", StringComparison.OrdinalIgnoreCase) &&
     ex.Message.Contains("Gestores", StringComparison.OrdinalIgnoreCase));

// The second check matches the message that SubmitLocalWriteJobAsync builds for a pending job,
// such as "Job abc nao completou. Status: pending.". Messages that match neither check are
// prefixed with a generic text.
static string BuildLocalConnectionUnavailableMessage(Exception ex)
{
    if (ex.Message.Contains("ENGINE_OFFLINE", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("Nenhuma instancia do GarrobexEngine", StringComparison.OrdinalIgnoreCase))
    {
        return "A conexao com a loja ainda nao esta ativa. Verifique se o GarrobexEngine V2 esta iniciado nesta loja e tente novamente em alguns instantes.";
    }

    if (ex.Message.Contains("Job CORE pending", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains(" nao completou. Status: pending", StringComparison.OrdinalIgnoreCase))
    {
        return "A conexao com a loja ficou pendente no RemoteEngine. Aguarde o GarrobexEngine V2 reconectar e tente novamente.";
    }

    return "CORE local do cliente indisponivel via RemoteEngine: " + ex.Message;
}

// Marks requests made from the same machine with the X-Core-Remote-Job header set to "true" (case
// ignored). This check alone does not look at the host OS.
static bool IsLocalDesktopJob(HttpContext context)
{
    return context.Connection.RemoteIpAddress is not null &&
           System.Net.IPAddress.IsLoopback(context.Connection.RemoteIpAddress) &&
           context.Request.Headers.TryGetValue("X-Core-Remote-Job", out var value) &&
           string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
}

// Matches only an object whose notFound property is the JSON literal true. A string "true" or a
// missing property does not count.
static bool IsEmptyGestoresLookupResult(System.Text.Json.JsonElement result)
{
    return result.ValueKind == System.Text.Json.JsonValueKind.Object &&
           result.TryGetProperty("notFound", out var notFound) &&
           notFound.ValueKind == System.Text.Json.JsonValueKind.True;
}

// Requires "Produto", the second keyword and one of the listed not-found phrases, all compared
// ignoring case. Null or blank messages are never a match.
static bool IsMixFiscalProductNotFoundMessage(string? message)
{
    if (string.IsNullOrWhiteSpace(message))
    {
        return false;
    }

    return message.Contains("Produto", StringComparison.OrdinalIgnoreCase) &&
           message.Contains("MixFiscal", StringComparison.OrdinalIgnoreCase) &&
           (message.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("não encontrado", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("nÃ£o encontrado", StringComparison.OrdinalIgnoreCase));
}

// A read job is a write job with an empty JSON object as body and no explicit target, so the CNPJ
// comes from PrimaryCnpj and the store from the user's StoreId.
static async Task<RemoteEngineJobResult> SubmitLocalReadJobAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    string capability,
    string localEndpoint,
    CancellationToken cancellationToken)
{
    return await SubmitLocalWriteJobAsync(
        bearerToken,
        remoteJobs,
        user,
        capability,
        localEndpoint,
        JsonSerializer.SerializeToElement(new { }),
        null,
        null,
        cancellationToken);
}

// Wraps the local endpoint path and body into a job payload, submits it, and waits up to 14
// seconds. The job id is a fresh 32-hex-digit GUID. The idempotency key joins the user id,
// capability, store id and the UTC time to the second, so identical submissions within the same
// second share a key. Mode is "lookup" for every capability.
static async Task<RemoteEngineJobResult> SubmitLocalWriteJobAsync(
    string bearerToken,
    MigrationCatalogService remoteJobs,
    CoreWriteUser user,
    string capability,
    string localEndpoint,
    System.Text.Json.JsonElement payload,
    string? targetCnpj,
    int? targetStoreId,
    CancellationToken cancellationToken)
{
    var jobResult = await remoteJobs.SubmitRemoteJobAndWaitAsync(
        bearerToken,
        new RemoteEngineJobRequest
        {
            JobId = Guid.NewGuid().ToString("N"),
            IdempotencyKey = $"{user.OneUserId}:{capability}:{user.StoreId}:{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
            Capability = capability,
            Mode = "lookup",
            Cnpj = string.IsNullOrWhiteSpace(targetCnpj) ? PrimaryCnpj(user) : targetCnpj,
            StoreId = targetStoreId ?? user.StoreId,
            Payload = JsonSerializer.SerializeToElement(new
            {
                endpoint = localEndpoint,
                body = payload
            })
        },
        user,
        TimeSpan.FromSeconds(14),
        cancellationToken);

    // Any status other than "completed" becomes an InvalidOperationException. It uses the job
    // message when one is present, otherwise a generated "Job <id> nao completou. Status:
    // <status>." that BuildLocalConnectionUnavailableMessage recognises for pending jobs.
    if (!string.Equals(jobResult.Status, "completed", StringComparison.OrdinalIgnoreCase))
    {
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(jobResult.Message)
            ? $"Job {jobResult.JobId} nao completou. Status: {jobResult.Status}."
            : jobResult.Message);
    }

    return jobResult;
}

// Throws when the job has no result. An object that has the named property yields that property;
// any other value is used as is, and it must be an array. For example, { "branches": [] } and []
// are both accepted and give an empty list.
static IReadOnlyList<T> ReadRemoteArrayResult<T>(RemoteEngineJobResult result, string propertyName)
{
    if (!result.Result.HasValue)
    {
        throw new InvalidOperationException($"Job {result.JobId} concluiu sem retorno.");
    }

    var element = result.Result.Value;
    var arrayElement = element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var property)
        ? property
        : element;
    if (arrayElement.ValueKind != JsonValueKind.Array)
    {
        throw new InvalidOperationException($"Job {result.JobId} retornou payload invalido para {propertyName}.");
    }

    return JsonSerializer.Deserialize<IReadOnlyList<T>>(arrayElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
}

static async Task<IResult?> RequireUserCanReadBranchLocallyAsync(string bearerToken, MigrationCatalogService remoteJobs, CoreWriteUser user, int branch, CancellationToken cancellationToken)
{
    if (user.IsStaff || branch <= 0)
    {
        return null;
    }

    var authorizedCnpjs = user.AuthorizedCnpjs
        .Select(DigitsOnly)
        .Where(cnpj => !string.IsNullOrWhiteSpace(cnpj))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (authorizedCnpjs.Count == 0)
    {
        return Results.Json(new { error = "Usuario comum sem CNPJ autorizado no One para validar a filial do Gestores." }, statusCode: StatusCodes.Status403Forbidden);
    }

    IReadOnlyList<ProductBranch> branches;
    try
    {
        branches = await LoadLocalBranchesAsync(bearerToken, remoteJobs, user, cancellationToken);
    }
    catch (InvalidOperationException ex)
    {
        return Results.Json(new { error = BuildLocalConnectionUnavailableMessage(ex) }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
    var requestedBranch = branches.FirstOrDefault(item => item.Code == branch);
    if (requestedBranch is null)
    {
        return Results.Json(new { error = $"Filial Gestores {branch} nao encontrada no CORE local do cliente." }, statusCode: StatusCodes.Status403Forbidden);
    }

    return authorizedCnpjs.Contains(DigitsOnly(requestedBranch.Cnpj))
        ? null
        : Results.Json(new { error = "Usuario comum nao pode gravar no Gestores para filial/CNPJ fora do escopo autorizado no One." }, statusCode: StatusCodes.Status403Forbidden);
}

// Uses PrincipalCnpj when it is not blank, otherwise the first authorized CNPJ even if that entry
// is blank, and an empty string when the list is empty.
static string PrimaryCnpj(CoreWriteUser user)
{
    return string.IsNullOrWhiteSpace(user.PrincipalCnpj)
        ? user.AuthorizedCnpjs.FirstOrDefault() ?? string.Empty
        : user.PrincipalCnpj;
}

// Keeps 401 and 403, turns 429 and every 5xx into 503, and sends everything else to 400. For
// example, 404 gives 400 and 502 gives 503.
static int ToStatus(int statusCode) =>
    statusCode switch
    {
        StatusCodes.Status401Unauthorized => StatusCodes.Status401Unauthorized,
        StatusCodes.Status403Forbidden => StatusCodes.Status403Forbidden,
        var value when value >= 500 || value == StatusCodes.Status429TooManyRequests => StatusCodes.Status503ServiceUnavailable,
        _ => StatusCodes.Status400BadRequest
    };
