/*
 * Bundles an allow flag, the write authorization and an optional HTTP result.
 */
using Core.Api;
using Core.Application.One;
using Core.Domain.Products;
using Core.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;

public sealed record CoreAccessResolution(
    bool Allowed,
    CoreWriteAuthorization Authorization,
    IResult? Result);
