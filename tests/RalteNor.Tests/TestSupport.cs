/*
 * Shared helpers for the tests: unique temporary folders, files of random bytes, orchestrators
 * wired with the real crypto classes, a full two-sided transfer, unpacking, and byte-for-byte file
 * comparison. RelayServerFixture starts the local relay server as a child process on a free
 * loopback port, and waits for its health endpoint before any test uses BaseUrl. A module
 * initializer sets XDG_CONFIG_HOME to a temporary folder when the assembly loads, before any test
 * runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using RalteNor.Core;
using RalteNor.Core.Abstractions;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;
using RalteNor.Core.Transfer;
using Xunit;

namespace RalteNor.Tests;

/// <summary>
/// The module initializer below runs once when the test assembly loads, so any default folder
/// resolved later from XDG_CONFIG_HOME points into a temporary folder.
/// </summary>
internal static class TestSupport
{
    /// <summary>Keeps the device keypair and every default folder out of the user's own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigHome()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());

    public static string TempDir()
    {
        // A new GUID on each call keeps the folders of different tests apart; nothing here deletes
        // them afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "raltenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WriteFile(string dir, string relativePath, int size)
    {
        var path = Path.Combine(dir, relativePath);
        // Any subfolders in relativePath are created first, so nested paths work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[size];
        // Random content makes a swapped or truncated file fail the byte comparison.
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>An orchestrator joined as AppServices.CreateOrchestrator joins it.</summary>
    public static TransferOrchestrator Orchestrator(IRendezvousClient rendezvous, IRelayClient relay, IStorage storage, int chunkSize = 1000)
        => new(new CryptoProviderAesGcm(), new HasherSha256(), new SignerEcdsa(), new KeyAgreementEcdh(),
            rendezvous, relay, storage, new InMemoryLogSink(), chunkSize);

    /// <summary>Pairs both sides, exchanges keys, sends with the given action and receives.</summary>
    public static async Task<(MemoryStream Received, ReceiptData Receipt)> TransferAsync(
        TransferOrchestrator sender, TransferOrchestrator receiver, Func<TransferOrchestrator, Task> send)
    {
        var code = await sender.CreateSessionAsync();
        await receiver.JoinSessionAsync(code);
        // Both key exchanges are started before either is awaited, so each side is exchanging
        // while the other is.
        await Task.WhenAll(sender.ExchangeKeysAsync(default, 50, 10_000), receiver.ExchangeKeysAsync(default, 50, 10_000));
        var received = new MemoryStream();
        // Receiving starts before sending, and the two are then awaited together.
        var receive = receiver.ReceiveTransferAsync(received, default, 50, 60_000);
        await Task.WhenAll(send(sender), receive);
        // The receive task has already finished at this point, so awaiting it again only returns
        // its receipt.
        return (received, await receive);
    }

    public static async Task<string> UnpackAsync(MemoryStream archive)
    {
        var dir = TempDir();
        // Receiving leaves the stream at its end, so it is rewound before unpacking.
        archive.Position = 0;
        await Core.Transfer.FolderPacker.UnpackAsync(archive, dir);
        return dir;
    }

    public static void AssertSameFile(string expected, string actual)
        => Xunit.Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
}

/// <summary>Runs the relay stand-in (stubs/RelayServer) on a free port on 127.0.0.1.</summary>
public sealed class RelayServerFixture : IAsyncLifetime
{
    /// <summary>
    /// This is null until InitializeAsync starts the process, which is why DisposeAsync uses
    /// null-conditional calls.
    /// </summary>
    private Process? _server;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS choose a free port, which is read back and released so the
        // server can bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // The test build builds the stand-in; its output sits beside ours under the same configuration.
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The test output folder ends in configuration/framework, so its parent's name is the
        // build configuration, such as Debug.
        var configuration = testOutput.Parent!.Name;
        // Walk up from the test output until a folder that contains stubs is found; that folder is
        // treated as the repository root.
        var root = testOutput;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "RelayServer", "bin", configuration, "net10.0", "RelayServer.dll");

        // The server DLL runs under the dotnet host and listens on the chosen loopback URL.
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Output is redirected and read asynchronously into empty handlers, so the child's pipes
        // are drained and cannot fill up and stall it.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var http = new HttpClient();
        // The health endpoint is polled up to 100 times, 100 ms apart, which waits about ten
        // seconds before giving up.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // A connection refused while the server is still starting throws
                // HttpRequestException, which is caught so polling continues.
                if ((await http.GetAsync(BaseUrl + "/healthz")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new InvalidOperationException("Relay stand-in did not start.");
    }

    public Task DisposeAsync()
    {
        // Killing the entire process tree also stops anything the dotnet host started.
        _server?.Kill(entireProcessTree: true);
        _server?.Dispose();
        return Task.CompletedTask;
    }
}
