/*
 * Runs a settings page: the constructor reads each stored value into its control, and each
 * control's change handler writes the new value back, either to local settings through
 * LocalSettingsHelper or to properties on AppServices, logging most changes. Network, security and
 * active-profile changes first pass CheckFailSafeBlock, which asks the pilot enforcer and then the
 * fail-safe; a refusal puts the control back to the value AppServices holds and shows the error
 * code. Saving and deleting profiles pass the pilot profile lock instead. The page also copies and
 * clears the log, checks a feed for updates, exports diagnostics as a zip or JSON, runs the pilot
 * admin unlock and opens bundled support documents.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalteNor.Client.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using RalteNor.Core.Logging;
using RalteNor.Core.Diagnostics;
using RalteNor.Core.Distribution;

namespace RalteNor.Client.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Holds the latest update check result, success or error, so the copy button can put it on the
    /// clipboard; it is null until a check has run.
    /// </summary>
    private UpdateCheckResult? _lastUpdateResult;
    /// <summary>
    /// Read once in the constructor and shared by the version texts, the update checker and the
    /// diagnostics exporter.
    /// </summary>
    private readonly BuildInfo _buildInfo;

    public SettingsPage()
    {
        // Must run first, since the Load methods below write to controls created here. Setting
        // SelectedIndex or IsOn in those methods can raise the change handlers, which then write
        // back the value just loaded.
        InitializeComponent();
        // Must be set before LoadGeneralInfo, which reads its fields.
        _buildInfo = BuildInfo.FromAssembly();
        LoadGeneralInfo();
        LoadCurrentLogLevel();
        LoadTransferSettings();
        LoadNetworkSettings();
        LoadSecuritySettings();
        LoadProfileSettings();
        LoadUpdateSettings();
        // Runs after the load calls and takes the DevTransport tab out of the pivot at runtime.
        HideDevTransportTab();
        LoadProofTimeSettings();
        LoadVaultSettings();
        LoadPilotSettings();
        LoadSupportLinks();
        // The log view is filled before the open event below is logged, so that event appears only
        // on a later refresh.
        RefreshLogView();
        AppServices.Log(LogLevel.High, "UI", "SETTINGS_OPENED", "Settings page opened");
    }

    private void LoadGeneralInfo()
    {
        AppVersionText.Text = $"RalteNor v{_buildInfo.Version}";
        AppBuildInfoText.Text = $"Commit: {_buildInfo.GitCommit} | Bygget: {_buildInfo.BuildDate}";
        AppRuntimeText.Text = $".NET {_buildInfo.DotnetVersion} | {_buildInfo.Configuration}";
        AppOsText.Text = _buildInfo.Os;
        LoadThemeSetting();
    }

    private void LoadThemeSetting()
    {
        // A missing or unknown stored value falls back to index 0, the default theme; for example
        // a stored "Dark" selects index 2.
        var theme = LocalSettingsHelper.LoadString("UI.Theme", "Default");
        var index = theme switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
        ThemeRadioButtons.SelectedIndex = index;
    }

    private void ThemeRadioButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a RadioButton, such as a cleared selection, is ignored.
        if (ThemeRadioButtons.SelectedItem is not RadioButton rb)
        {
            return;
        }
        // The tag chooses the theme; a missing tag or any other text gives ElementTheme.Default.
        var tag = rb.Tag?.ToString() ?? "Default";
        var elementTheme = tag switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
        
        // Nothing is written to settings in this handler; the choice is handed to App.SetTheme,
        // and if Application.Current is not an App nothing happens.
        if (Application.Current is App app)
        {
            app.SetTheme(elementTheme);
        }
    }

    private void HideDevTransportTab()
    {
        // Walks backwards so RemoveAt cannot shift an item still to be visited, and stops after
        // the first item whose header text is DevTransport.
        for (var i = SettingsPivot.Items.Count - 1; i >= 0; i--)
        {
            if (SettingsPivot.Items[i] is PivotItem item && item.Header?.ToString() == "DevTransport")
            {
                SettingsPivot.Items.RemoveAt(i);
                return;
            }
        }
    }

    private void LoadTransferSettings()
    {
        // The default 8388608 bytes is 8 MiB. Each known size maps to a combo index, and any other
        // stored value, the default included, selects index 2; for example 4194304 (4 MiB) selects
        // index 1.
        var chunkSize = LocalSettingsHelper.LoadInt("Transfer.ChunkSize", 8388608);
        ChunkSizeComboBox.SelectedIndex = chunkSize switch
        {
            1048576 => 0,
            4194304 => 1,
            16777216 => 3,
            _ => 2
        };
    }

    private void ChunkSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The byte count comes from the selected item's tag; an item without a numeric string tag
        // saves nothing.
        if (ChunkSizeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tagStr
            && int.TryParse(tagStr, out var bytes))
        {
            LocalSettingsHelper.SaveSetting("Transfer.ChunkSize", bytes);
            AppServices.Log(LogLevel.Normal, "UI.Settings", "CHUNK_SIZE_CHANGED", $"Chunk size set to {bytes}");
        }
    }

    private void LoadDevTransportSettings()
    {
        // Defaults are 50 ms of latency and a 60-minute relay TTL when nothing is stored.
        LatencyNumberBox.Value = LocalSettingsHelper.LoadInt("DevTransport.LatencyMs", 50);
        RelayTtlNumberBox.Value = LocalSettingsHelper.LoadInt("DevTransport.RelayTtlMinutes", 60);
        // The offline state is read from the dev relay only, while the toggle handler sets it on
        // both the relay and the rendezvous.
        ReceiverOfflineToggle.IsOn = AppServices.DevRelay.ReceiverOffline;
    }

    private void LatencyNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // NumberBox reports NaN when the box is cleared, and that case saves nothing; other values
        // are cut to int, so 50.9 is stored as 50.
        if (!double.IsNaN(args.NewValue))
        {
            LocalSettingsHelper.SaveSetting("DevTransport.LatencyMs", (int)args.NewValue);
        }
    }

    private void RelayTtlNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Same NaN guard and truncation as the latency box.
        if (!double.IsNaN(args.NewValue))
        {
            LocalSettingsHelper.SaveSetting("DevTransport.RelayTtlMinutes", (int)args.NewValue);
        }
    }

    private void ReceiverOfflineToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Both dev services get the same flag so they agree on whether the receiver counts as
        // offline.
        AppServices.DevRelay.ReceiverOffline = ReceiverOfflineToggle.IsOn;
        AppServices.DevRendezvous.ReceiverOffline = ReceiverOfflineToggle.IsOn;
        AppServices.Log(LogLevel.Normal, "UI.Settings", "OFFLINE_TOGGLE", $"Receiver offline: {ReceiverOfflineToggle.IsOn}");
    }

    private void LoadNetworkSettings()
    {
        // Network values come from AppServices properties, not from LocalSettingsHelper keys.
        UseDevTransportToggle.IsOn = AppServices.UseDevTransport;
        ServerUrlTextBox.Text = AppServices.ServerBaseUrl;
        RequireTlsToggle.IsOn = AppServices.RequireTls;
        HttpTimeoutNumberBox.Value = AppServices.HttpTimeoutSeconds;
        // Runs after the toggle is set so the label shows the mode AppServices reports.
        UpdateTransportModeLabel();
    }

    private void UseDevTransportToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // On refusal the toggle is set back to the AppServices value; that can raise Toggled once
        // more, but the second pass sets the same value and ends there.
        if (CheckFailSafeBlock("Network.UseDevTransport"))
        {
            UseDevTransportToggle.IsOn = AppServices.UseDevTransport;
            return;
        }

        AppServices.UseDevTransport = UseDevTransportToggle.IsOn;
        UpdateTransportModeLabel();
        // CurrentTransportMode is read after the change, so the log names the resulting mode.
        AppServices.Log(LogLevel.Normal, "UI.Settings", "TRANSPORT_MODE_CHANGED", $"Transport mode: {AppServices.CurrentTransportMode}");
    }

    private void ServerUrlTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Checked on focus loss, so a blocked edit is discarded and the box shows the stored URL
        // again.
        if (CheckFailSafeBlock("Network.ServerBaseUrl"))
        {
            ServerUrlTextBox.Text = AppServices.ServerBaseUrl;
            return;
        }

        // The text is trimmed; an empty or all-space box keeps the old URL rather than clearing
        // it, and the log entry leaves the URL out.
        var url = ServerUrlTextBox.Text?.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            AppServices.ServerBaseUrl = url;
            AppServices.Log(LogLevel.Normal, "UI.Settings", "SERVER_URL_CHANGED", "Server URL set");
        }
    }

    private void RequireTlsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Same block-and-revert pattern as the transport toggle.
        if (CheckFailSafeBlock("Network.RequireTls"))
        {
            RequireTlsToggle.IsOn = AppServices.RequireTls;
            return;
        }

        AppServices.RequireTls = RequireTlsToggle.IsOn;
        AppServices.Log(LogLevel.Normal, "UI.Settings", "TLS_TOGGLE", $"Require TLS: {RequireTlsToggle.IsOn}");
    }

    private void HttpTimeoutNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // This value goes to AppServices with no block check; a cleared box (NaN) is skipped and
        // other values are truncated to whole seconds.
        if (!double.IsNaN(args.NewValue))
        {
            AppServices.HttpTimeoutSeconds = (int)args.NewValue;
        }
    }

    private void UpdateTransportModeLabel()
    {
        TransportModeLabel.Text = $"Aktiv modus: {AppServices.CurrentTransportMode}";
    }

    private void LoadSecuritySettings()
    {
        EnablePinningToggle.IsOn = AppServices.EnableServerPinning;
        PinnedSpkiTextBox.Text = AppServices.PinnedServerSpkiSha256;
        // Only "warn" selects index 1; any other stored mode shows as index 0.
        PinFailureModeComboBox.SelectedIndex = AppServices.PinFailureMode == "warn" ? 1 : 0;
        UpdatePinningStatus();
    }

    private void EnablePinningToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (CheckFailSafeBlock("Security.EnableServerPinning"))
        {
            EnablePinningToggle.IsOn = AppServices.EnableServerPinning;
            return;
        }

        AppServices.EnableServerPinning = EnablePinningToggle.IsOn;
        UpdatePinningStatus();
        AppServices.Log(LogLevel.Normal, "UI.Settings", "PINNING_TOGGLE", $"Server pinning: {EnablePinningToggle.IsOn}");
    }

    private void PinnedSpkiTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // A blocked edit restores the stored hash text.
        if (CheckFailSafeBlock("Security.PinnedServerSpkiSha256"))
        {
            PinnedSpkiTextBox.Text = AppServices.PinnedServerSpkiSha256;
            return;
        }

        // Trimmed text is stored; null text becomes an empty string, which UpdatePinningStatus
        // reports as pinning without a hash.
        AppServices.PinnedServerSpkiSha256 = PinnedSpkiTextBox.Text?.Trim() ?? "";
        UpdatePinningStatus();
    }

    private void PinFailureModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The block check runs only once a ComboBoxItem with a string tag is selected.
        if (PinFailureModeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tagStr)
        {
            if (CheckFailSafeBlock("Security.PinFailureMode"))
            {
                // Setting the index back raises this handler again, now with the stored mode
                // selected.
                PinFailureModeComboBox.SelectedIndex = AppServices.PinFailureMode == "warn" ? 1 : 0;
                return;
            }

            // The tag text is stored as it stands.
            AppServices.PinFailureMode = tagStr;
        }
    }

    private void UpdatePinningStatus()
    {
        // Three outcomes: pinning off, pinning on without a hash, and pinning on with a hash,
        // where the text names the failure mode.
        if (!AppServices.EnableServerPinning)
        {
            PinningStatusText.Text = "Pinning er deaktivert. Standard TLS-validering brukes.";
            return;
        }

        if (string.IsNullOrWhiteSpace(AppServices.PinnedServerSpkiSha256))
        {
            PinningStatusText.Text = "Pinning er aktivert, men ingen SPKI-hash er konfigurert.";
            return;
        }

        // Only the exact mode "block" is described as blocking; "warn" or any other value is
        // described as allowed with a warning.
        PinningStatusText.Text = $"Pinning aktiv. Modus: {AppServices.PinFailureMode}. " +
            $"Tilkoblinger med feil sertifikat vil bli {(AppServices.PinFailureMode == "block" ? "blokkert" : "tillatt med advarsel")}.";
    }

    private void LoadProfileSettings()
    {
        RefreshProfileList();
    }

    private void RefreshProfileList()
    {
        // Clearing the items clears the selection and raises SelectionChanged, which the handler
        // ignores because the selection is null; selecting the active item below raises it again,
        // and that pass sets the same profile active and reloads the network controls from it.
        ActiveProfileComboBox.Items.Clear();
        foreach (var profile in AppServices.ProfileStore.Profiles)
        {
            var item = new ComboBoxItem { Content = profile.Name, Tag = profile.Name };
            ActiveProfileComboBox.Items.Add(item);
            // Names are compared case-insensitively, so "Office" is selected when the active name
            // is "office"; if no name matches, nothing is selected.
            if (string.Equals(profile.Name, AppServices.ProfileStore.ActiveProfileName, StringComparison.OrdinalIgnoreCase))
            {
                ActiveProfileComboBox.SelectedItem = item;
            }
        }
    }

    private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The pilot profile lock is checked before any input is read.
        if (CheckProfilesLocked())
        {
            return;
        }

        var name = ProfileNameTextBox.Text?.Trim();
        // A null, empty or all-space name stops here with a prompt.
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatusText.Text = "Skriv inn et profilnavn.";
            return;
        }

        // Every value is taken from the page's controls, not from AppServices; with no
        // failure-mode selection or tag the mode is "block".
        var profile = new Core.Security.NetworkProfile
        {
            Name = name,
            BaseUrl = ServerUrlTextBox.Text?.Trim() ?? "",
            RequireTls = RequireTlsToggle.IsOn,
            EnablePinning = EnablePinningToggle.IsOn,
            PinnedSpkiSha256 = PinnedSpkiTextBox.Text?.Trim() ?? "",
            PinFailureMode = (PinFailureModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "block"
        };

        // Store, then save, then rebuild the list so the combo reflects the store after the
        // change.
        AppServices.ProfileStore.Upsert(profile);
        AppServices.SaveProfiles();
        RefreshProfileList();
        ProfileStatusText.Text = $"Profil '{name}' lagret.";
        AppServices.Log(LogLevel.Normal, "UI.Settings", "PROFILE_SAVED", $"Profile saved: {name}");
    }

    private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (CheckProfilesLocked())
        {
            return;
        }

        // Deletion uses the name typed in the box, not the combo selection; an empty name returns
        // without a message.
        var name = ProfileNameTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Profiles are saved and the list rebuilt only when Remove returns true.
        if (AppServices.ProfileStore.Remove(name))
        {
            AppServices.SaveProfiles();
            RefreshProfileList();
            ProfileStatusText.Text = $"Profil '{name}' slettet.";
        }
        else
        {
            ProfileStatusText.Text = $"Profilen '{name}' finnes ikke.";
        }
    }

    private void ActiveProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ActiveProfileComboBox.SelectedItem is ComboBoxItem item && item.Tag is string name)
        {
            // The block is checked only after a profile item is selected. A blocked selection
            // puts the combo back on the profile the store keeps active.
            if (CheckFailSafeBlock("NetworkProfiles.Active"))
            {
                ActiveProfileComboBox.SelectedItem = ActiveProfileComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                    string.Equals(i.Tag as string, AppServices.ProfileStore.ActiveProfileName, StringComparison.OrdinalIgnoreCase));
                return;
            }

            // The store is updated and saved before the controls are filled from ActiveProfile.
            AppServices.ProfileStore.SetActive(name);
            AppServices.SaveProfiles();

            var active = AppServices.ProfileStore.ActiveProfile;
            // When ActiveProfile is null the controls keep their values, but the activation is
            // still logged.
            if (active is not null)
            {
                // Setting these controls raises their own handlers: the two toggles and the
                // failure-mode combo run the block check and write to AppServices when their value
                // changes, while the two text boxes write only on focus loss, so their values are
                // not sent to AppServices by this step.
                ServerUrlTextBox.Text = active.BaseUrl;
                RequireTlsToggle.IsOn = active.RequireTls;
                EnablePinningToggle.IsOn = active.EnablePinning;
                PinnedSpkiTextBox.Text = active.PinnedSpkiSha256;
                // Only "warn" maps to index 1.
                PinFailureModeComboBox.SelectedIndex = active.PinFailureMode == "warn" ? 1 : 0;
                ProfileStatusText.Text = $"Aktiv profil: {active.Name}";
            }

            AppServices.Log(LogLevel.Normal, "UI.Settings", "PROFILE_ACTIVATED", $"Active profile: {name}");
        }
    }

    /// <summary>
    /// Pilot mode can lock the profile list: saving and deleting a profile are then refused.
    /// </summary>
    private bool CheckProfilesLocked()
    {
        // With the lock off the caller goes on.
        if (!AppServices.PilotEnforcer.AreNetworkProfilesLocked)
        {
            return false;
        }

        // The error is shown in the profile status line and its code is logged.
        var err = RalteNor.Core.Policies.ArxErrorCodes.PilotSettingLocked("NetworkProfiles");
        ProfileStatusText.Text = $"[{err.Code}] {err.Message}";
        AppServices.Log(LogLevel.Light, "UI.Settings", "PILOT_BLOCKED", err.Code, errorCode: err.Code);
        return true;
    }

    /// <summary>
    /// Returns true when the change must be refused. The pilot enforcer is asked first and the
    /// fail-safe only if the pilot allows the change; a refusal writes the same message to both the
    /// profile and the pinning status lines, since the caller may sit in either section, and logs
    /// PILOT_BLOCKED or CONFIG_BLOCKED. Each caller puts its control back itself.
    /// </summary>
    private bool CheckFailSafeBlock(string settingName)
    {
        var pilotErr = AppServices.PilotEnforcer.CheckSettingChangeAllowed(settingName);
        if (pilotErr is not null)
        {
            ProfileStatusText.Text = $"[{pilotErr.Code}] {pilotErr.Message}";
            PinningStatusText.Text = $"[{pilotErr.Code}] {pilotErr.Message}";
            AppServices.Log(LogLevel.Light, "UI.Settings", "PILOT_BLOCKED", pilotErr.Code, errorCode: pilotErr.Code);
            return true;
        }

        var err = AppServices.FailSafe.CheckConfigChangeAllowed(settingName);
        if (err is not null)
        {
            ProfileStatusText.Text = $"[{err.Code}] {err.Message}";
            PinningStatusText.Text = $"[{err.Code}] {err.Message}";
            AppServices.Log(LogLevel.Light, "UI.Settings", "CONFIG_BLOCKED", err.Code, errorCode: err.Code);
            return true;
        }
        return false;
    }

    private void LoadProofTimeSettings()
    {
        // Booleans are stored as text: only "true", in any case, counts as on, and a missing key
        // defaults to on, so a stored "yes" reads as off.
        ProofTimeEnabledToggle.IsOn = LocalSettingsHelper.LoadString("ProofTime.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        ProofTimeUrlTextBox.Text = LocalSettingsHelper.LoadString("ProofTime.ProviderBaseUrl", "");
        ProofTimeRequireTlsToggle.IsOn = LocalSettingsHelper.LoadString("ProofTime.RequireTls", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        ProofTimeDeferredToggle.IsOn = LocalSettingsHelper.LoadString("ProofTime.AllowDeferredAnchoring", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        // Status lines start empty each time the page opens.
        QueueStatusText.Text = "";
        ProofTimeStatusText.Text = "";
    }

    private void ProofTimeEnabledToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Written as the lowercase text that the load methods compare with.
        LocalSettingsHelper.SaveSetting("ProofTime.Enabled", ProofTimeEnabledToggle.IsOn ? "true" : "false");
    }

    private void ProofTimeUrlTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Saved on focus loss; an empty box stores an empty URL, which the test button treats as
        // unconfigured.
        var url = ProofTimeUrlTextBox.Text?.Trim() ?? "";
        LocalSettingsHelper.SaveSetting("ProofTime.ProviderBaseUrl", url);
    }

    private void ProofTimeRequireTlsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        LocalSettingsHelper.SaveSetting("ProofTime.RequireTls", ProofTimeRequireTlsToggle.IsOn ? "true" : "false");
    }

    private void ProofTimeDeferredToggle_Toggled(object sender, RoutedEventArgs e)
    {
        LocalSettingsHelper.SaveSetting("ProofTime.AllowDeferredAnchoring", ProofTimeDeferredToggle.IsOn ? "true" : "false");
    }

    private async void ProofTimeTestButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the box text rather than the saved setting, so an address not yet saved by a focus
        // change can still be tested.
        var url = ProofTimeUrlTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            ProofTimeStatusText.Text = "Ingen URL konfigurert.";
            return;
        }

        ProofTimeStatusText.Text = "Tester...";
        try
        {
            // A new client with a 10-second timeout for each test, disposed when the method ends.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Trailing slashes are trimmed so a base with or without a final "/" reaches the same
            // /healthz path.
            var resp = await http.GetAsync(url.TrimEnd('/') + "/healthz");
            // A non-success answer shows its numeric status, for example 503.
            ProofTimeStatusText.Text = resp.IsSuccessStatusCode ? "Tilkobling OK ✓" : $"Feil: {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or a malformed address, shows only the exception
            // type name.
            ProofTimeStatusText.Text = "Feil: " + ex.GetType().Name;
        }
    }

    private void ProcessQueueButton_Click(object sender, RoutedEventArgs e)
    {
        QueueStatusText.Text = "Denne funksjonen krever en konfigurert provider.";
    }

    private void LoadVaultSettings()
    {
        VaultEnabledToggle.IsOn = LocalSettingsHelper.LoadString("ReceiptVault.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        // Defaults are 5000 items and 365 days when nothing is stored.
        VaultMaxItemsNumberBox.Value = LocalSettingsHelper.LoadInt("ReceiptVault.MaxItems", 5000);
        VaultRetentionDaysNumberBox.Value = LocalSettingsHelper.LoadInt("ReceiptVault.RetentionDays", 365);
        VaultInfoText.Text = "Kvitteringer lagres i AppData uten personopplysninger.";
    }

    private void VaultEnabledToggle_Toggled(object sender, RoutedEventArgs e)
    {
        LocalSettingsHelper.SaveSetting("ReceiptVault.Enabled", VaultEnabledToggle.IsOn ? "true" : "false");
    }

    private void VaultMaxItemsNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Same NaN guard and int truncation as the other number boxes.
        if (!double.IsNaN(args.NewValue))
        {
            LocalSettingsHelper.SaveSetting("ReceiptVault.MaxItems", (int)args.NewValue);
        }
    }

    private void VaultRetentionDaysNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!double.IsNaN(args.NewValue))
        {
            LocalSettingsHelper.SaveSetting("ReceiptVault.RetentionDays", (int)args.NewValue);
        }
    }

    private void LoadCurrentLogLevel()
    {
        // The level's numeric value is used directly as the combo index, so the item order must
        // match the LogLevel values.
        var level = AppServices.LogSink.CurrentLevel;
        LogLevelComboBox.SelectedIndex = (int)level;
        UpdateLogLevelDescription((int)level);
    }

    private void LogLevelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (-1) is ignored.
        if (LogLevelComboBox.SelectedIndex < 0)
        {
            return;
        }

        // Pilot mode caps the level; a higher choice is moved down to the cap, which runs this
        // handler again with the capped index.
        var newLevel = (LogLevel)AppServices.PilotEnforcer.GetEffectiveMaxLogLevelIndex(LogLevelComboBox.SelectedIndex);
        // Past this check the index is already within the cap.
        if ((int)newLevel != LogLevelComboBox.SelectedIndex)
        {
            LogLevelComboBox.SelectedIndex = (int)newLevel;
            return;
        }
        // Applied to the live sink first, then saved so it is kept.
        AppServices.LogSink.CurrentLevel = newLevel;
        LocalSettingsHelper.SaveLogLevel(newLevel);
        UpdateLogLevelDescription(LogLevelComboBox.SelectedIndex);
        AppServices.Log(LogLevel.Normal, "UI.Settings", "LOG_LEVEL_CHANGED", $"Log level changed to {newLevel}");
    }

    /// <summary>
    /// One text for each combo index, 0 to 3, in the same order as the log-level combo.
    /// </summary>
    private static readonly string[] LogLevelDescriptions =
    {
        "Kun kritiske feil logges.",
        "Feil og advarsler logges.",
        "Feil, advarsler og informasjonshendelser logges.",
        "Alt logges, inkludert detaljert feilsøkingsdata."
    };

    private void UpdateLogLevelDescription(int index)
    {
        // An index outside the table leaves the previous description in place.
        if (index >= 0 && index < LogLevelDescriptions.Length)
        {
            LogLevelDescription.Text = LogLevelDescriptions[index];
        }
    }

    private void CopyJsonButton_Click(object sender, RoutedEventArgs e)
    {
        // The export is taken before the copy event is logged, so that event is not in the copied
        // text.
        var json = AppServices.LogSink.ExportJson();
        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(json);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        AppServices.Log(LogLevel.High, "UI.Settings", "LOG_JSON_COPIED", "Log JSON copied to clipboard");
        CopyJsonButton.Content = "Kopiert!";
        // After 1.5 seconds the label returns; the lambda awaits the delay, so the UI thread is
        // not blocked.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await System.Threading.Tasks.Task.Delay(1500);
            CopyJsonButton.Content = "Kopier JSON";
        });
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        // The view is refreshed so the text box and the count match the emptied sink.
        AppServices.LogSink.Clear();
        RefreshLogView();
    }

    private void RefreshLogView()
    {
        // JSON and count come from two separate sink calls; the count is taken from GetEvents, not
        // from the JSON.
        var json = AppServices.LogSink.ExportJson();
        LogJsonTextBox.Text = json;
        var count = AppServices.LogSink.GetEvents().Count;
        LogCountText.Text = $"{count} hendelse(r)";
    }

    private void LoadUpdateSettings()
    {
        UpdateFeedUrlTextBox.Text = LocalSettingsHelper.LoadString("Updates.FeedUrl", "");
        // The feed address defaults to empty, while the installer address has a built-in default.
        InstallerUrlTextBox.Text = LocalSettingsHelper.LoadString("Updates.InstallerUrl", "https://downloads.example/RalteNor-Setup-1.0.0.exe");
        UpdateAutoCheckToggle.IsOn = LocalSettingsHelper.LoadString("Updates.AutoCheckOnStart", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        UpdateRequireTlsToggle.IsOn = LocalSettingsHelper.LoadString("Updates.RequireTls", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        var channel = LocalSettingsHelper.LoadString("Updates.Channel", "stable");
        // Only "preview" selects index 1; any other stored channel shows as index 0.
        UpdateChannelComboBox.SelectedIndex = channel == "preview" ? 1 : 0;
    }

    private void UpdateFeedUrlTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var url = UpdateFeedUrlTextBox.Text?.Trim() ?? "";
        LocalSettingsHelper.SaveSetting("Updates.FeedUrl", url);
    }

    private void InstallerUrlTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var url = InstallerUrlTextBox.Text?.Trim() ?? "";
        LocalSettingsHelper.SaveSetting("Updates.InstallerUrl", url);
    }

    private void UpdateChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UpdateChannelComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tagStr)
        {
            LocalSettingsHelper.SaveSetting("Updates.Channel", tagStr);
        }
    }

    private void UpdateAutoCheckToggle_Toggled(object sender, RoutedEventArgs e)
    {
        LocalSettingsHelper.SaveSetting("Updates.AutoCheckOnStart", UpdateAutoCheckToggle.IsOn ? "true" : "false");
    }

    private void UpdateRequireTlsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        LocalSettingsHelper.SaveSetting("Updates.RequireTls", UpdateRequireTlsToggle.IsOn ? "true" : "false");
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // The feed address is read from the box, so unsaved text is used; an empty box stops
        // before any request.
        var feedUrl = UpdateFeedUrlTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(feedUrl))
        {
            UpdateStatusText.Text = "Ingen feed-URL konfigurert.";
            return;
        }

        UpdateStatusText.Text = "Sjekker...";
        // The button stays disabled until the finally block, so this page runs one check at a
        // time.
        CheckUpdateButton.IsEnabled = false;

        try
        {
            // A new client with a 15-second timeout is handed to the checker and disposed when the
            // method ends.
            using var http = new System.Net.Http.HttpClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            var checker = new UpdateChecker(AppServices.LogSink, http, _buildInfo);
            var requireTls = UpdateRequireTlsToggle.IsOn;
            // TLS and channel come from the current controls; with no channel selection the
            // channel is "stable".
            var channel = (UpdateChannelComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "stable";
            _lastUpdateResult = await checker.CheckAsync(feedUrl, requireTls, channel);
            UpdateStatusText.Text = _lastUpdateResult.ToJson();
        }
        catch (Exception ex)
        {
            // An exception becomes an error result carrying the current version and the exception
            // type name, so the copy button still has JSON to copy.
            _lastUpdateResult = UpdateCheckResult.Error(_buildInfo.Version, "UI_ERROR", ex.GetType().Name);
            UpdateStatusText.Text = _lastUpdateResult.ToJson();
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private void CopyUpdateStatusButton_Click(object sender, RoutedEventArgs e)
    {
        // Before any check has run, a fixed status JSON is copied instead.
        var json = _lastUpdateResult?.ToJson() ?? "{\"status\":\"no_check_performed\"}";
        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(json);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        CopyUpdateStatusButton.Content = "Kopiert!";
        DispatcherQueue.TryEnqueue(async () =>
        {
            await System.Threading.Tasks.Task.Delay(1500);
            CopyUpdateStatusButton.Content = "Kopier status JSON";
        });
    }

    // ------------------------------------------------------------------
    // Diagnostics
    // ------------------------------------------------------------------

    private DiagnosticsExporter CreateDiagnosticsExporter()
    {
        // Each provider is a delegate, so settings are read when the exporter calls it, not when
        // it is built. The defaults for missing keys repeat those in the load methods, so the
        // export and the page report the same value for an unset key.
        return new DiagnosticsExporter(
            _buildInfo,
            AppServices.LogSink,
            serverInfoProvider: () => new ServerConnectionInfo
            {
                BaseUrl = AppServices.ServerBaseUrl,
                RequireTls = AppServices.RequireTls,
                HttpTimeoutSeconds = AppServices.HttpTimeoutSeconds,
                TransportMode = AppServices.CurrentTransportMode,
                IsConnected = false
            },
            proofTimeProvider: () =>
            {
                // Same text-to-boolean rule as the load methods.
                var enabled = LocalSettingsHelper.LoadString("ProofTime.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
                var url = LocalSettingsHelper.LoadString("ProofTime.ProviderBaseUrl", "");
                var host = "";
                // Only the host of the provider URL is reported; an empty or relative URL leaves
                // the host empty.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    host = uri.Host;
                }
                return new ProofTimeStatusInfo
                {
                    Enabled = enabled,
                    ProviderHost = host,
                    RequireTls = LocalSettingsHelper.LoadString("ProofTime.RequireTls", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                    DeferredEnabled = LocalSettingsHelper.LoadString("ProofTime.AllowDeferredAnchoring", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                    QueuedItems = 0,
                    LastVerificationStatus = "unknown"
                };
            },
            receiptCountsProvider: () => new ReceiptCountsInfo { TotalReceipts = 0, VerifiedCount = 0, UnverifiedCount = 0 },
            settingsSummaryProvider: () => new SettingsSummaryInfo
            {
                LogLevel = AppServices.LogSink.CurrentLevel.ToString(),
                ChunkSizeBytes = LocalSettingsHelper.LoadInt("Transfer.ChunkSize", 8388608),
                ReceiptVaultEnabled = LocalSettingsHelper.LoadString("ReceiptVault.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                ProofTimeEnabled = LocalSettingsHelper.LoadString("ProofTime.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                UpdateChannel = LocalSettingsHelper.LoadString("Updates.Channel", "stable"),
                AutoCheckUpdates = LocalSettingsHelper.LoadString("Updates.AutoCheckOnStart", "true").Equals("true", StringComparison.OrdinalIgnoreCase)
            },
            hashMaskMode: "prefix");
    }

    /// <summary>
    /// The whole zip is built in memory before the picker opens, so a failed build shows its error
    /// and no picker appears.
    /// </summary>
    private async void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var exporter = CreateDiagnosticsExporter();
            var bytes = exporter.ExportZip();

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.Downloads
            };
            picker.FileTypeChoices.Add("ZIP archive", new List<string> { ".zip" });
            // The file name carries the UTC time of the export, to the second.
            picker.SuggestedFileName = $"arx-diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";

            // In a desktop WinUI app the picker must be bound to the window handle before it is
            // shown.
            var hwnd = WindowNative.GetWindowHandle(App.CurrentWindow);
            InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSaveFileAsync();
            // A cancelled picker returns null, and then nothing is written or shown.
            if (file is not null)
            {
                await FileIO.WriteBytesAsync(file, bytes);
                DiagnosticsStatusText.Text = $"Diagnostikk eksportert: {file.Name}";
                AppServices.Log(LogLevel.Normal, "UI.Diagnostics", "DIAGNOSTICS_EXPORTED", "Diagnostics zip exported.");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is shown and logged.
            DiagnosticsStatusText.Text = $"Feil under eksport: {ex.GetType().Name}";
            AppServices.Log(LogLevel.Light, "UI.Diagnostics", "DIAGNOSTICS_EXPORT_FAILED", $"Diagnostics export failed: {ex.GetType().Name}", errorCode: "EXPORT_FAILED");
        }
    }

    private void CopyDiagnosticsJsonButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure while building or copying shows the type name; unlike the zip export, it
            // is not logged.
            var exporter = CreateDiagnosticsExporter();
            var json = exporter.ExportJson();

            var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dataPackage.SetText(json);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);

            CopyDiagnosticsJsonButton.Content = "Kopiert!";
            DispatcherQueue.TryEnqueue(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1500);
                CopyDiagnosticsJsonButton.Content = "Kopier diagnostikk JSON";
            });

            AppServices.Log(LogLevel.Normal, "UI.Diagnostics", "DIAGNOSTICS_JSON_COPIED", "Diagnostics JSON copied to clipboard.");
        }
        catch (Exception ex)
        {
            DiagnosticsStatusText.Text = $"Feil: {ex.GetType().Name}";
        }
    }

    private void LoadPilotSettings()
    {
        // UpdatePilotUI reads the enforcer state, so it runs after the toggle is set.
        PilotEnabledToggle.IsOn = AppServices.PilotModeEnabled;
        UpdatePilotUI();
    }

    private void PilotEnabledToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // While pilot mode is enforced, only an admin unlock lets it be turned off.
        if (!PilotEnabledToggle.IsOn && AppServices.PilotEnforcer.IsActive && !AppServices.PilotEnforcer.IsAdminUnlocked)
        {
            var err = RalteNor.Core.Policies.ArxErrorCodes.PilotSettingLocked("Pilot.Enabled");
            PilotAdminStatusText.Text = $"[{err.Code}] {err.Message}";
            AppServices.Log(LogLevel.Light, "UI.Settings", "PILOT_BLOCKED", err.Code, errorCode: err.Code);
            // Turning the toggle back on raises this handler again; with IsOn true the guard
            // passes and PilotModeEnabled is set to true.
            PilotEnabledToggle.IsOn = true;
            return;
        }

        AppServices.PilotModeEnabled = PilotEnabledToggle.IsOn;
        // Refreshes the badge and notices from the enforcer after the change.
        UpdatePilotUI();
        AppServices.Log(LogLevel.Normal, "UI.Settings", "PILOT_TOGGLED", $"Pilot mode: {(PilotEnabledToggle.IsOn ? "ON" : "OFF")}");
    }

    private void PilotUnlockButton_Click(object sender, RoutedEventArgs e)
    {
        // The entered code goes to the enforcer, and the box is cleared afterwards whether or not
        // it matched.
        var code = PilotAdminCodeBox.Password;
        if (AppServices.PilotEnforcer.TryAdminUnlock(code))
        {
            PilotAdminStatusText.Text = "Admin-opplåsing aktiv — innstillinger midlertidig tilgjengelige.";
            // Swapping the buttons shows Lock only while unlocked.
            PilotUnlockButton.Visibility = Visibility.Collapsed;
            PilotLockButton.Visibility = Visibility.Visible;
            UpdatePilotUI();
        }
        else
        {
            PilotAdminStatusText.Text = "Feil kode. Prøv igjen.";
        }
        PilotAdminCodeBox.Password = "";
    }

    private void PilotLockButton_Click(object sender, RoutedEventArgs e)
    {
        // Locking restores the Unlock button and hides the unlocked state.
        AppServices.PilotEnforcer.Lock();
        PilotAdminStatusText.Text = "Innstillinger låst igjen.";
        PilotUnlockButton.Visibility = Visibility.Visible;
        PilotLockButton.Visibility = Visibility.Collapsed;
        UpdatePilotUI();
    }

    private void UpdatePilotUI()
    {
        // The badge shows while pilot mode is active, and the locked notice only while it is
        // active and not admin-unlocked.
        var isActive = AppServices.PilotEnforcer.IsActive;
        var isUnlocked = AppServices.PilotEnforcer.IsAdminUnlocked;
        PilotBadge.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        PilotLockedInfo.Visibility = isActive && !isUnlocked ? Visibility.Visible : Visibility.Collapsed;
        // The pinning notice follows the Pilot.EnforcePinning setting alone, which defaults to
        // off.
        var enforcePinning = LocalSettingsHelper.LoadString("Pilot.EnforcePinning", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        PilotPinningInfo.Visibility = enforcePinning ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadSupportLinks()
    {
        // Links are shown unless the setting holds something other than "true"; a missing key
        // means shown.
        var show = LocalSettingsHelper.LoadString("Support.ShowTroubleshootingLinksInApp", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
        SupportLinksCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SupportLinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not HyperlinkButton btn)
        {
            return;
        }

        // Only three tags map to files; any other tag, or none, returns without doing anything.
        var filename = (btn.Tag?.ToString() ?? "") switch
        {
            "triage" => "triage.md",
            "collect-diagnostics" => "collect-diagnostics.md",
            "server-ops" => "server-ops.md",
            _ => ""
        };

        if (string.IsNullOrEmpty(filename))
        {
            return;
        }

        try
        {
            // Support docs are expected under InstalledLocation + "\docs\support\".
            var installedPath = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            // The file name comes only from the fixed table above, never from the tag text itself.
            var mdPath = System.IO.Path.Combine(installedPath, "docs", "support", filename);

            // Existence is checked first so a missing file reaches the log branch instead of
            // raising an exception from GetFileFromPathAsync.
            if (System.IO.File.Exists(mdPath))
            {
                // Open the file using the OS shell
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(mdPath);
                // Opens the file with the app the OS associates with its extension.
                await Windows.System.Launcher.LaunchFileAsync(file);
            }
            else
            {
                // Document not found on disk — log only.
                AppServices.Log(LogLevel.Normal, "UI.Settings", "SUPPORT_DOC_MISSING", "Support doc not found at expected path");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged at Normal level with the exception message, and nothing is shown to
            // the user.
            AppServices.Log(LogLevel.Normal, "UI.Settings", "SUPPORT_DOC_ERR", ex.Message);
        }
    }
}
