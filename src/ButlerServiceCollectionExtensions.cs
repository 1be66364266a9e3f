/*
 * Wires the client into dependency injection: the caller's options, a clock, a memory cache, both
 * token providers as singletons, and an OpenIddict client registration named Butler that takes its
 * issuer, id and secret from those same options.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OpenIddict.Client;

namespace Solo.Butler.ConfidentialClient;

public static class ButlerServiceCollectionExtensions
{
    public static IServiceCollection AddButlerConfidentialClient(this IServiceCollection services, Action<ButlerConfidentialClientOptions> configure)
    {
        services.Configure(configure);
        // TryAdd keeps a TimeProvider registered earlier, such as the tests' fake clock, and adds
        // the system clock only when there is none.
        services.TryAddSingleton(TimeProvider.System);
        services.AddMemoryCache();
        services.AddSingleton<ClientCredentialsTokenProvider>();
        // Maps the interface onto the concrete singleton, so both resolve to one instance.
        services.AddSingleton<IClientCredentialsTokenProvider>(provider => provider.GetRequiredService<ClientCredentialsTokenProvider>());
        services.AddSingleton<IDelegatedTokenProvider, DelegatedTokenProvider>();
        services.AddOpenIddict().AddClient(client => client.AllowClientCredentialsFlow().AllowTokenExchangeFlow().UseSystemNetHttp());
        services.AddOptions<OpenIddictClientOptions>().Configure<IOptions<ButlerConfidentialClientOptions>>((client, butler) => client.Registrations.Add(new()
        {
            RegistrationId = "Butler", Issuer = butler.Value.Authority, ClientId = butler.Value.ClientId, ClientSecret = butler.Value.ClientSecret
        }));
        return services;
    }
}
