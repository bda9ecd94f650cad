/*
 * Gives one id per device: the first call reads device.id, or writes a new 32-digit hex GUID there
 * when the file is missing or blank, and the Lazy then caches it.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>A random id made once per device and kept in device.id.</summary>
public sealed class ClientFingerprintService : IClientFingerprintService
{
    private readonly Lazy<string> _fingerprint = new(() =>
    {
        var path = AppDataPaths.File("device.id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } stored)
            return stored;
        var created = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, created);
        return created;
    });

    public string GetFingerprint() => _fingerprint.Value;
}
