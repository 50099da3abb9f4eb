/*
 * Positional records that serialize as the bodies the server API sends and receives, one record
 * for each request or response shape.
 */
namespace SolriRen.Shared.Models;

// Request and response bodies of the server API (camelCase JSON). Only AccountService uses them.

public sealed record ApiError(string? Error, string? Detail, int? RetryAfter);

public sealed record LoginRequest(string Email, string Password, string Language, string? TotpCode);

public sealed record RegisterRequest(string Email, string Password, string? ReferralCode, string Language);

/// <summary>
/// Channel and RecoveryCode are nullable, so a response may leave either of them out.
/// </summary>
public sealed record AuthResponse(string Token, string Email, string? Channel, string? RecoveryCode);

public sealed record RecoveryVerifyRequest(string Email, string Code);

public sealed record RecoveryResetRequest(string Email, string Code, string NewPassword);

public sealed record RecoveryResetResponse(string RecoveryCode);

public sealed record LaunchTokenRequest(string AppId);

public sealed record LaunchTokenResponse(string Token);

/// <summary>
/// A generic wrapper for list responses whose entries arrive under an items array.
/// </summary>
public sealed record ItemsResponse<T>(List<T> Items);

public sealed record CreateTicketRequest(string Subject, string Category, string Body);

public sealed record ReplyRequest(string Body);
