/*
 * Sets a toast's severity, from information through success and warning to error.
 */
namespace ZENVEVAN.Core.Interfaces;

public enum InAppToastKind
{
    Info,
    Success,
    Warning,
    Error
}
