// Stands in for MixFiscal's product consultation API (product fiscal data by barcode and by description).
// Products and tokens come from mixfiscal-products.json; a request carries "Authorization: Bearer <token>".
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class MixFiscalStub
{
    public static void MapMixFiscalStub(this WebApplication app)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mixfiscal-products.json")))!;
        var tokens = data["tokens"]!.AsArray().ToDictionary(item => (string)item!["token"]!, item => (bool)item!["consultaApi"]!);
        var products = data["produtos"]!.AsArray().Select(item => item!).ToList();

        var group = app.MapGroup("/mixfiscal/produtos").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
            if (!tokens.TryGetValue(token, out var apiAccess))
            {
                return Results.Json(new { error = "token_invalido", message = "Token nao reconhecido." }, statusCode: 401);
            }

            return apiAccess
                ? await next(context)
                : Results.Json(new { error = "consulta_api_desabilitada", message = "Consulta via API nao habilitada para este token." }, statusCode: 403);
        });

        group.MapGet("/{ean}", (string ean) => products.FirstOrDefault(item => (string?)item["ean"] == ean) is { } product
            ? Results.Ok(product)
            : Results.Json(new { error = "produto_nao_encontrado", message = "Produto nao encontrado na MixFiscal." }, statusCode: 404));

        group.MapGet("/", (string? descricao) =>
        {
            var words = Fold(descricao).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Results.Ok(words.Length == 0 ? [] : products.Where(item => words.All(Fold((string?)item["descricao"]).Contains)).ToList());
        });
    }

    private static string Fold(string? text) =>
        new string((text ?? string.Empty).Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToUpperInvariant();
}
