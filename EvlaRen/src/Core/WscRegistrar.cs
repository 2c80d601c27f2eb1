using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace EvlaRen.Core;

/// <summary>
/// Registreert Norvivex als beveiligingsprovider in Windows Security Center.
/// </summary>
public static class WscRegistrar
{
    /// <summary>
    /// Writing under HKLM needs administrator rights; without them Register only logs a warning.
    /// </summary>
    private const string WscProviderPath =
        @"SOFTWARE\Microsoft\Security Center\Provider\Av";

    // Fixed GUID voor Norvivex — synthetisch, niet gecoördineerd met Microsoft
    private const string NorvivexGuid = "{2A8F4B3C-6E91-4D57-AF2B-8C3D9E5F1047}";

    // State flags: 266240 = AV enabled + up-to-date
    private const int ProductStateEnabled = 266240;

    /// <summary>
    /// Failure never stops the service; any exception is logged and the service runs on without
    /// Security Center integration.
    /// </summary>
    public static void Register(ILogger logger)
    {
        try
        {
            var norvivexExePath = GetNorvivexExePath();

            using var key = Registry.LocalMachine.CreateSubKey(
                $@"{WscProviderPath}\{NorvivexGuid}", true)!;

            key.SetValue("displayName", "Norvivex", RegistryValueKind.String);

            key.SetValue("PRODUCT_STATE", ProductStateEnabled, RegistryValueKind.DWord);

            key.SetValue("PRODUCT_FLAGS", 0, RegistryValueKind.DWord);

            key.SetValue("pathToSignedProductExe",   norvivexExePath, RegistryValueKind.String);
            key.SetValue("pathToSignedReportingExe", norvivexExePath, RegistryValueKind.String);

            // FILETIME as 8 bytes in the machine's byte order, which is little-endian on Windows.
            key.SetValue("timestamp", GetFileTime(), RegistryValueKind.Binary);

            logger.LogInformation("Norvivex registered with Windows Security Center");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "WSC registration failed — continuing without WSC integration");
        }
    }

    public static void Unregister(ILogger logger)
    {
        try
        {
            // false means a missing key is not an error, so calling this twice is harmless.
            Registry.LocalMachine.DeleteSubKeyTree(
                $@"{WscProviderPath}\{NorvivexGuid}", false);
            logger.LogInformation("Norvivex unregistered from Windows Security Center");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "WSC unregistration failed");
        }
    }

    private static string GetNorvivexExePath()
    {
        // ProcessPath can be null; the base directory is then used instead.
        var serviceDir = Path.GetDirectoryName(Environment.ProcessPath)
            ?? AppContext.BaseDirectory;

        // In installed layout: service is in same dir as Norvivex.exe
        var mainExe = Path.Combine(serviceDir, "Norvivex.exe");
        // Falls back to this process's own path when Norvivex.exe is not beside it.
        return File.Exists(mainExe) ? mainExe : (Environment.ProcessPath ?? serviceDir);
    }

    private static byte[] GetFileTime()
    {
        var ft = DateTime.UtcNow.ToFileTimeUtc();
        return BitConverter.GetBytes(ft);
    }
}
