using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Solo.Butler.ConfidentialClient.Tests;

public sealed class TokenProviderTests(ButlerStandIn butler) : IClassFixture<ButlerStandIn>
{
    private const string Audience = "https://orders.example/";
    private readonly FakeTimeProvider _clock = new(DateTimeOffset.UtcNow);

    /// <summary>
    /// The fake clock is registered before the client, so TryAddSingleton keeps it; configure runs
    /// last and may override anything set here.
    /// </summary>
    private ServiceProvider Build(Action<ButlerConfidentialClientOptions>? configure = null, Uri? authority = null, string secret = "s3cret") =>
        new ServiceCollection().AddSingleton<TimeProvider>(_clock).AddButlerConfidentialClient(options =>
        {
            options.Authority = authority ?? butler.Authority;
            options.ClientId = "orders";
            options.ClientSecret = secret;
            configure?.Invoke(options);
        }).BuildServiceProvider();

    /// <summary>
    /// A port that was free a moment ago, with nothing listening on it, so requests fail at the
    /// transport level.
    /// </summary>
    private static Uri ClosedPort() => new($"http://127.0.0.1:{ButlerStandIn.FreePort()}/");

    private static JsonNode Claims(string jwt) => JsonNode.Parse(Base64Url.DecodeFromChars(jwt.Split('.')[1]))!;

    // An unsigned user token: the stand-in reads only its sub and exp.
    private static string SubjectToken(DateTimeOffset expires) =>
        $"eyJhbGciOiJub25lIn0.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { sub = "alice", exp = expires.ToUnixTimeSeconds() }))}.";

    [Fact]
    public async Task Blank_scope_subject_token_or_audience_throws_before_anything_is_sent()
    {
        // With a closed port, any request would fail with ButlerOAuthException, so an
        // ArgumentException shows that the blank argument is rejected first.
        using var services = Build(authority: ClosedPort());
        var appOnly = services.GetRequiredService<IClientCredentialsTokenProvider>();
        var delegated = services.GetRequiredService<IDelegatedTokenProvider>();
        await Assert.ThrowsAsync<ArgumentException>(() => appOnly.GetAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => delegated.GetAsync(" ", Audience));
        await Assert.ThrowsAsync<ArgumentException>(() => delegated.GetAsync(SubjectToken(DateTimeOffset.UtcNow.AddHours(1)), " "));
    }

    [Fact]
    public async Task App_only_token_is_cached_per_normalized_scope_set_until_expiry_less_skew()
    {
        using var services = Build(options =>
        {
            options.RefreshSkew = TimeSpan.FromMinutes(5);
            options.LegacySoloAudience = new Uri("https://solo.example/");
        });
        var tokens = services.GetRequiredService<IClientCredentialsTokenProvider>();
        // 'b a a' and 'a b' share one cache entry: the duplicate is dropped and the order is
        // sorted, so the scope that is sent reads 'a b'.
        var first = await tokens.GetAsync("b a a");
        Assert.Equal(first, await tokens.GetAsync("a b"));
        Assert.Equal("a b", Claims(first)["scope"]!.GetValue<string>());
        // LegacySoloAudience is set, but no aud is sent, because the scope set is not exactly
        // solo.api.
        Assert.Null(Claims(first)["aud"]);

        // The stand-in's tokens live an hour: served until 55 minutes, fetched anew after.
        _clock.Advance(TimeSpan.FromMinutes(54));
        Assert.Equal(first, await tokens.GetAsync("a b"));
        _clock.Advance(TimeSpan.FromMinutes(1.1));
        Assert.NotEqual(first, await tokens.GetAsync("a b"));

        Assert.Equal("https://solo.example/", Claims(await tokens.GetAsync("solo.api"))["aud"]!.GetValue<string>());
        Assert.Null(Claims(await tokens.GetAsync("solo.api orders.read"))["aud"]);
    }

    [Fact]
    public async Task Delegated_token_is_exchanged_for_the_user_and_audience_and_failures_tell_when_to_retry()
    {
        using var services = Build();
        var delegated = services.GetRequiredService<IDelegatedTokenProvider>();
        var user = SubjectToken(DateTimeOffset.UtcNow.AddHours(1));
        var token = await delegated.GetAsync(user, Audience);
        var claims = Claims(token);
        // sub comes from the user token, aud from the requested audience, and act.sub from this
        // client.
        Assert.Equal(("alice", Audience, "orders"), (claims["sub"]!.GetValue<string>(), claims["aud"]!.GetValue<string>(), claims["act"]!["sub"]!.GetValue<string>()));
        Assert.Equal(token, await delegated.GetAsync(user, Audience));

        var expired = await Assert.ThrowsAsync<ButlerDelegationException>(() => delegated.GetAsync(SubjectToken(DateTimeOffset.UtcNow.AddMinutes(-1)), Audience));
        Assert.True(expired.Retry);

        // A wrong secret gives invalid_client; it still surfaces as ButlerDelegationException, but
        // with Retry false.
        using var wrongSecret = Build(secret: "wrong");
        var rejected = await Assert.ThrowsAsync<ButlerDelegationException>(() => wrongSecret.GetRequiredService<IDelegatedTokenProvider>().GetAsync(user, Audience));
        Assert.False(rejected.Retry);
    }

    [Fact]
    public async Task Rejection_names_Butlers_error_and_transport_failure_names_none()
    {
        using var wrongSecret = Build(secret: "wrong");
        var rejected = await Assert.ThrowsAsync<ButlerOAuthException>(() => wrongSecret.GetRequiredService<IClientCredentialsTokenProvider>().GetAsync("solo.api"));
        Assert.Contains("rejected", rejected.Message);
        Assert.Contains("invalid_client", rejected.Message);

        using var closed = Build(authority: ClosedPort());
        // Nothing answers on this port, so there is no error code, and the message has no 'error:'
        // part.
        var unreachable = await Assert.ThrowsAsync<ButlerOAuthException>(() => closed.GetRequiredService<IClientCredentialsTokenProvider>().GetAsync("solo.api"));
        Assert.Contains("transport or discovery", unreachable.Message);
        Assert.DoesNotContain("error:", unreachable.Message);
    }
}
