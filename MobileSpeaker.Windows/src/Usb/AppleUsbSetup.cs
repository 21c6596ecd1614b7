/*
 * Probes the registry for the support service, maps a failed device listing to a fallback state,
 * and opens the store page through the shell with a browser fallback. UsbFallback calls
 * ServiceInstalled and UnavailableState whenever a listing fails.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace MobileSpeaker.Windows.Usb;

public static class AppleUsbSetup
{
    public const string StoreUri =
        "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K";
    public const string StoreWebUri =
        "https://apps.microsoft.com/detail/9NP83LWLPZ9K";
    public const string RepairUri = "https://support.apple.com/102347";

    /// <summary>
    /// Reports whether the service key exists, or null when the registry cannot be read, meaning
    /// unknown.
    /// </summary>
    public static bool? ServiceInstalled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service");
            return key is not null;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or
                UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// MissingSupport needs both a refused connection and a service known to be absent; null or any
    /// other failure gives SupportNotReady.
    /// </summary>
    public static UsbFallbackState UnavailableState(
        Exception failure,
        bool? serviceInstalled) =>
        failure is SocketException
        {
            SocketErrorCode: SocketError.ConnectionRefused,
        }
        && serviceInstalled == false
            ? UsbFallbackState.MissingSupport
            : UsbFallbackState.SupportNotReady;

    /// <summary>
    /// Tries the store app URI first, then the web page; launch defaults to TryOpen.
    /// </summary>
    public static AppleStoreLaunch OpenStore(Func<string, bool>? launch = null)
    {
        launch ??= TryOpen;
        if (launch(StoreUri)) return AppleStoreLaunch.Store;
        return launch(StoreWebUri) ? AppleStoreLaunch.Browser : AppleStoreLaunch.Failed;
    }

    /// <summary>
    /// True only means the shell start threw none of the caught exceptions.
    /// </summary>
    public static bool TryOpen(string uri)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri)
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or
                InvalidOperationException or IOException)
        {
            return false;
        }
    }
}
