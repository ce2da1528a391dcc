using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The stand-in's address is set in the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoTix.Tests;

/// <summary>
/// Starts the stand-in TALROVEL API from stubs/ on a free loopback port and points
/// TALROVEL_API_BASE_URL at it until disposed.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly string? _savedBaseUrl = Environment.GetEnvironmentVariable("TALROVEL_API_BASE_URL");

    public StubServer(params string[] arguments)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        var dll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StubDll").Value!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var argument in new[] { dll, "--urls", BaseUrl }.Concat(arguments))
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();

        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Http.GetAsync("/launcher/min-version").Result.EnsureSuccessStatusCode();
                break;
            }
            catch when (attempt < 300)
            {
                Thread.Sleep(100);
            }
        }
        Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>A client for the stand-in's own /stub/... calls.</summary>
    public HttpClient Http { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TALROVEL_API_BASE_URL", _savedBaseUrl);
        Http.Dispose();
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
