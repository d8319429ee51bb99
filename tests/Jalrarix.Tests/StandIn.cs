/*
 * Runs ApiServer.dll in a child dotnet process on a free loopback port, passing the outbox folder
 * and latest version as arguments. It returns once /health answers with a success status, and
 * Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Jalrarix.Tests;

/// <summary>The real stubs/ApiServer, started on a free port with its outbox in a temporary folder.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Set only by StartAsync, which Dispose relies on.
    /// </summary>
    private Process _process = null!;
    public string Url { get; private set; } = "";
    public string Outbox { get; } = Directory.CreateTempSubdirectory("jalrarix-outbox-").FullName;

    public static async Task<StandIn> StartAsync(string latestVersion = "")
    {
        // Port 0 lets the OS pick a free port, which is read back and released for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var standIn = new StandIn { Url = $"http://127.0.0.1:{port}" };
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { ApiServerDll(), "--Port", $"{port}", "--OutboxFolder", standIn.Outbox, "--LatestVersion", latestVersion }
        };
        standIn._process = Process.Start(start)!;
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if ((await http.GetAsync(standIn.Url + "/health")).IsSuccessStatusCode) return standIn;
            }
            catch (HttpRequestException) when (attempt < 200) { }
            await Task.Delay(100);
        }
    }

    // Built with the solution: <output>/ApiServer/bin/<config>/<tfm> or stubs/ApiServer/bin/<config>/<tfm>
    private static string ApiServerDll()
    {
        // BaseDirectory ends with a separator, which is trimmed so that bin.Name is the <tfm>
        // folder and its parent the <config> folder.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var configAndTfm = Path.Combine(bin.Parent!.Name, bin.Name);
        // Each ancestor of the test output folder is tried with both project layouts, nearest
        // first.
        for (var dir = bin; dir != null; dir = dir.Parent)
            foreach (var project in new[] { "ApiServer", "stubs/ApiServer" })
            {
                var dll = Path.Combine(dir.FullName, project, "bin", configAndTfm, "ApiServer.dll");
                if (File.Exists(dll)) return dll;
            }
        throw new FileNotFoundException("ApiServer.dll");
    }

    public void Dispose()
    {
        if (_process.HasExited) return;
        _process.Kill(true);
        _process.WaitForExit();
    }
}
