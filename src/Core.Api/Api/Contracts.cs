/*
 * Immutable request contract carrying one SQL string for validation.
 */
using Core.Domain.Products;

namespace Core.Api;

public sealed record SqlValidationRequest(string Sql);
