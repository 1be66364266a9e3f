/*
 * Exception types for callers to catch: an OAuth failure whose message ButlerOAuthDiagnostic
 * builds, and a delegation failure that carries whether retrying with a new subject token can
 * help.
 */
namespace Solo.Butler.ConfidentialClient;

public sealed class ButlerOAuthException(string message, Exception? inner) : Exception(message, inner);

public sealed class ButlerDelegationException : Exception
{
    public ButlerDelegationException(string message, bool retry) : base(message) => Retry = retry;
    public ButlerDelegationException(string message, Exception inner, bool retry) : base(message, inner) => Retry = retry;

    // Set only for invalid_grant: get a fresh subject token, then try again.
    public bool Retry { get; }
}

internal static class ButlerOAuthDiagnostic
{
    public static ButlerOAuthException Create(string message, ButlerConfidentialClientOptions options, string[] requestedScopes, Exception? inner = null, string? error = null, string? errorDescription = null)
    {
        // Scopes are joined with spaces, so {"a", "b"} reads 'a b'; error and description are
        // appended only when not null, so a failure with no server error code has no 'error:'
        // part.
        var text = $"{message} Authority: {options.Authority}; client id: {options.ClientId}; scopes: '{string.Join(' ', requestedScopes)}'";
        if (error is not null) text += $"; error: {error}";
        if (errorDescription is not null) text += $"; description: {errorDescription}";
        return new(text, inner);
    }
}
