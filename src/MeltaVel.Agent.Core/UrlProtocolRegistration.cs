/*
 * Registers the running executable as the handler of a custom URL scheme under the classes root,
 * writing both the 64-bit and 32-bit registry views so the shell launches it with the clicked URL
 * as its argument. Errors are logged per view and not thrown, so one view can succeed while the
 * other fails.
 */
using Microsoft.Win32;
using Serilog;

namespace MeltaVel.Agent.Core;

/// <summary>
/// Registers a custom browser URL protocol.
/// </summary>
public static class UrlProtocolRegistration
{
    /// <summary>
    /// Enregistre le protocole en HKCR\nagent (64 et 32 bits).
    /// Nécessite des droits administrateur.
    /// </summary>
    public static void EnsureUrlProtocolRegistrationHKCR(string protocol = "nagent")
    {
        // Falls back to the assembly location when the process path is not available.
        var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;

        // For C:\App\agent.exe this gives "C:\App\agent.exe" "%1", so the full URL arrives as one
        // argument even if either part contains spaces.
        var command = $"\"{exePath}\" \"%1\"";

        WriteProtocol(RegistryView.Registry64, protocol, command, exePath);
        WriteProtocol(RegistryView.Registry32, protocol, command, exePath);
    }

    private static void WriteProtocol(RegistryView view, string protocol, string command, string exePath)
    {
        try
        {
            using var hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            using var protoKey = hkcr.CreateSubKey(protocol, true);
            if (protoKey == null) return;

            // The default value names the scheme, and the empty "URL Protocol" value is what marks
            // the key as a URL scheme handler.
            protoKey.SetValue("", "URL:" + protocol + " Protocol", RegistryValueKind.String);
            protoKey.SetValue("URL Protocol", "", RegistryValueKind.String);

            using var iconKey = protoKey.CreateSubKey("DefaultIcon", true);
            // ",0" selects the first icon resource in the executable.
            iconKey?.SetValue("", $"\"{exePath}\",0", RegistryValueKind.String);

            using var openCmd = protoKey.CreateSubKey(@"shell\open\command", true);
            openCmd?.SetValue("", command, RegistryValueKind.String);
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Error(ex, "Admin rights may be required to write under HKCR (view {View}).", view);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to register URL protocol under HKCR (view {View}).", view);
        }
    }
}
