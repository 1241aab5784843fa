/*
 * Pairs an optional product candidate with an optional error message.
 */
using Core.Api;
using Core.Domain.Products;

internal sealed record ProductLookupFallbackResult(
    ProductCandidate? Product,
    string? ErrorMessage);
