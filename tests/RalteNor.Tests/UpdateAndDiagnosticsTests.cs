/*
 * Tests the update feed check and the installer check against a small HttpListener server on
 * loopback, and tests the diagnostics export as JSON and as ZIP. The constructor picks a free
 * port, starts the listener and leaves ServeAsync running in the background; Dispose closes the
 * listener, which ends that loop. The server answers by path: a feed with stable and preview
 * versions, a body that is not JSON, and for any other path a short body, where /setup.exe also
 * gets a fixed Last-Modified header. The diagnostics test checks that both exports carry the build
 * version and the log event, with no user name from file paths.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using RalteNor.Core.Diagnostics;
using RalteNor.Core.Distribution;
using RalteNor.Core.Logging;
using Xunit;

namespace RalteNor.Tests;

/// <summary>L18: the update feed and installer checks, against a server on 127.0.0.1.</summary>
public class UpdateCheckTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own listener and
    /// port.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;
    /// <summary>
    /// The running version is 1.2.0, which sits below the stable version in the feed and equals the
    /// preview version.
    /// </summary>
    private readonly BuildInfo _build = new() { Version = "1.2.0" };
    private readonly HttpClient _http = new();

    public UpdateCheckTests()
    {
        // Binding a TcpListener to port 0 finds a free port, which is released again before
        // HttpListener takes it.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The serving loop is not awaited; it runs until the listener closes.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose has closed the listener, and the loop returns
            // instead of spinning.
            try { context = await _listener.GetContextAsync(); } catch { return; }
            var body = context.Request.Url!.AbsolutePath switch
            {
                "/feed.json" => "{\"stable\":\"1.3.0\",\"preview\":\"1.2.0\"}",
                "/broken.json" => "<html>",
                _ => "installer",
            };
            // Only /setup.exe gets the Last-Modified header, and its fixed time falls between the
            // two installed dates used in the installer test.
            if (context.Request.Url.AbsolutePath == "/setup.exe")
                context.Response.Headers["Last-Modified"] = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToString("R");
            var bytes = Encoding.UTF8.GetBytes(body);
            // Content length is set before the body is written.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    [Fact]
    public async Task Feed_is_compared_with_the_running_version()
    {
        var checker = new UpdateChecker(new InMemoryLogSink(), _http, _build);
        // Even with TLS required, a plain-http feed on loopback is accepted, and stable 1.3.0 is
        // newer than the running 1.2.0.
        var available = await checker.CheckAsync(_baseUrl + "feed.json", requireTls: true, "stable");
        Assert.Equal(UpdateStatus.UpdateAvailable, available.Status);
        Assert.Equal("1.3.0", available.LatestVersion);
        Assert.Contains("\"status\":\"UpdateAvailable\"", available.ToJson());
        // The preview channel's 1.2.0 equals the running version, which gives NoUpdate.
        Assert.Equal(UpdateStatus.NoUpdate, (await checker.CheckAsync(_baseUrl + "feed.json", true, "preview")).Status);

        // A body that is not JSON gives an Error with UPDATE_FEED_UNREADABLE.
        var broken = await checker.CheckAsync(_baseUrl + "broken.json", true, "stable");
        Assert.Equal(UpdateStatus.Error, broken.Status);
        Assert.Equal("UPDATE_FEED_UNREADABLE", broken.ErrorCode);
        // A channel missing from the feed is reported as UPDATE_FEED_INVALID.
        Assert.Equal("UPDATE_FEED_INVALID", (await checker.CheckAsync(_baseUrl + "feed.json", true, "nightly")).ErrorCode);
        // Plain http off this machine is refused before any request while TLS is required.
        Assert.Equal("UPDATE_TLS_REQUIRED", (await checker.CheckAsync("http://updates.example/feed.json", true, "stable")).ErrorCode);
    }

    [Fact]
    public async Task Installer_is_newer_only_after_the_installed_date()
    {
        var checker = new InstallerUpdateChecker(new InMemoryLogSink(), _http, _build);
        // The installer's Last-Modified is later than the first installed date, so an update is
        // available; it is earlier than the second, so none is.
        Assert.Equal(UpdateStatus.UpdateAvailable, (await checker.CheckAsync(_baseUrl + "setup.exe", new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), true)).Status);
        Assert.Equal(UpdateStatus.NoUpdate, (await checker.CheckAsync(_baseUrl + "setup.exe", new DateTimeOffset(2026, 7, 1, 0, 0, 0, TimeSpan.Zero), true)).Status);
        // Plain http to a host off this machine, with TLS required, ends in Error.
        Assert.Equal(UpdateStatus.Error, (await checker.CheckAsync("http://downloads.example/setup.exe", DateTimeOffset.UtcNow, true)).Status);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which stops ServeAsync.
        _listener.Close();
        _http.Dispose();
    }
}

/// <summary>L17: the diagnostics export, built as the settings page builds it.</summary>
public class DiagnosticsTests
{
    [Fact]
    public void Json_and_zip_hold_the_build_info_and_sanitized_log()
    {
        var log = new InMemoryLogSink();
        // The message contains a home path with a user name, which the exports must not contain.
        log.Write(new LogEvent { Level = LogLevel.Light, Module = "UI", EventCode = "SAVE_FAILED", Message = "Kunne ikke lagre /home/ola/rapport.pdf" });
        var exporter = new DiagnosticsExporter(
            new BuildInfo { Version = "1.2.0" },
            log,
            serverInfoProvider: () => new ServerConnectionInfo { BaseUrl = "http://127.0.0.1:5080", TransportMode = "Server" },
            proofTimeProvider: () => new ProofTimeStatusInfo { Enabled = true },
            receiptCountsProvider: () => new ReceiptCountsInfo { TotalReceipts = 3 },
            settingsSummaryProvider: () => new SettingsSummaryInfo { LogLevel = "Normal" },
            hashMaskMode: "prefix");

        var json = exporter.ExportJson();
        Assert.Contains("\"version\":\"1.2.0\"", json);
        Assert.Contains("SAVE_FAILED", json);
        // The user name from the logged path must be gone from the JSON export.
        Assert.DoesNotContain("ola", json);

        using var zip = new ZipArchive(new MemoryStream(exporter.ExportZip()));
        // This local helper reads one ZIP entry as text; a missing entry makes it throw, which
        // fails the test.
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Equal("1.2.0", JsonDocument.Parse(Entry("app-info.json")).RootElement.GetProperty("version").GetString());
        Assert.Contains("SAVE_FAILED", Entry("recent-log.json"));
        Assert.DoesNotContain("ola", Entry("recent-log.json"));
        // The ZIP must contain exactly six entries.
        Assert.Equal(6, zip.Entries.Count);
    }
}
