using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Solo.Butler.ConfidentialClient.Tests;

// Starts the stand-in Butler (stubs/Butler) on 127.0.0.1 with a free port, for client "orders" with secret "s3cret".
public sealed class ButlerStandIn : IAsyncLifetime
{
    private Process? _process;

    public Uri Authority { get; } = new($"http://127.0.0.1:{FreePort()}/");

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener closes on return, which frees the
        // port for Butler.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        _process = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Butler.dll"), "--urls", Authority.ToString(),
            "--ClientId", "orders", "--ClientSecret", "s3cret", "--Logging:LogLevel:Default", "Warning"]);
        using var http = new HttpClient();
        // Retries every 100 ms, about 20 seconds in all; once attempt reaches 200, the next
        // failure propagates out of InitializeAsync.
        for (var attempt = 0; ; attempt++)
        {
            try { await http.GetStringAsync(new Uri(Authority, ".well-known/openid-configuration")); return; }
            catch (HttpRequestException) when (attempt < 200) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }
}
