/*
 * Exchanges a caller's subject token for an access token to a target audience through OAuth token
 * exchange with the "Butler" registration. A client-credentials token requested with no scopes
 * serves as the actor token. Issued tokens are cached in IMemoryCache under a key made of the
 * subject token's SHA-256 hex hash and the audience. Concurrent requests for the same key share
 * one exchange through a Lazy task held in _requests until that exchange finishes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using OpenIddict.Client;
using OpenIddict.Abstractions;

namespace Solo.Butler.ConfidentialClient;

public interface IDelegatedTokenProvider
{
    Task<string> GetAsync(string subjectToken, string targetAudience, CancellationToken cancellationToken = default);
}

internal sealed class DelegatedTokenProvider(
    ClientCredentialsTokenProvider credentials,
    IServiceScopeFactory scopes,
    IOptions<ButlerConfidentialClientOptions> options,
    TimeProvider clock,
    IMemoryCache cache) : IDelegatedTokenProvider
{
    /// <summary>
    /// This semaphore serializes refreshes of _actor, the single actor token that every exchange
    /// shares.
    /// </summary>
    private readonly SemaphoreSlim _actorLock = new(1, 1);
    private readonly ConcurrentDictionary<DelegatedTokenKey, Lazy<Task<CachedToken>>> _requests = [];
    private CachedToken? _actor;
    public async Task<string> GetAsync(string subjectToken, string targetAudience, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetAudience);
        cancellationToken.ThrowIfCancellationRequested();
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(subjectToken)));
        var key = new DelegatedTokenKey(hash, targetAudience);
        // The skew check is needed as well as the cache lookup, because an entry stays in the
        // cache until its exact expiry, which is inside the refresh window.
        if (cache.TryGetValue(key, out CachedToken? cached) && IsUsable(cached!, options.Value.DelegatedRefreshSkew)) return cached!.Value;
        // GetOrAdd may build more than one Lazy under contention, but only the stored one is
        // returned, and ExecutionAndPublication runs its exchange once.
        var lazy = _requests.GetOrAdd(key, _ => new Lazy<Task<CachedToken>>(() => ExchangeAsync(key, subjectToken, targetAudience), LazyThreadSafetyMode.ExecutionAndPublication));
        // Cancelling stops only this caller's wait; the shared exchange receives no token and
        // keeps running for other callers.
        return (await lazy.Value.WaitAsync(cancellationToken)).Value;
    }
    private async Task<CachedToken> ExchangeAsync(DelegatedTokenKey key, string subjectToken, string targetAudience)
    {
        // The finally block removes the in-flight entry whether the exchange succeeds or fails, so
        // a faulted task is never reused and later callers start fresh.
        try
        {
            var actorToken = await GetActorAsync();
            using var scope = scopes.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<OpenIddictClientService>();
            var result = await client.AuthenticateWithTokenExchangeAsync(new OpenIddictClientModels.TokenExchangeAuthenticationRequest
            {
                RegistrationId = "Butler",
                ActorToken = actorToken,
                ActorTokenType = "urn:ietf:params:oauth:token-type:access_token",
                SubjectToken = subjectToken,
                SubjectTokenType = "urn:ietf:params:oauth:token-type:jwt",
                RequestedTokenType = "urn:ietf:params:oauth:token-type:access_token",
                DisableUserInfo = true,
                Audiences = [targetAudience],
            });
            if (string.IsNullOrWhiteSpace(result.IssuedToken) || result.IssuedTokenType != "urn:ietf:params:oauth:token-type:access_token")
                throw new ButlerDelegationException("Butler returned an invalid delegated token.", false);
            var token = new CachedToken(result.IssuedToken, result.IssuedTokenExpirationDate ?? clock.GetUtcNow());
            // A token with no expiration date gets the current time as ExpiresAt and is returned
            // once without being cached.
            if (token.ExpiresAt > clock.GetUtcNow()) cache.Set(key, token, token.ExpiresAt);
            return token;
        }
        catch (OpenIddictExceptions.ProtocolException ex)
        {
            // The final flag is true only when Butler's error code is invalid_grant.
            throw new ButlerDelegationException("Butler rejected the delegation request.", ex, ex.Error == "invalid_grant");
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ButlerDelegationException)
        {
            throw new ButlerDelegationException("Butler delegation request failed.", ex, false);
        }
        finally { _requests.TryRemove(key, out _); }
    }
    private async Task<string> GetActorAsync()
    {
        if (IsUsable(_actor, options.Value.ActorRefreshSkew)) return _actor!.Value;
        // The wait takes no cancellation token, because the refreshed actor token serves every
        // caller.
        await _actorLock.WaitAsync();
        try
        {
            if (IsUsable(_actor, options.Value.ActorRefreshSkew)) return _actor!.Value;
            // An empty scope array requests the actor token with no scopes, and
            // CancellationToken.None stops one caller's cancellation from aborting a shared
            // refresh.
            var actor = await credentials.AcquireAsync([], CancellationToken.None);
            _actor = new(actor.Value, actor.ExpiresAt);
            return actor.Value;
        }
        finally { _actorLock.Release(); }
    }
    private bool IsUsable(CachedToken? token, TimeSpan skew) => token is not null && token.ExpiresAt - skew > clock.GetUtcNow();
    private sealed record CachedToken(string Value, DateTimeOffset ExpiresAt);
    private sealed record DelegatedTokenKey(string SubjectTokenHash, string TargetAudience);
}
