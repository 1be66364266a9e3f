// A caller's use of the library: an app-only token for the scopes given and, when a subject token
// and an audience are given, a delegated token for that audience.
// Arguments: <authority> <client id> <client secret> "<scopes>" [<subject token> <audience>]
using Microsoft.Extensions.DependencyInjection;
using Solo.Butler.ConfidentialClient;

using var services = new ServiceCollection()
    .AddButlerConfidentialClient(options =>
    {
        options.Authority = new Uri(args[0]);
        options.ClientId = args[1];
        options.ClientSecret = args[2];
    })
    .BuildServiceProvider();

try { Console.WriteLine($"app-only token: {await services.GetRequiredService<IClientCredentialsTokenProvider>().GetAsync(args[3])}"); }
catch (ButlerOAuthException e) { Console.WriteLine(e.Message); }

if (args.Length < 6) return;
try { Console.WriteLine($"delegated token: {await services.GetRequiredService<IDelegatedTokenProvider>().GetAsync(args[4], args[5])}"); }
catch (ButlerDelegationException e) { Console.WriteLine($"{e.Message} Retry with a new subject token: {e.Retry}. {e.InnerException?.Message}"); }
