/*
 * Drives the home screen of a peer-to-peer file transfer client. A sender creates a session and
 * shows a pairing code, a receiver types that code in, and both sides exchange keys through a
 * TransferOrchestrator; the sender then picks or drops files or a folder to send. The page owns
 * one _orchestrator per session, created in the Create or Join click handlers, and forwards its
 * progress, connection-mode, state and receipt events to the UI thread through DispatcherQueue. On
 * start it also launches server health polling, onboarding, an installer update check and a prompt
 * for a saved unfinished transfer. Send and receive outcomes end in MarkTransferComplete, and
 * receipts are shown, animated and stored in the receipt vault.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using RalteNor.Client.Services;
using RalteNor.Core;
using RalteNor.Core.Logging;
using RalteNor.Core.Trust;
using RalteNor.Core.Transfer;
using RalteNor.Infrastructure;

namespace RalteNor.Client.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// The orchestrator for the current session. Each Create or Join click replaces it with a fresh
    /// one from AppServices, and most handlers return early while it is null.
    /// </summary>
    private TransferOrchestrator? _orchestrator;
    /// <summary>
    /// True after Create, false after Join. It decides the receipt wording, whether SessionReady
    /// runs the fingerprint check, and whether drag and drop are accepted.
    /// </summary>
    private bool _isSender;
    /// <summary>
    /// Raw fingerprint of the peer's public key, kept for the debug dump. It is set to "DEV" when
    /// the orchestrator reports no key.
    /// </summary>
    private string _peerFingerprint = string.Empty;
    /// <summary>
    /// Display form of the same fingerprint. While it stays empty, the send methods skip the
    /// confirmation dialog.
    /// </summary>
    private string _peerFormattedFingerprint = string.Empty;
    /// <summary>
    /// Set once the peer is accepted, by dialog or by settings. When true, sends go ahead without
    /// asking again.
    /// </summary>
    private bool _peerConfirmed;
    /// <summary>
    /// Timer that repeats the server health check every 30 seconds; created in StartHealthPolling.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _healthTimer;
    /// <summary>
    /// JSON of the most recent error banner. CopyErrorButton copies it and the debug dump includes
    /// it; it stays empty until the first banner.
    /// </summary>
    private string _lastErrorJson = string.Empty;
    /// <summary>
    /// Measures time since the first progress event of a transfer. Average speed is total
    /// transferred bytes divided by its elapsed seconds, and MarkTransferComplete resets it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _transferStopwatch = new();
    private long _lastBytes;
    /// <summary>
    /// Time of the last speed and ETA refresh, used to limit those refreshes to one per 500 ms.
    /// </summary>
    private DateTime _lastSpeedUpdate = DateTime.MinValue;
    /// <summary>
    /// Labels already added to the timeline, in order. Only the last one is compared, to drop
    /// repeated labels.
    /// </summary>
    private readonly List<string> _timelineSteps = new();

    /// <summary>
    /// Sets up the transport chip and the code input, then starts the health check, health polling,
    /// onboarding and the update check. The async methods are called without await, so the
    /// constructor returns at once and each task continues from its first await. The health check
    /// and the update check catch their own exceptions.
    /// </summary>
    public HomePage()
    {
        InitializeComponent();
        UpdateTransportModeChip();
        UpdateCodeInputForTransportMode();
        // The prompt needs the page's XamlRoot, so the check waits until the page is loaded.
        Loaded += (_, _) => CheckForIncompleteTransfer();
        // Runs one check right away; the timer started next repeats it every 30 seconds.
        CheckServerHealthAsync();
        StartHealthPolling();
        ShowOnboardingIfFirstRunAsync();
        CheckForInstallerUpdateAsync();
    }

    private void UpdateTransportModeChip()
    {
        // Shows the transport mode name exactly as AppServices reports it.
        TransportModeChip.Text = AppServices.CurrentTransportMode;
    }

    private void UpdateCodeInputForTransportMode()
    {
        // The same length limit and placeholder text are set whatever the transport mode is.
        PairingCodeInput.MaxLength = 10;
        PairingCodeInput.PlaceholderText = "Paringskode";
    }

    /// <summary>
    /// Maps the relay's health reply to the status dot. No reply or "down" is red, "degraded" is
    /// yellow, any other status is green, and any exception turns the dot grey and is logged. Dev
    /// transport skips the network and shows green.
    /// </summary>
    private async Task CheckServerHealthAsync()
    {
        try
        {
            if (AppServices.UseDevTransport)
            {
                UpdateStatus("DevTransport (lokalt)", "#00CC00");
                return;
            }

            // Normalises the base URL so it ends in /api/v1 exactly once. A base of host/ becomes
            // host/api/v1, while host/api/v1/ only loses its trailing slash.
            var baseUrl = AppServices.ServerBaseUrl.TrimEnd('/');
            if (!baseUrl.EndsWith("/api/v1"))
            {
                baseUrl += "/api/v1";
            }
            // The device fingerprint is passed to the relay client. A new client with a 10-second
            // HTTP timeout is made for each check and disposed when the method returns.
            var fingerprint = FingerprintService.GetOrCreateFingerprint();
            using var tempApi = new RalteNor.Infrastructure.RealTransport.ArxRelayApiClient(baseUrl, fingerprint, httpTimeoutSeconds: 10);
            var health = await tempApi.CheckHealthAsync();

            if (health is null || health.Status == "down")
            {
                UpdateStatus("Server nede", "#FF4444");
                return;
            }

            if (health.Status == "degraded")
            {
                UpdateStatus("Server degradert", "#FFD700");
                return;
            }

            UpdateStatus("Tilkoblet", "#00CC00");
        }
        catch (Exception ex)
        {
            UpdateStatus("Ikke tilkoblet", "#888888");
            AppServices.Log(LogLevel.Light, "UI", "HEALTH_CHECK_FAILED", ex.Message);
        }
    }

    private void StartHealthPolling()
    {
        // The DispatcherTimer ticks on the UI thread, so each check can update the status dot
        // directly. A tick does not wait for the previous check to finish.
        _healthTimer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _healthTimer.Tick += async (_, _) => await CheckServerHealthAsync();
        _healthTimer.Start();
    }

    /// <summary>
    /// Checks for a newer installer at most once per interval. The first start only records the
    /// install date and returns, so the first real check happens on a later start. Example: with
    /// the default 24-hour interval and a last check 10 hours ago, the method returns before any
    /// network call.
    /// </summary>
    private async Task CheckForInstallerUpdateAsync()
    {
        try
        {
            var autoCheck = LocalSettingsHelper.LoadString("Updates.AutoCheckOnStart", "true");
            // Any value other than "true", in any letter case, turns the automatic check off.
            if (!autoCheck.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var installedDate = LocalSettingsHelper.LoadString("Updates.InstalledDate", string.Empty);
            if (string.IsNullOrEmpty(installedDate))
            {
                // Stored in round-trip ("o") format so that TryParse can read it back on later
                // starts.
                LocalSettingsHelper.SaveSetting("Updates.InstalledDate", DateTimeOffset.UtcNow.ToString("o"));
                return;
            }

            // An install date that cannot be parsed stops the check quietly and is not rewritten,
            // so later starts stop here too.
            if (!DateTimeOffset.TryParse(installedDate, out var installedDt))
            {
                return;
            }

            var lastCheck = LocalSettingsHelper.LoadString("Updates.LastCheckDate", string.Empty);
            // When no last-check time has been saved, TryParse fails and the interval test is
            // skipped, so the check runs.
            if (DateTimeOffset.TryParse(lastCheck, out var lastCheckDt))
            {
                var intervalHours = 24;
                var intervalStr = LocalSettingsHelper.LoadString("Updates.CheckIntervalHours", "24");
                // Missing, non-numeric, zero or negative intervals all fall back to 24 hours.
                if (int.TryParse(intervalStr, out var parsed) && parsed > 0) intervalHours = parsed;
                if ((DateTimeOffset.UtcNow - lastCheckDt) < TimeSpan.FromHours(intervalHours))
                {
                    return;
                }
            }

            var installerUrl = LocalSettingsHelper.LoadString("Updates.InstallerUrl", "https://downloads.example/RalteNor-Setup-1.0.0.exe");
            // An empty or blank URL setting turns the check off without touching the last-check
            // date.
            if (string.IsNullOrWhiteSpace(installerUrl))
            {
                return;
            }

            var requireTls = LocalSettingsHelper.LoadString("Updates.RequireTls", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
            // Waits 5 seconds before the network request, after all settings have been read.
            await Task.Delay(TimeSpan.FromSeconds(5));

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var build = RalteNor.Core.Distribution.BuildInfo.FromAssembly();
            // The checker gets the app's log sink, the short-lived HttpClient with its 10-second
            // timeout, and the running build info. CheckAsync then gets the URL, the stored
            // install date and the TLS setting.
            var checker = new RalteNor.Core.Distribution.InstallerUpdateChecker(AppServices.LogSink, http, build);
            var result = await checker.CheckAsync(installerUrl, installedDt, requireTls);

            // The last-check time is saved after any completed check, whether or not an update was
            // found. It is not saved when the check throws, so a failed attempt runs again on the
            // next start.
            LocalSettingsHelper.SaveSetting("Updates.LastCheckDate", DateTimeOffset.UtcNow.ToString("o"));

            if (result.Status == RalteNor.Core.Distribution.UpdateStatus.UpdateAvailable)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateInfoBar.IsOpen = true;
                });
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            AppServices.Log(LogLevel.Normal, "InstallerUpdates", "UI_CHECK_FAILED", $"Installer update check failed in UI: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Shows a one-time welcome dialog. The flag is saved only after the dialog closes. If XamlRoot
    /// is still null after the 500 ms wait, the method returns without saving, and the welcome
    /// appears on a later start.
    /// </summary>
    private async Task ShowOnboardingIfFirstRunAsync()
    {
        var done = LocalSettingsHelper.LoadString("UI.OnboardingComplete", "false");
        // Only the exact string "true" counts as done; this comparison is case-sensitive, unlike
        // the other setting checks on this page.
        if (done == "true") return;

        // Gives the page time to be attached so that XamlRoot is set; the dialog needs it.
        await Task.Delay(500);

        if (XamlRoot == null) return;

        // Each tuple holds an icon, a title and a description. The loop below turns each one into
        // a row with a large icon beside two stacked text blocks.
        var welcomeItems = new[]
        {
            ("🔐", "Ende-til-ende-kryptert", "All data krypteres med AES-256-GCM før den forlater maskinen din. Ingen kan lese filene dine underveis."),
            ("🤝", "Enkel paring", "Opprett en kode og del den med mottaker. Ingen konto, ingen registrering."),
            ("📋", "Kryptografisk bevis", "Hver overføring genererer en verifiserbar kvittering med tidsstempel og signatur."),
            ("🛡\uFE0F", "Personvern først", "Ingen filnavn, metadata eller personopplysninger lagres på serveren."),
        };

        var content = new StackPanel { Spacing = 20 };
        foreach (var (icon, title, desc) in welcomeItems)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            row.Children.Add(new TextBlock
            {
                Text = icon,
                FontSize = 28,
                VerticalAlignment = VerticalAlignment.Top,
            });
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = desc, FontSize = 13, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(text);
            content.Children.Add(row);
        }

        // The content is wrapped in a ScrollViewer capped at 400 high, so a small window can still
        // scroll through all rows.
        var dialog = new ContentDialog
        {
            Title = "Velkommen til RalteNor",
            Content = new ScrollViewer { Content = content, MaxHeight = 400 },
            PrimaryButtonText = "Kom i gang",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();

        // Whatever result ShowAsync returns, onboarding is marked complete.
        LocalSettingsHelper.SaveSetting("UI.OnboardingComplete", "true");
    }

    /// <summary>
    /// Starts a session as sender. Both buttons are disabled so only one session starts. Events are
    /// wired before CreateSessionAsync, so state changes during creation are already shown. The
    /// returned pairing code is displayed for the user to share.
    /// </summary>
    private async void CreateSessionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CreateSessionButton.IsEnabled = false;
            JoinSessionButton.IsEnabled = false;
            _isSender = true;

            // The chunk size comes from settings, with 8388608 as the default when none is stored.
            _orchestrator = AppServices.CreateOrchestrator(LocalSettingsHelper.LoadInt("Transfer.ChunkSize", 8388608));
            WireOrchestratorEvents();

            var code = await _orchestrator.CreateSessionAsync();
            PairingCodeDisplay.Text = code;
            UpdateStatus("Venter på mottaker...", "#FFD700");
            AppServices.Log(LogLevel.Normal, "UI", "SESSION_CREATED", "Pairing code displayed");
            // Not awaited: the click handler returns while key exchange waits for the receiver,
            // and that task reports its own success or failure.
            ExchangeKeysInBackgroundAsync();
        }
        catch (Exception ex)
        {
            // On failure, the fail-safe and speed state are reset and both buttons are re-enabled
            // so the user can try again.
            MarkTransferComplete();
            ShowError("Kunne ikke opprette økt: " + ex.Message);
            CreateSessionButton.IsEnabled = true;
            JoinSessionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Joins as receiver. Unlike the sender, key exchange is awaited here, and the background
    /// receive starts only after it succeeds.
    /// </summary>
    private async void JoinSessionButton_Click(object sender, RoutedEventArgs e)
    {
        // Normalises the typed code: " ab 12 cd " becomes "AB12CD". A code shorter than 4
        // characters after this is rejected before any orchestrator is created.
        var code = PairingCodeInput.Text?.Trim().Replace(" ", "").ToUpperInvariant();
        if (string.IsNullOrEmpty(code) || code.Length < 4)
        {
            ShowError("Skriv inn en gyldig paringskode.");
            return;
        }

        try
        {
            JoinSessionButton.IsEnabled = false;
            CreateSessionButton.IsEnabled = false;
            _isSender = false;

            _orchestrator = AppServices.CreateOrchestrator(LocalSettingsHelper.LoadInt("Transfer.ChunkSize", 8388608));
            WireOrchestratorEvents();

            // A join or key-exchange failure falls to the catch below, which re-enables both
            // buttons.
            await _orchestrator.JoinSessionAsync(code);
            UpdateStatus("Utveksler nøkler...", "#FFD700");
            await _orchestrator.ExchangeKeysAsync();
            UpdateStatus("Tilkoblet – venter på filer...", "#00CC00");
            AppServices.Log(LogLevel.Normal, "UI", "SESSION_JOINED", "Joined session, ready to receive");
            // Not awaited, so the click handler finishes while the receive waits for the sender.
            StartReceiveInBackgroundAsync();
        }
        catch (Exception ex)
        {
            MarkTransferComplete();
            ShowError("Kunne ikke koble til: " + ex.Message);
            JoinSessionButton.IsEnabled = true;
            CreateSessionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs the sender's key exchange after the code is shown. Success makes the drop zone visible,
    /// which Page_DragOver requires before it accepts a drag. Failure shows banner ARX-9002 and
    /// re-enables both buttons.
    /// </summary>
    private async Task ExchangeKeysInBackgroundAsync()
    {
        try
        {
            if (_orchestrator == null) return;
            await _orchestrator.ExchangeKeysAsync();
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateStatus("Parret – klar til å sende", "#00CC00");
                DropZone.Visibility = Visibility.Visible;
            });
        }
        catch (Exception ex)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ShowErrorBanner("ARX-9002", "Nøkkelutveksling feilet: " + ex.Message);
                MarkTransferComplete();
                CreateSessionButton.IsEnabled = true;
                JoinSessionButton.IsEnabled = true;
            });
            AppServices.Log(LogLevel.Light, "UI", "KEY_EXCHANGE_BG_FAILED", ex.Message, "ARX-9002");
        }
    }

    /// <summary>
    /// Receives one transfer into a temporary file and reads its entry list. It then asks on the UI
    /// thread where to save: a file save picker for one entry, a folder picker for several.
    /// Cancelling a picker marks the transfer "not saved", but the receipt is still shown. Timeouts
    /// get ARX-9003, other receive errors ARX-9004, and save errors ARX-9005.
    /// </summary>
    private async Task StartReceiveInBackgroundAsync()
    {
        try
        {
            if (_orchestrator == null) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                ProgressPanel.Visibility = Visibility.Visible;
                ProgressTitle.Text = "Venter på avsender...";
            });

            // The whole transfer is buffered in a temporary file, deleted when the stream is
            // closed, before anything is saved, so it is not bounded by what a MemoryStream can
            // hold (2 GB). The stream holds a FolderPacker archive: a header listing the entries,
            // followed by their data.
            var tempStream = new System.IO.FileStream(System.IO.Path.GetTempFileName(), System.IO.FileMode.Create,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 81920, System.IO.FileOptions.DeleteOnClose);
            var receipt = await _orchestrator.ReceiveTransferAsync(tempStream);
            // The stream is rewound after each read so the next reader starts at the archive
            // header.
            tempStream.Position = 0;

            // Reads only the header to learn how many entries there are and their relative paths.
            // The second rewind lets UnpackAsync read the archive from the start.
            var entries = await FolderPacker.ReadHeaderAsync(tempStream);
            tempStream.Position = 0;

            // The save work runs as a queued lambda on the UI thread, where the pickers and page
            // controls are used. The method returns once the lambda is queued. From here the
            // lambda owns tempStream and disposes it in its finally, which deletes the file.
            DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    if (entries.Count == 1)
                    {
                        // The suggested name and type come from the single entry. For example,
                        // "report.pdf" gives base name "report", extension ".pdf" and type group
                        // "PDF-fil". No extension falls back to ".*", and an empty base name to
                        // "mottatt".
                        var srcName = entries[0].RelativePath;
                        var ext = System.IO.Path.GetExtension(srcName);
                        var baseName = System.IO.Path.GetFileNameWithoutExtension(srcName);
                        if (string.IsNullOrEmpty(ext)) ext = ".*";
                        if (string.IsNullOrEmpty(baseName)) baseName = "mottatt";

                        var picker = new FileSavePicker();
                        picker.SuggestedStartLocation = PickerLocationId.Downloads;
                        var typeGroup = ext.TrimStart('.').ToUpperInvariant() + "-fil";
                        picker.FileTypeChoices.Add(typeGroup, new List<string> { ext });
                        // A second choice lets the user save under any extension.
                        picker.FileTypeChoices.Add("Alle filer", new List<string> { "." });
                        picker.SuggestedFileName = baseName;

                        // The picker is bound to the main window handle, which a desktop WinUI app
                        // needs before showing a picker. If no handle is found, the picker is
                        // shown without it.
                        var window = (App.Current as App)?.MainWindow;
                        var windowHandle = IntPtr.Zero;
                        if (window != null)
                        {
                            windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
                        }
                        if (windowHandle != IntPtr.Zero)
                        {
                            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
                        }

                        var file = await picker.PickSaveFileAsync();
                        if (file != null)
                        {
                            // A unique temp folder holds the unpacked entry until it is copied to
                            // the chosen file. It is named with the first 8 hex characters of a
                            // new GUID.
                            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RalteNor_" + Guid.NewGuid().ToString("N")[..8]);
                            try
                            {
                                tempStream.Position = 0;
                                // UnpackAsync writes every entry below tempDir; only the single
                                // entry's relative path is then opened.
                                await Core.Transfer.FolderPacker.UnpackAsync(tempStream, tempDir);
                                var sourceFile = System.IO.Path.Combine(tempDir, entries[0].RelativePath);

                                using var sourceStream = System.IO.File.OpenRead(sourceFile);
                                using var destinationStream = await file.OpenStreamForWriteAsync();
                                // Truncates the target first, so overwriting a longer existing
                                // file leaves none of its old bytes at the end.
                                destinationStream.SetLength(0);
                                await sourceStream.CopyToAsync(destinationStream);
                            }
                            finally
                            {
                                // Cleanup errors are ignored, so a temp folder that cannot be
                                // deleted does not turn a saved file into a reported failure.
                                try { System.IO.Directory.Delete(tempDir, true); } catch { }
                            }
                            UpdateStatus("Mottatt og lagret ✓", "#00CC00");
                            ProgressTitle.Text = "Fullført";
                            TransferProgressBar.Value = 100;
                        }
                        else
                        {
                            UpdateStatus("Mottatt (ikke lagret)", "#FFD700");
                        }
                    }
                    else
                    {
                        // Several entries go straight into a chosen folder; no temp folder is used
                        // on this path.
                        var picker = new FolderPicker();
                        picker.SuggestedStartLocation = PickerLocationId.Downloads;
                        picker.FileTypeFilter.Add("*");

                        var window = (App.Current as App)?.MainWindow;
                        var windowHandle = IntPtr.Zero;
                        if (window != null)
                        {
                            windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
                        }
                        if (windowHandle != IntPtr.Zero)
                        {
                            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
                        }

                        var folder = await picker.PickSingleFolderAsync();
                        if (folder != null)
                        {
                            tempStream.Position = 0;
                            // Unpacks directly into the chosen folder, keeping the relative paths
                            // from the archive.
                            await Core.Transfer.FolderPacker.UnpackAsync(tempStream, folder.Path);
                            UpdateStatus($"Mottatt og lagret {entries.Count} filer ✓", "#00CC00");
                            ProgressTitle.Text = "Fullført";
                            TransferProgressBar.Value = 100;
                        }
                        else
                        {
                            UpdateStatus("Mottatt (ikke lagret)", "#FFD700");
                        }
                    }
                    // Runs after either branch, including when the picker was cancelled.
                    ShowReceipt(receipt);
                }
                catch (Exception ex)
                {
                    ShowErrorBanner("ARX-9005", "Kunne ikke lagre fil: " + ex.Message);
                }
                finally
                {
                    // Closing the stream deletes the temporary file because it was opened with
                    // DeleteOnClose.
                    tempStream.Dispose();
                    MarkTransferComplete();
                }
            });
        }
        catch (TimeoutException)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                MarkTransferComplete();
                ShowErrorBanner("ARX-9003", "Tidsavbrudd: Avsender sendte ingen filer.");
            });
        }
        catch (Exception ex)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                MarkTransferComplete();
                ShowErrorBanner("ARX-9004", "Mottak feilet: " + ex.Message);
            });
        }
    }

    /// <summary>
    /// Subscribes the page to the new orchestrator's four events. Each handler queues its UI work
    /// on DispatcherQueue, so the events may be raised from any thread.
    /// </summary>
    private void WireOrchestratorEvents()
    {
        if (_orchestrator == null) return;

        _orchestrator.ProgressChanged += progress =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ProgressPanel.Visibility = Visibility.Visible;
                // Progress with no total chunk count is skipped entirely, which also avoids
                // dividing by zero.
                if (progress.TotalChunks > 0)
                {
                    // Example: 3 of 12 chunks gives 25.
                    var pct = (double)progress.CompletedChunks / progress.TotalChunks * 100;
                    TransferProgressBar.Value = pct;
                    ProgressDetail.Text = $"{progress.CompletedChunks} / {progress.TotalChunks} chunks";

                    // The first usable progress event starts the clock. MarkTransferComplete
                    // resets it, so each transfer is measured from its own first chunk.
                    if (!_transferStopwatch.IsRunning)
                    {
                        _transferStopwatch.Start();
                        _lastBytes = 0;
                        _lastSpeedUpdate = DateTime.UtcNow;
                    }

                    var now = DateTime.UtcNow;
                    // Speed and ETA are refreshed at most every 500 ms, even when progress arrives
                    // faster.
                    if ((now - _lastSpeedUpdate).TotalMilliseconds >= 500)
                    {
                        var elapsed = _transferStopwatch.Elapsed.TotalSeconds;
                        // An elapsed time above half a second and some transferred bytes are both
                        // needed before an average is shown.
                        if (elapsed > 0.5 && progress.TransferredBytes > 0)
                        {
                            // Average over the whole transfer, not the last interval. Example:
                            // 104857600 bytes after 10 s is 10485760 B/s, shown as "10.0 MB/s";
                            // with 52428800 bytes left, the ETA is 5 s, shown as "~5s gjenstår".
                            var speed = progress.TransferredBytes / elapsed;
                            SpeedText.Text = FormatSpeed(speed);
                            var remaining = progress.TotalBytes - progress.TransferredBytes;
                            if (speed > 0 && remaining > 0)
                            {
                                var eta = TimeSpan.FromSeconds(remaining / speed);
                                EtaText.Text = $"~{FormatEta(eta)} gjenstår";
                            }
                            else if (remaining <= 0)
                            {
                                // Once nothing remains, the ETA text is cleared.
                                EtaText.Text = "";
                            }
                        }
                        _lastBytes = progress.TransferredBytes;
                        // The 500 ms window restarts from this point even when the elapsed or byte
                        // check above skipped the update.
                        _lastSpeedUpdate = now;
                    }
                }
            });
        };

        _orchestrator.ConnectionModeChanged += mode =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // The relay label is read from settings on every mode change, so a changed setting
                // shows on the next change. Modes other than Direct and Relay show an empty text.
                var relayLabel = Services.LocalSettingsHelper.LoadString("UXTrust.ShowRelayAs", "Via mellomlager");
                ConnectionModeText.Text = mode switch
                {
                    ConnectionMode.Direct => "Direkte",
                    ConnectionMode.Relay => relayLabel,
                    _ => ""
                };
                // The trust strip names the relay only in relay mode; any other mode clears it.
                TrustRelayLabel.Text = mode == ConnectionMode.Relay ? relayLabel : "";
            });
        };

        _orchestrator.StateChanged += state =>
        {
            // The lambda is async because the SessionReady branch shows a dialog. TryEnqueue does
            // not await it, so several state changes can be handled while that dialog is still
            // open.
            DispatcherQueue.TryEnqueue(async () =>
            {
                // Each state maps to a status text and a hex colour for UpdateStatus. A state not
                // listed falls back, in grey, to the name of the orchestrator's CurrentState as
                // read when the queued lambda runs.
                var (stateText, stateColor) = state switch
                {
                    Core.StateMachine.TransferMachineState.Idle => ("Klar", "#888888"),
                    Core.StateMachine.TransferMachineState.WaitingForPair => ("Kobler til...", "#FFD700"),
                    Core.StateMachine.TransferMachineState.Paired => ("Parret – forhandler sesjon...", "#FFD700"),
                    Core.StateMachine.TransferMachineState.SessionReady => ("Klar til overføring", "#00CC00"),
                    Core.StateMachine.TransferMachineState.SendingManifest => ("Sender manifest...", "#1E90FF"),
                    Core.StateMachine.TransferMachineState.Transferring => ("Sender...", "#1E90FF"),
                    Core.StateMachine.TransferMachineState.WaitingForAck => ("Venter på bekreftelse...", "#FFD700"),
                    Core.StateMachine.TransferMachineState.Verifying => ("Verifiserer integritet...", "#FF8C00"),
                    Core.StateMachine.TransferMachineState.ReceiptReceived => ("Kvittering mottatt", "#00CC00"),
                    Core.StateMachine.TransferMachineState.Completed => ("Fullført ✓", "#00CC00"),
                    Core.StateMachine.TransferMachineState.Paused => ("Venter på mottaker...", "#FFD700"),
                    Core.StateMachine.TransferMachineState.Resuming => ("Gjenopptar overføring...", "#1E90FF"),
                    Core.StateMachine.TransferMachineState.Failed => ("Feilet", "#FF4444"),
                    _ => (_orchestrator.CurrentState.ToString(), "#888888")
                };
                // The same text goes to the progress title, the status line and the timeline,
                // where a repeat of the last label is dropped.
                ProgressTitle.Text = stateText;
                UpdateStatus(stateText, stateColor);
                // ReceiptReceived and Completed both count as success, so both get the green dot in
                // the timeline.
                AddTimelineStep(stateText, isSuccess: state == Core.StateMachine.TransferMachineState.Completed || state == Core.StateMachine.TransferMachineState.ReceiptReceived);

                // Only the sender runs the fingerprint check when it enters SessionReady. The
                // receiving side never sets _peerConfirmed here.
                if (state == Core.StateMachine.TransferMachineState.SessionReady && _isSender)
                {
                    // Awaited inside the queued lambda, so only this lambda waits for the
                    // confirmation dialog to close.
                    await HandlePeerTrustCheckAsync();
                }
            });
        };

        // Shows the receipt as soon as the orchestrator reports it, whichever role this page has.
        _orchestrator.ReceiptReceived += receipt =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ShowReceipt(receipt);
            });
        };
    }

    /// <summary>
    /// Lets the sender pick a folder and hands it to StartSendAsync, which checks size and
    /// file-count limits first. If the picker is cancelled, nothing happens.
    /// </summary>
    private async void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        picker.SuggestedStartLocation = PickerLocationId.Desktop;
        picker.FileTypeFilter.Add("*");

        var window = (App.Current as App)?.MainWindow;
        var windowHandle = IntPtr.Zero;
        if (window != null)
        {
            windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
        }

        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            await StartSendAsync(folder.Path);
        }
    }

    /// <summary>
    /// Lets the sender pick several files and passes their paths to StartSendFilesAsync. An empty
    /// or cancelled pick sends nothing.
    /// </summary>
    private async void BrowseFilesButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.SuggestedStartLocation = PickerLocationId.Desktop;
        picker.FileTypeFilter.Add("*");

        var window = (App.Current as App)?.MainWindow;
        if (window != null)
        {
            var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
        }

        var files = await picker.PickMultipleFilesAsync();
        if (files is { Count: > 0 })
        {
            var filePaths = files.Select(f => f.Path).ToList();
            await StartSendFilesAsync(filePaths);
        }
    }

    /// <summary>
    /// Accepts the drag as a copy only when this side is the sender, a session exists and the drop
    /// zone is showing. Otherwise AcceptedOperation is left unchanged and no highlight is applied.
    /// </summary>
    private void Page_DragOver(object sender, DragEventArgs e)
    {
        if (_isSender && _orchestrator != null && DropZone.Visibility == Visibility.Visible)
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Slipp for å sende";
            DropZone.BorderThickness = new Thickness(3);
            // Uses the highlight brush resource, keeping the current background if the lookup
            // gives null.
            DropZone.Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["DropZoneHighlightBrush"] ?? DropZone.Background;
            DropZoneIcon.Glyph = "\uE896";
            DropZoneHint.Visibility = Visibility.Visible;
            DropZoneText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Leaving the page area undoes the highlight set in Page_DragOver.
    /// </summary>
    private void Page_DragLeave(object sender, DragEventArgs e)
    {
        ResetDropZoneVisual();
    }

    /// <summary>
    /// Restores the border, background, icon and text that Page_DragOver changed, falling back to a
    /// transparent brush when the card resource gives null.
    /// </summary>
    private void ResetDropZoneVisual()
    {
        DropZone.BorderThickness = new Thickness(2);
        DropZone.Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        DropZoneIcon.Glyph = "\uE8B7";
        DropZoneHint.Visibility = Visibility.Collapsed;
        DropZoneText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Repeats the sender and session checks, resets the highlight, then sends the dropped items.
    /// </summary>
    private async void Page_Drop(object sender, DragEventArgs e)
    {
        if (_isSender && _orchestrator != null)
        {
            ResetDropZoneVisual();
            // Drops without storage items, such as plain text, are ignored.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                
                // First check if any dropped item is a folder
                var folder = items.OfType<Windows.Storage.StorageFolder>().FirstOrDefault();
                // A folder takes precedence over files. If any dropped item is a folder, only the
                // first folder is sent and all other dropped items are ignored.
                if (folder != null)
                {
                    await StartSendAsync(folder.Path);
                }
                else
                {
                    // With no folder in the drop, all dropped files go as one multi-file transfer.
                    var files = items.OfType<Windows.Storage.StorageFile>().ToList();
                    if (files.Count > 0)
                    {
                        var filePaths = files.Select(f => f.Path).ToList();
                        await StartSendFilesAsync(filePaths);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends a folder. Steps run in this order: size and count policy check, then the peer
    /// confirmation if still needed, then SendFolderAsync. A policy error or a declined
    /// confirmation restores the drop zone and hides progress without touching the orchestrator.
    /// </summary>
    private async Task StartSendAsync(string folderPath)
    {
        if (_orchestrator == null) return;

        try
        {
            DropZone.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressTitle.Text = "Forbereder overføring...";

            // Runs before the confirmation dialog, so an over-limit folder is refused without
            // asking the user about the peer.
            var policyError = await CheckPolicyBeforeSendAsync(folderPath);
            if (policyError is not null)
            {
                ShowError($"{policyError.Code}: {policyError.Message}");
                DropZone.Visibility = Visibility.Visible;
                ProgressPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var requireConfirm = LocalSettingsHelper.LoadString("UXTrust.RequireConfirmBeforeSend", "true");
            // The dialog appears only when the peer is not yet confirmed, the setting is "true",
            // and a formatted fingerprint is known; an empty fingerprint skips it.
            if (!_peerConfirmed && requireConfirm.Equals("true", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_peerFormattedFingerprint))
            {
                var continueOp = await ShowPeerConfirmationDialogAsync();
                if (!continueOp)
                {
                    DropZone.Visibility = Visibility.Visible;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            // Progress, state and receipt updates during the send arrive through the handlers
            // wired in WireOrchestratorEvents.
            await _orchestrator.SendFolderAsync(folderPath);

            UpdateStatus("Overføring fullført", "#00CC00");
            ProgressTitle.Text = "Fullført";
            TransferProgressBar.Value = 100;
            MarkTransferComplete();
            AppServices.Log(LogLevel.Normal, "UI", "SEND_COMPLETE", $"Folder sent successfully");
        }
        catch (Core.Policies.PolicyViolationException ex)
        {
            // Policy errors show their own code and message, relay errors show their ErrorCode,
            // and anything else falls back to ARX-9001.
            MarkTransferComplete();
            ShowErrorBanner(ex.ArxError.Code, ex.ArxError.Message);
            AppServices.Log(LogLevel.Light, "UI", "POLICY_VIOLATION", ex.ArxError.Code, ex.ArxError.Code);
        }
        catch (RalteNor.Infrastructure.RealTransport.ArxRelayException ex)
        {
            MarkTransferComplete();
            ShowErrorBanner(ex.ErrorCode, $"Overføring feilet: {ex.Message}");
            AppServices.Log(LogLevel.Light, "UI", "SEND_FAILED", $"{ex.ErrorCode}: {ex.Message}", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            MarkTransferComplete();
            ShowErrorBanner("ARX-9001", $"Overføring feilet: {ex.Message}");
            AppServices.Log(LogLevel.Light, "UI", "SEND_FAILED", ex.Message, "UI_ERR_001");
        }
    }

    /// <summary>
    /// Same flow as StartSendAsync for a list of files, but without the client-side size and count
    /// scan. A PolicyViolationException is still caught and shown as a banner, though without a log
    /// entry.
    /// </summary>
    private async Task StartSendFilesAsync(IReadOnlyList<string> filePaths)
    {
        if (_orchestrator == null) return;

        try
        {
            DropZone.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressTitle.Text = $"Forbereder {filePaths.Count} fil(er)...";

            var requireConfirm = LocalSettingsHelper.LoadString("UXTrust.RequireConfirmBeforeSend", "true");
            if (!_peerConfirmed && requireConfirm.Equals("true", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_peerFormattedFingerprint))
            {
                var continueOp = await ShowPeerConfirmationDialogAsync();
                if (!continueOp)
                {
                    DropZone.Visibility = Visibility.Visible;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            // All listed files go in one transfer, and the success log records how many were sent.
            await _orchestrator.SendFilesAsync(filePaths);

            UpdateStatus("Overføring fullført", "#00CC00");
            ProgressTitle.Text = "Fullført";
            TransferProgressBar.Value = 100;
            MarkTransferComplete();
            AppServices.Log(LogLevel.Normal, "UI", "SEND_COMPLETE", $"{filePaths.Count} file(s) sent successfully");
        }
        catch (Core.Policies.PolicyViolationException ex)
        {
            MarkTransferComplete();
            ShowErrorBanner(ex.ArxError.Code, ex.ArxError.Message);
        }
        catch (RalteNor.Infrastructure.RealTransport.ArxRelayException ex)
        {
            MarkTransferComplete();
            ShowErrorBanner(ex.ErrorCode, $"Overføring feilet: {ex.Message}");
            AppServices.Log(LogLevel.Light, "UI", "SEND_FAILED", $"{ex.ErrorCode}: {ex.Message}", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            MarkTransferComplete();
            ShowErrorBanner("ARX-9001", $"Overføring feilet: {ex.Message}");
            AppServices.Log(LogLevel.Light, "UI", "SEND_FAILED", ex.Message, "UI_ERR_001");
        }
    }

    /// <summary>
    /// Builds the peer's fingerprint after SessionReady and, depending on settings, asks the sender
    /// to confirm it. A missing or empty key sets the fingerprint to "DEV" with a fixed display
    /// form and counts as confirmed at once.
    /// </summary>
    private async Task HandlePeerTrustCheckAsync()
    {
        var peerKeyBytes = _orchestrator?.GetPeerPublicKey();
        if (peerKeyBytes is null || peerKeyBytes.Length == 0)
        {
            _peerFingerprint = "DEV";
            _peerFormattedFingerprint = "DEV00-00000-00000";
            UpdateTrustStrip("Utviklingsmodus", TrustStatus.Confirmed, _peerFormattedFingerprint);
            _peerConfirmed = true;
            return;
        }

        // Computes the fingerprint from the key bytes and formats it for display. The formatted
        // form is the one the dialog and the strip show.
        _peerFingerprint = FingerprintCalculator.Compute(peerKeyBytes);
        _peerFormattedFingerprint = FingerprintCalculator.Format(_peerFingerprint);
        var showFp = LocalSettingsHelper.LoadString("UXTrust.ShowFingerprintsAlways", "true");

        // With this setting on, the strip appears as unverified before any dialog.
        if (showFp.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            UpdateTrustStrip(null, TrustStatus.Unverified, _peerFormattedFingerprint);
        }

        var requireFirstTime = LocalSettingsHelper.LoadString("AuthZ.RequireManualConfirmFirstTime", "true");
        if (requireFirstTime.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            // Declining leaves _peerConfirmed false, hides the drop zone and resets the fail-safe,
            // so nothing can be dropped. The session itself is not closed here.
            var confirmed = await ShowPeerConfirmationDialogAsync();
            if (confirmed)
            {
                _peerConfirmed = true;
                UpdateTrustStrip(null, TrustStatus.Confirmed, _peerFormattedFingerprint);
            }
            else
            {
                UpdateStatus("Avbrutt – motpart ikke godkjent", "#FF4444");
                DropZone.Visibility = Visibility.Collapsed;
                MarkTransferComplete();
            }
        }
        else
        {
            // Without the first-time requirement, the peer counts as confirmed, but the strip
            // keeps whatever status it already showed.
            _peerConfirmed = true;
        }
    }

    /// <summary>
    /// Shows the formatted fingerprint in a large, bold, selectable monospace block. Returns true
    /// only when "Godkjenn" is chosen; "Avbryt" or any other way of closing gives false.
    /// </summary>
    private async Task<bool> ShowPeerConfirmationDialogAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Bekreft motpart",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Kontroller at motpartens fingeravtrykk stemmer:",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = _peerFormattedFingerprint,
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                        FontSize = 20,
                        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        IsTextSelectionEnabled = true
                    },
                    new TextBlock
                    {
                        Text = "Sammenlignet med mottakers skjerm – stemmer fingeravtrykket?",
                        Opacity = 0.7,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            },
            PrimaryButtonText = "Godkjenn",
            CloseButtonText = "Avbryt",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Makes the strip visible and sets the fingerprint, alias and status. Confirmed and Verified
    /// share the same label icon, and every other status shows as "Ubekreftet". A null alias clears
    /// the alias text.
    /// </summary>
    private void UpdateTrustStrip(string? alias, TrustStatus status, string formattedFingerprint)
    {
        TrustStrip.Visibility = Visibility.Visible;
        TrustFingerprint.Text = formattedFingerprint;
        TrustPeerAlias.Text = alias ?? "";
        var (statusText, statusIcon) = status switch
        {
            TrustStatus.Confirmed => ("Bekreftet", "\uE73E"),
            TrustStatus.Verified => ("Verifisert", "\uE73E"),
            _ => ("Ubekreftet", "\uE72E")
        };
        TrustStatusLabel.Text = statusText;
        TrustIcon.Glyph = statusIcon;
    }

    /// <summary>
    /// Scans the folder on a thread-pool thread, summing sizes and counting files in all
    /// subfolders, and compares the totals with limits from settings. Returns the first limit
    /// broken, size before count, or null when both pass. A missing folder or any exception also
    /// returns null, so the send goes ahead.
    /// </summary>
    private Task<Core.Policies.ArxError?> CheckPolicyBeforeSendAsync(string folderPath)
    {
        return Task.Run<Core.Policies.ArxError?>(() =>
        {
            try
            {
                var directory = new System.IO.DirectoryInfo(folderPath);
                if (!directory.Exists)
                {
                    return null;
                }

                long totalBytes = 0;
                long fileCount = 0;

                foreach (var file in directory.EnumerateFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    totalBytes += file.Length;
                    fileCount++;
                }

                var maxBytesRaw = LocalSettingsHelper.LoadString("Policies.ClientMaxTransferBytes", "53687091200");
                var maxFilesRaw = LocalSettingsHelper.LoadString("Policies.ClientMaxFiles", "200000");

                // A setting that is not a number leaves zero here. The next lines replace zero or
                // negative values with the defaults.
                long.TryParse(maxBytesRaw, out var maxBytes);
                long.TryParse(maxFilesRaw, out var maxFiles);

                if (maxBytes <= 0) maxBytes = 53687091200;
                if (maxFiles <= 0) maxFiles = 200000;

                // Example: limits of 1000 bytes and 5 files against 1200 bytes in 7 files return
                // only TransferTooLarge, because the size test comes first.
                if (totalBytes > maxBytes)
                {
                    return Core.Policies.ArxErrorCodes.TransferTooLarge(totalBytes, maxBytes);
                }

                if (fileCount > maxFiles)
                {
                    return Core.Policies.ArxErrorCodes.TooManyFiles(fileCount, maxFiles);
                }

                return null;
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Shows the receipt JSON, plays the reveal animation, and stores the orchestrator's
    /// LastStoredReceipt in the receipt vault if there is one. It then raises a notification. A
    /// vault failure is logged and does not stop the notification.
    /// </summary>
    private void ShowReceipt(ReceiptData receipt)
    {
        ReceiptPanel.Visibility = Visibility.Visible;
        ReceiptJsonTextBox.Text = receipt.ToJson();

        // The wording depends on role: the sender sees "avsenderbevis generert", the receiver
        // "kvittering verifisert".
        var statusText = _isSender ? "Fullført – avsenderbevis generert ✓" : "Fullført – kvittering verifisert ✓";
        UpdateStatus(statusText, "#00CC00");

        AnimateReceiptPanel();

        try
        {
            var stored = _orchestrator?.LastStoredReceipt;
            if (stored is not null)
            {
                var vaultPath = RalteNor.Core.ReceiptVault.ReceiptVaultStore.GetDefaultPath();
                var vaultSettings = AppServices.VaultSettings;
                // A new vault store is created for each receipt, using the default path and the
                // app's vault settings.
                var vaultStore = new RalteNor.Core.ReceiptVault.ReceiptVaultStore(vaultPath, vaultSettings, AppServices.LogSink);
                vaultStore.Store(stored, null);
                // Logs at most the first 8 characters of the transfer ID; a shorter ID is logged
                // whole.
                AppServices.Log(LogLevel.Normal, "UI", "RECEIPT_PERSISTED", $"Receipt persisted ({stored.Role}) for transfer {stored.TransferId[..Math.Min(8, stored.TransferId.Length)]}...");
            }
        }
        catch (Exception ex)
        {
            AppServices.Log(LogLevel.Light, "UI", "RECEIPT_PERSIST_FAIL", $"Failed to persist receipt: {ex.Message}", "UI_ERR_003");
        }

        var title = _isSender ? "Sending fullført" : "Overføring fullført";
        var body = _isSender ? "Avsenderbevis er generert og lagret." : "Kvittering er mottatt og verifisert.";
        ShowNotification(title, body);
    }

    /// <summary>
    /// Copies the receipt JSON as shown in the text box and changes the button label to "Kopiert!"
    /// for 1.5 seconds.
    /// </summary>
    private void CopyReceiptButton_Click(object sender, RoutedEventArgs e)
    {
        var package = new DataPackage();
        package.SetText(ReceiptJsonTextBox.Text);
        Clipboard.SetContent(package);
        CopyReceiptButton.Content = "Kopiert!";
        // The delay runs inside a queued lambda, so the click handler returns at once and the
        // label is restored on the UI thread.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);
            CopyReceiptButton.Content = "Kopier bevis (JSON)";
        });
    }

    /// <summary>
    /// Copies the pairing code when tapped. An empty code or the text "------" is ignored.
    /// </summary>
    private void PairingCodeDisplay_Tapped(object sender, TappedRoutedEventArgs e)
    {
        var code = PairingCodeDisplay.Text?.Trim();
        if (string.IsNullOrEmpty(code) || code == "------") return;

        var package = new DataPackage();
        package.SetText(code);
        Clipboard.SetContent(package);
        PairingCopyConfirm.Visibility = Visibility.Visible;
        PairingCopyConfirm.Opacity = 1;
        // The confirmation stays visible for 2 seconds, is set transparent, and is collapsed 300
        // ms later.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(2000);
            PairingCopyConfirm.Opacity = 0;
            await Task.Delay(300);
            PairingCopyConfirm.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Sets the status text and the dot colour from a "#RRGGBB" string at full opacity. Example:
    /// "#FFD700" gives red 255, green 215 and blue 0. A string shorter than seven characters or
    /// with a bad hex pair makes Substring or Convert.ToByte throw.
    /// </summary>
    private void UpdateStatus(string text, string colorHex)
    {
        StatusText.Text = text;
        var color = Microsoft.UI.ColorHelper.FromArgb(
            255,
            Convert.ToByte(colorHex.Substring(1, 2), 16),
            Convert.ToByte(colorHex.Substring(3, 2), 16),
            Convert.ToByte(colorHex.Substring(5, 2), 16));
        StatusDot.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Declared async void, so callers continue without waiting for the dialog to close.
    /// </summary>
    private async void ShowError(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Feil",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows a success InfoBar for five seconds when notifications are enabled in settings, then
    /// logs it. Exceptions thrown while setting this up are swallowed, so they do not reach the
    /// caller.
    /// </summary>
    private void ShowNotification(string title, string body)
    {
        try
        {
            var enabled = LocalSettingsHelper.LoadString("UI.NotificationsEnabled", "true");
            if (!enabled.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                ToastBar.Title = title;
                ToastBar.Message = body;
                ToastBar.Severity = InfoBarSeverity.Success;
                ToastBar.IsOpen = true;

                // Each notification gets its own timer, which stops itself on its first tick and
                // closes the bar.
                var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    ToastBar.IsOpen = false;
                };
                timer.Start();
            });

            AppServices.Log(LogLevel.Normal, "UI", "NOTIFICATION", $"{title}: {body}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs once the page is loaded. Choosing "Forkast" deletes the saved state. Choosing "OK" keeps
    /// it, so the same prompt appears again on the next start.
    /// </summary>
    private async void CheckForIncompleteTransfer()
    {
        try
        {
            // Any value other than "true" skips the resume prompt entirely.
            var autoResume = LocalSettingsHelper.LoadString("FailSafe.AutoResumeOnStart", "true");
            if (!autoResume.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // An empty result means there is no saved state to check.
            var stateJson = await AppServices.Storage.ReadAsync("transfer_session_state");
            if (string.IsNullOrEmpty(stateJson))
            {
                return;
            }

            var state = Core.StateMachine.TransferSessionState.FromJson(stateJson);
            // Only a non-null result from DetectIncomplete leads to the dialog.
            var incomplete = Core.Security.FailSafeGuard.DetectIncomplete(state);

            if (incomplete is not null)
            {
                // DefaultButton is Close, so pressing Enter keeps the saved state rather than
                // discarding it.
                var dialog = new ContentDialog
                {
                    Title = "Ufullstendig overføring oppdaget",
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = $"En overføring ble avbrutt ({incomplete.CompletedChunks}/{incomplete.TotalChunks} chunks fullført).",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = $"Lagret: {incomplete.SavedAt:yyyy-MM-dd HH:mm}",
                                FontSize = 12,
                                Opacity = 0.7
                            }
                        }
                    },
                    PrimaryButtonText = "Forkast",
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    await AppServices.Storage.DeleteAsync("transfer_session_state");
                    AppServices.Log(LogLevel.Normal, "UI", "INCOMPLETE_DISCARDED", "Incomplete transfer state discarded by user");
                }
            }
        }
        catch (Exception ex)
        {
            // A state that cannot be read or parsed is only logged; the saved state is left in
            // place.
            AppServices.Log(LogLevel.Light, "UI", "RECOVERY_CHECK_FAILED", ex.Message, "UI_ERR_002");
        }
    }

    /// <summary>
    /// Shows "[code] message" in the banner and keeps a JSON copy with the UTC time for the copy
    /// button and the debug dump. Each new banner replaces the previous one. Only the code is
    /// logged, not the message.
    /// </summary>
    private void ShowErrorBanner(string arxCode, string message, object? context = null)
    {
        ErrorBanner.Visibility = Visibility.Visible;
        ErrorBannerText.Text = $"[{arxCode}] {message}";

        var errorObject = new
        {
            Code = arxCode,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow
        };
        _lastErrorJson = JsonSerializer.Serialize(errorObject);

        AppServices.Log(LogLevel.Light, "UI", "ERROR_BANNER_SHOWN", arxCode, arxCode);
    }

    private void CopyErrorButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a banner has been shown.
        if (string.IsNullOrEmpty(_lastErrorJson)) return;
        var package = new DataPackage();
        package.SetText(_lastErrorJson);
        Clipboard.SetContent(package);
        CopyErrorButton.Content = "Kopiert!";
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);
            CopyErrorButton.Content = "Kopier JSON";
        });
    }

    /// <summary>
    /// Shows the debug JSON in a read-only, scrollable box. "Kopier JSON" copies the snapshot taken
    /// when the dialog opened, not a fresh one.
    /// </summary>
    private async void DebugInfoButton_Click(object sender, RoutedEventArgs e)
    {
        var json = CollectDebugJson();
        var textBox = new TextBox
        {
            Text = json,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 11,
            MinHeight = 300,
            MaxHeight = 500,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
        };

        var scrollViewer = new ScrollViewer
        {
            Content = textBox,
            MaxHeight = 500,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var dialog = new ContentDialog
        {
            Title = "Debug Info",
            Content = scrollViewer,
            PrimaryButtonText = "Kopier JSON",
            CloseButtonText = "Lukk",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(json);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
    }

    /// <summary>
    /// Gathers build, device, session, transport and fail-safe details, the last error and recent
    /// log events into one indented JSON document. Session fields show "(ingen)" when there is no
    /// orchestrator or no value. The device section includes the machine name and user name from
    /// Environment.
    /// </summary>
    private string CollectDebugJson()
    {
        var build = RalteNor.Core.Distribution.BuildInfo.FromAssembly();
        var fingerprint = FingerprintService.GetOrCreateFingerprint();
        // Events are read once. The dump counts all of them, reverses the returned list and keeps
        // its first 50, with times formatted to milliseconds.
        var logEvents = AppServices.LogSink.GetEvents();

        var debugInfo = new
        {
            timestamp = DateTimeOffset.UtcNow.ToString("o"),
            build = new
            {
                version = build.Version,
                gitCommit = build.GitCommit,
                buildDate = build.BuildDate,
                configuration = build.Configuration,
                runtime = build.Runtime,
                dotnetVersion = build.DotnetVersion,
                os = build.Os,
            },
            device = new
            {
                fingerprint = fingerprint,
                machineName = Environment.MachineName,
                userName = Environment.UserName,
                osVersion = Environment.OSVersion.ToString(),
            },
            session = new
            {
                sessionId = _orchestrator?.SessionId ?? "(ingen)",
                state = _orchestrator?.CurrentState.ToString() ?? "(ingen)",
                isSender = _isSender,
                pairingCode = _orchestrator?.PairingCode ?? "(ingen)",
                peerConfirmed = _peerConfirmed,
                peerFingerprint = string.IsNullOrEmpty(_peerFingerprint) ? "(ingen)" : _peerFingerprint,
            },
            transport = new
            {
                mode = AppServices.CurrentTransportMode,
                serverBaseUrl = AppServices.ServerBaseUrl,
                requireTls = AppServices.RequireTls,
                httpTimeoutSeconds = AppServices.HttpTimeoutSeconds,
                enableServerPinning = AppServices.EnableServerPinning,
            },
            failSafe = new
            {
                transferActive = AppServices.FailSafe.IsTransferActive,
            },
            lastError = string.IsNullOrEmpty(_lastErrorJson) ? null : _lastErrorJson,
            logEventCount = logEvents.Count,
            recentLogEvents = logEvents.Reverse().Take(50).Select(ev => new
            {
                timestamp = ev.Timestamp.ToString("HH:mm:ss.fff"),
                level = ev.Level.ToString(),
                module = ev.Module,
                eventCode = ev.EventCode,
                message = ev.Message,
                errorCode = ev.ErrorCode,
            }).ToArray(),
        };

        return JsonSerializer.Serialize(debugInfo, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Appends a timeline step with a coloured dot, the label and the local time. A label equal to
    /// the last one is skipped, so a repeated state event adds only one step.
    /// </summary>
    private void AddTimelineStep(string label, bool isSuccess = false)
    {
        if (_timelineSteps.Count > 0 && _timelineSteps[^1] == label) return;

        _timelineSteps.Add(label);
        TimelinePanel.Visibility = Visibility.Visible;

        // Green marks success. Otherwise the dot takes the colour of the AppPrimaryBrush resource
        // when it is a solid colour brush, and purple when it is not.
        var dotColor = isSuccess
            ? Microsoft.UI.Colors.Green
            : (Application.Current.Resources["AppPrimaryBrush"] as Microsoft.UI.Xaml.Media.SolidColorBrush)?.Color
              ?? Microsoft.UI.Colors.Purple;

        var stepPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };

        var dotPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 20,
        };

        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(dotColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };
        dotPanel.Children.Add(dot);

        // Each step is a horizontal StackPanel whose first child is the dot column. A new step
        // adds a grey connector under the previous dot, but only while that column still holds
        // just its dot. As a result, every step except the newest ends up with one line below it.
        if (TimelineItems.Children.Count > 0)
        {
            var prevDotPanel = ((TimelineItems.Children[TimelineItems.Children.Count - 1] as StackPanel)?.Children[0] as StackPanel);
            if (prevDotPanel is not null && prevDotPanel.Children.Count == 1)
            {
                var line = new Rectangle
                {
                    Width = 2,
                    Height = 20,
                    Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = 0.3,
                };
                prevDotPanel.Children.Add(line);
            }
        }

        var textPanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Top,
        };

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = isSuccess ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        };
        textPanel.Children.Add(labelText);

        // Local clock time at which the step was added.
        var timeText = new TextBlock
        {
            Text = DateTime.Now.ToString("HH:mm:ss"),
            FontSize = 10,
            Opacity = 0.4,
        };
        textPanel.Children.Add(timeText);

        stepPanel.Children.Add(dotPanel);
        stepPanel.Children.Add(textPanel);
        TimelineItems.Children.Add(stepPanel);
    }

    /// <summary>
    /// Builds and starts a storyboard. The receipt panel fades in while sliding up 20 units over
    /// 400 ms. The checkmark scales from 0 to 1 on both axes, starting at 200 ms and lasting 500
    /// ms, so the whole animation ends at 700 ms.
    /// </summary>
    private void AnimateReceiptPanel()
    {
        var storyboard = new Storyboard();

        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(400)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fadeIn, ReceiptPanel);
        Storyboard.SetTargetProperty(fadeIn, "Opacity");
        storyboard.Children.Add(fadeIn);

        var slideUp = new DoubleAnimation
        {
            From = 20,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(400)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slideUp, ReceiptPanelTranslate);
        Storyboard.SetTargetProperty(slideUp, "Y");
        storyboard.Children.Add(slideUp);

        // BackEase with amplitude 0.4 makes the checkmark overshoot slightly past full size before
        // settling; the Y animation below matches it so the mark grows evenly.
        var checkMarkScaleX = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(500)),
            BeginTime = TimeSpan.FromMilliseconds(200),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };
        Storyboard.SetTarget(checkMarkScaleX, ReceiptCheckScale);
        Storyboard.SetTargetProperty(checkMarkScaleX, "ScaleX");
        storyboard.Children.Add(checkMarkScaleX);

        var checkMarkScaleY = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(500)),
            BeginTime = TimeSpan.FromMilliseconds(200),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };
        Storyboard.SetTarget(checkMarkScaleY, ReceiptCheckScale);
        Storyboard.SetTargetProperty(checkMarkScaleY, "ScaleY");
        storyboard.Children.Add(checkMarkScaleY);

        storyboard.Begin();
    }

    /// <summary>
    /// Resets speed tracking and tells the fail-safe that no transfer is running. Every send and
    /// receive outcome, success or failure, calls this.
    /// </summary>
    private void MarkTransferComplete()
    {
        AppServices.FailSafe.MarkTransferInactive();
        // Reset stops and zeroes the stopwatch, so the next progress event starts it again for the
        // next transfer.
        _transferStopwatch.Reset();
        SpeedText.Text = "";
        EtaText.Text = "";
    }
    /// <summary>
    /// Uses steps of 1024: 1536 B/s gives "1.5 KB/s", and from 1073741824 B/s up the value is shown
    /// in GB/s with two decimals. 1024 * 1024 * 1024 fits in an int, so the thresholds do not
    /// overflow.
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec < 1024) return $"{bytesPerSec:F0} B/s";
        if (bytesPerSec < 1024 * 1024) return $"{(bytesPerSec / 1024):F1} KB/s";
        if (bytesPerSec < 1024 * 1024 * 1024) return $"{(bytesPerSec / (1024 * 1024)):F1} MB/s";
        return $"{(bytesPerSec / (1024 * 1024 * 1024)):F2} GB/s";
    }

    /// <summary>
    /// Shows whole seconds under a minute, minutes and seconds under an hour, and otherwise hours
    /// with "t" and minutes. Example: 125 seconds gives "2m 5s" and 3725 seconds gives "1t 2m".
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta.TotalSeconds < 60) return $"{(int)eta.TotalSeconds}s";
        if (eta.TotalMinutes < 60) return $"{(int)eta.TotalMinutes}m {eta.Seconds}s";
        return $"{(int)eta.TotalHours}t {eta.Minutes}m";
    }
}
