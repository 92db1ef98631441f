using RalteNor.Core.Keys;
using RalteNor.Core.Logging;
using RalteNor.Core.Trust;

namespace RalteNor.Infrastructure;

/// <summary>
/// The device fingerprint sent to the relay as X-Fingerprint: the fingerprint of the device
/// keypair's public key. The keypair is kept on disk, so the value stays the same across runs.
/// </summary>
public static class FingerprintService
{
    private static readonly Lazy<string> Fingerprint = new(() =>
        FingerprintCalculator.Compute(new DeviceKeypairManager(GetDefaultKeyPath(), new InMemoryLogSink()).GetOrCreate().PublicKey));

    public static string GetOrCreateFingerprint() => Fingerprint.Value;

    private static string GetDefaultKeyPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalteNor.Filoverforing", "Keys", "device-keypair.json");
}
