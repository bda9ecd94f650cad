/*
 * Returns one device identifier string synchronously and takes no input.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Постоянный идентификатор устройства.</summary>
public interface IClientFingerprintService
{
    string GetFingerprint();
}
