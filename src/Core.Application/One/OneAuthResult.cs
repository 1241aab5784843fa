/*
 * Pairs a One authentication response with its CORE access validation result.
 */
using Core.Domain.One;

namespace Core.Application.One;

public sealed record OneAuthResult(OneAuthResponse Response, CoreAccessValidation Validation);
