/*
 * Caches client-credentials access tokens and fetches new ones from the "Butler" OpenIddict client
 * registration when needed. Each cache entry is keyed by authority, client id and normalized scope
 * set. GetAsync first checks the cache without locking, then takes a per-key semaphore and checks
 * again, so concurrent callers for one key share a single token request. AcquireAsync resolves
 * OpenIddictClientService from a new DI scope for each request and turns failures into exceptions
 * built by ButlerOAuthDiagnostic.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Client;
using OpenIddict.Abstractions;

namespace Solo.Butler.ConfidentialClient;

public interface IClientCredentialsTokenProvider
{
    Task<string> GetAsync(string scope, CancellationToken cancellationToken = default);
}

internal sealed class ClientCredentialsTokenProvider(
    IServiceScopeFactory scopes,
    IOptions<ButlerConfidentialClientOptions> options,
    TimeProvider clock) : IClientCredentialsTokenProvider
{
    private readonly ConcurrentDictionary<string, CachedToken> _tokens = [];
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = [];

    public async Task<string> GetAsync(string scope, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        // Splitting on a null separator splits on whitespace, so "b  a a" becomes ["a","b"] and
        // then "a b"; order and duplicates therefore never create separate cache entries.
        var requestedScopes = scope.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var normalizedScope = string.Join(' ', requestedScopes);
        var config = options.Value;
        // Authority and client id are part of the key, so a token cached under one configuration
        // is not returned after those option values change.
        var key = $"{config.Authority.AbsoluteUri}|{config.ClientId}|{normalizedScope}";
        if (TryGetUsable(key, config.RefreshSkew, out var token)) return token;

        // There is one semaphore per key, created on first use and reused by all later calls for
        // that key.
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The check is repeated because another caller may have stored a fresh token while
            // this one waited on the gate.
            if (TryGetUsable(key, config.RefreshSkew, out token)) return token;
            var fresh = await AcquireAsync(requestedScopes, cancellationToken);
            _tokens[key] = fresh;
            return fresh.Value;
        }
        finally { gate.Release(); }
    }

    internal async Task<CachedToken> AcquireAsync(string[] requestedScopes, CancellationToken cancellationToken)
    {
        try
        {
            using var scope = scopes.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<OpenIddictClientService>();
            var request = new OpenIddictClientModels.ClientCredentialsAuthenticationRequest
            {
                RegistrationId = "Butler", CancellationToken = cancellationToken, Scopes = requestedScopes.ToList()
            };
            // The legacy audience parameter is added only when the scope set is exactly the single
            // scope "solo.api".
            if (options.Value.LegacySoloAudience is { } audience && requestedScopes.SequenceEqual(["solo.api"]))
                request = request with { AdditionalTokenRequestParameters = new Dictionary<string, OpenIddictParameter>
                { ["legacy_audience"] = audience.ToString() } };
            var result = await client.AuthenticateWithClientCredentialsAsync(request);
            if (string.IsNullOrWhiteSpace(result.AccessToken)) throw ButlerOAuthDiagnostic.Create("Butler returned no access token.", options.Value, requestedScopes);
            // Without an expiration date, ExpiresAt is the current time, so with a non-negative
            // skew TryGetUsable rejects the token on the next call and it is fetched again.
            return new(result.AccessToken, result.AccessTokenExpirationDate ?? clock.GetUtcNow());
        }
        catch (OpenIddictExceptions.ProtocolException ex)
        {
            // If the caller cancelled, this throws OperationCanceledException rather than a
            // diagnostic.
            cancellationToken.ThrowIfCancellationRequested();
            // OpenIddict gives each of its errors a documentation URI; ID2147 is a token request that
            // Butler answered with an OAuth error. Its other errors, transport or discovery failures
            // among them, carry no server error code, so error and description are passed only for
            // real rejections.
            var transport = ex.ErrorUri is "urn:solo:butler:discovery" || ex.ErrorUri?.StartsWith("https://documentation.openiddict.com/errors/", StringComparison.Ordinal) == true && !ex.ErrorUri.EndsWith("/ID2147", StringComparison.Ordinal);
            throw ButlerOAuthDiagnostic.Create(transport ? "Butler transport or discovery request failed." : "Butler rejected the client credentials request.", options.Value, requestedScopes, ex, transport ? null : ex.Error, transport ? null : ex.ErrorDescription);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ButlerOAuthException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw ButlerOAuthDiagnostic.Create("Butler client credentials request failed.", options.Value, requestedScopes, ex);
        }
    }

    private bool TryGetUsable(string key, TimeSpan skew, out string token)
    {
        // For example, with ExpiresAt 12:00 and a one-minute skew, the token is usable only while
        // the clock reads earlier than 11:59.
        if (_tokens.TryGetValue(key, out var value) && value.ExpiresAt - skew > clock.GetUtcNow()) { token = value.Value; return true; }
        token = string.Empty;
        return false;
    }

    internal sealed record CachedToken(string Value, DateTimeOffset ExpiresAt);
}
