/*
 * Carries the outcome of a release check: limited, message, verified time.
 */
namespace UDM.App;

internal sealed record ReleaseCheck(bool Limited, string? Message, DateTimeOffset? VerifiedTime);
