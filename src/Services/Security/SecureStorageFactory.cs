/*
 * Picks the ISecureStorage implementation for the running operating system, checking Windows, then
 * macOS, then Linux. Any other system gets PlatformNotSupportedException.
 */
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Security;

/// <summary>
/// Factory pour créer l'instance appropriée de ISecureStorage selon l'OS
/// </summary>
public static class SecureStorageFactory
{
    public static ISecureStorage Create(ILoggerFactory loggerFactory)
    {
        if (OperatingSystem.IsWindows())
        {
            // Only the Windows store gets a logger from the factory; the other two are built with
            // no arguments.
            return new WindowsSecureStorage(loggerFactory.CreateLogger<WindowsSecureStorage>());
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacOSSecureStorage();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxSecureStorage();
        }

        throw new PlatformNotSupportedException(
            $"Le système d'exploitation actuel ({Environment.OSVersion}) n'est pas supporté. " +
            "Plateformes supportées : Windows, macOS, Linux.");
    }
}
