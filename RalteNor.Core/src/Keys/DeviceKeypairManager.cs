using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteNor.Core.Crypto;
using RalteNor.Core.Logging;

namespace RalteNor.Core.Keys;

/// <summary>
/// Manages generation, storage, and lifecycle of the device signing keypair.
/// The private key is protected at rest when a key protector is supplied.
/// </summary>
public sealed class DeviceKeypairManager
{
    private readonly string _storePath;
    private readonly ILogSink _log;
    private readonly IKeyProtector? _keyProtector;
    private DeviceKeypairInfo? _cached;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceKeypairManager"/>.
    /// </summary>
    /// <param name="storePath">File path where the keypair JSON is persisted.</param>
    /// <param name="log">Log sink for operational events.</param>
    /// <param name="keyProtector">Optional key protection backend. When null, the private key is stored unprotected.</param>
    public DeviceKeypairManager(string storePath, ILogSink log, IKeyProtector? keyProtector = null)
    {
        _storePath = storePath;
        _log = log;
        _keyProtector = keyProtector;
    }

    /// <summary>
    /// Returns the existing keypair, loads it from disk, or generates a new one if none exists.
    /// </summary>
    public DeviceKeypairInfo GetOrCreate()
    {
        if (_cached is not null)
            return _cached;

        // A file whose JSON or base64 cannot be parsed falls through to generating a fresh keypair,
        // which replaces the stored file and gives the device a new id. A read or unprotect
        // failure is thrown instead, so a keypair that is only out of reach for now is kept.
        if (File.Exists(_storePath))
        {
            try
            {
                var json = File.ReadAllText(_storePath, Encoding.UTF8);
                var stored = JsonSerializer.Deserialize(json, DeviceKeypairJsonContext.Default.StoredDeviceKeypair);
                // A file holding the JSON literal null deserializes to null and is treated like a
                // missing file, without logging an error.
                if (stored is not null)
                {
                    var privateKey = UnprotectKey(stored.ProtectedPrivateKeyBase64);
                    _cached = new DeviceKeypairInfo
                    {
                        PublicKey = Convert.FromBase64String(stored.PublicKeyBase64),
                        PrivateKey = privateKey,
                        CreatedAtUtc = stored.CreatedAtUtc,
                        DeviceId = stored.DeviceId
                    };

                    _log.Write(new LogEvent
                    {
                        Level = LogLevel.Normal,
                        Module = "Keys",
                        EventCode = "DEVICE_KEY_LOADED",
                        Message = $"Device keypair loaded, created {stored.CreatedAtUtc:u}"
                    });

                    return _cached;
                }
            }
            catch (Exception ex)
            {
                _log.Write(new LogEvent
                {
                    Level = LogLevel.Light,
                    Module = "Keys",
                    EventCode = "DEVICE_KEY_LOAD_ERROR",
                    Message = "Failed to load device keypair: " + ex.GetType().Name,
                    ErrorCode = "KEYS_ERR_001"
                });
                if (ex is not (JsonException or FormatException)) throw;
            }
        }

        var keypair = SignerEcdsa.GenerateSigningKeyPair();
        var deviceId = GenerateDeviceId();
        // The private key must be protected before serializing; without a protector it is written
        // as plain base64.
        var privateKeyProtected = ProtectKey(keypair.PrivateKey);

        var newStored = new StoredDeviceKeypair
        {
            PublicKeyBase64 = Convert.ToBase64String(keypair.PublicKey),
            ProtectedPrivateKeyBase64 = privateKeyProtected,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            DeviceId = deviceId
        };

        var dir = Path.GetDirectoryName(_storePath);
        if (dir is not null)
            Directory.CreateDirectory(dir);

        var storedJson = JsonSerializer.Serialize(newStored, DeviceKeypairJsonContext.Default.StoredDeviceKeypair);
        // Writing to a temporary file first means a crash during the write leaves the previous
        // file intact; only the delete-then-move window can leave no file.
        var tempPath = _storePath + ".tmp";
        File.WriteAllText(tempPath, storedJson, Encoding.UTF8);

        // File.Move without overwrite throws if the target exists, so the old file is deleted
        // first.
        if (File.Exists(_storePath))
            File.Delete(_storePath);

        File.Move(tempPath, _storePath);

        // The cache holds the raw key bytes as generated, not the protected form stored on disk.
        _cached = new DeviceKeypairInfo
        {
            PublicKey = keypair.PublicKey,
            PrivateKey = keypair.PrivateKey,
            CreatedAtUtc = newStored.CreatedAtUtc,
            DeviceId = deviceId
        };

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Keys",
            EventCode = "DEVICE_KEY_CREATED",
            Message = "New device keypair generated and stored"
        });

        return _cached;
    }

    /// <summary>
    /// Returns true when the keypair age reaches the given rotation interval.
    /// </summary>
    public bool NeedsRotation(int rotationDays)
    {
        var info = GetOrCreate();
        // With rotationDays of 0 or less this is always true; a keypair created 30.5 days ago has
        // TotalDays 30.5 and rotates at an interval of 30.
        var age = DateTimeOffset.UtcNow - info.CreatedAtUtc;
        return age.TotalDays >= rotationDays;
    }

    /// <summary>
    /// Generates a new keypair, replacing the old one on disk.
    /// </summary>
    public DeviceKeypairInfo Rotate()
    {
        // Clearing the cache first forces GetOrCreate below to generate instead of returning the
        // old keypair.
        _cached = null;

        // Deleting the file ensures GetOrCreate generates a new pair rather than reloading the old
        // one; the old key is not kept anywhere.
        if (File.Exists(_storePath))
            File.Delete(_storePath);

        _log.Write(new LogEvent
        {
            Level = LogLevel.Normal,
            Module = "Keys",
            EventCode = "DEVICE_KEY_ROTATED",
            Message = "Device keypair rotated"
        });

        return GetOrCreate();
    }

    /// <summary>
    /// Exports a copy of the public key.
    /// </summary>
    public byte[] ExportPublicKey()
    {
        var info = GetOrCreate();
        // A clone is returned so callers cannot change the cached public key.
        return (byte[])info.PublicKey.Clone();
    }

    private string ProtectKey(byte[] privateKey)
    {
        if (_keyProtector is not null)
            return Convert.ToBase64String(_keyProtector.Protect(privateKey));

        return Convert.ToBase64String(privateKey);
    }

    private byte[] UnprotectKey(string protectedBase64)
    {
        var protectedBytes = Convert.FromBase64String(protectedBase64);
        // A file written without a protector cannot be read by a manager that has one; the
        // protector's error is then thrown and the file is kept.
        if (_keyProtector is not null)
            return _keyProtector.Unprotect(protectedBytes);

        return protectedBytes;
    }

    private static string GenerateDeviceId()
    {
        // 16 random bytes give a 32-character lowercase hex id.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

/// <summary>Runtime information about the device keypair (private key is in memory only).</summary>
public sealed class DeviceKeypairInfo
{
    /// <summary>Public key bytes.</summary>
    public required byte[] PublicKey { get; init; }

    /// <summary>Private key bytes.</summary>
    public required byte[] PrivateKey { get; init; }

    /// <summary>UTC timestamp when the keypair was generated.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>Device identifier derived from random entropy at first generation.</summary>
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>Persisted representation of the device keypair on disk.</summary>
public sealed class StoredDeviceKeypair
{
    /// <summary>Base64-encoded public key.</summary>
    [JsonPropertyName("publicKey")]
    public string PublicKeyBase64 { get; init; } = string.Empty;

    /// <summary>Base64-encoded, optionally protected private key.</summary>
    [JsonPropertyName("protectedPrivateKey")]
    public string ProtectedPrivateKeyBase64 { get; init; } = string.Empty;

    /// <summary>UTC timestamp of keypair generation.</summary>
    [JsonPropertyName("createdAtUtc")]
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>Opaque device identifier.</summary>
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; init; } = string.Empty;
}
