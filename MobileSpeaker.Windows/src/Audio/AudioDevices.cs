using System.Runtime.InteropServices;
using MobileSpeaker.Core.Audio;

namespace MobileSpeaker.Windows.Audio;

/// <summary>
/// A null Id stands for the system default output, followed wherever Windows moves it.
/// </summary>
public sealed record OutputDevice(string? Id, string Name)
{ public override string ToString() => Name; }

public static class AudioDevices
{
    private static readonly Guid FriendlyNameFormat = new("A45C254E-DF1C-4EFD-8020-67D146A850E0");
    /// <summary>
    /// Sub-format GUIDs for integer PCM and IEEE float. Their first field repeats the plain tags 1
    /// and 3 accepted below.
    /// </summary>
    private static readonly Guid PcmFormat = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid FloatFormat = new("00000003-0000-0010-8000-00AA00389B71");

    internal static IMMDevice Get(IMMDeviceEnumerator enumerator, string? id)
    {
        IMMDevice device;
        // Data flow 0 is eRender and role 0 is eConsole, so a null id means the default console
        // output.
        NativeAudio.Check(id is null ? enumerator.GetDefaultAudioEndpoint(0, 0, out device) : enumerator.GetDevice(id, out device));
        return device;
    }

    /// <summary>
    /// Reads WAVEFORMATEX, or WAVEFORMATEXTENSIBLE (tag 0xFFFE) with its channel mask and sub
    /// format; Bits is the container size, so 24-bit samples in 32-bit containers read as 32.
    /// </summary>
    internal static AudioFormat ReadFormat(nint mix)
    {
        var tag = (ushort)Marshal.ReadInt16(mix);
        // WAVEFORMATEX offsets: tag 0, channels 2, sample rate 4, bits per sample 14, cbSize 16.
        int channels = (ushort)Marshal.ReadInt16(mix, 2), rate = Marshal.ReadInt32(mix, 4), bits = (ushort)Marshal.ReadInt16(mix, 14);
        // A cbSize of at least 22 means the extensible fields are present: the channel mask at 20
        // and the sub-format GUID at 24.
        if (tag == 0xFFFE && (ushort)Marshal.ReadInt16(mix, 16) >= 22)
        {
            var sub = Marshal.PtrToStructure<Guid>(mix + 24);
            if (sub != PcmFormat && sub != FloatFormat) throw new NotSupportedException("Unsupported output format.");
            return new AudioFormat(rate, channels, bits, sub == FloatFormat, (uint)Marshal.ReadInt32(mix, 20));
        }
        if (tag is not (1 or 3)) throw new NotSupportedException("Unsupported output format.");
        // A plain format carries no channel mask.
        return new AudioFormat(rate, channels, bits, tag == 3);
    }

    public static IReadOnlyList<OutputDevice> List()
    {
        var enumerator = NativeAudio.Enumerator();
        IMMDeviceCollection? collection = null;
        try
        {
            var devices = new List<OutputDevice> { new(null, "System default") };
            // State mask 1 lists active render endpoints only.
            NativeAudio.Check(enumerator.EnumAudioEndpoints(0, 1, out collection));
            NativeAudio.Check(collection.GetCount(out var count));
            for (uint index = 0; index < count; index++)
            {
                NativeAudio.Check(collection.Item(index, out var device));
                try
                {
                    NativeAudio.Check(device.GetId(out var id));
                    // Falls back to the id when the device has no string name.
                    devices.Add(new(id, FriendlyName(device) ?? id));
                }
                finally { NativeAudio.Release(device); }
            }
            return devices;
        }
        finally
        {
            NativeAudio.Release(collection);
            NativeAudio.Release(enumerator);
        }
    }

    private static string? FriendlyName(IMMDevice device)
    {
        // Access 0 is STGM_READ; PKEY_Device_FriendlyName is property 14, a VT_LPWSTR (31).
        NativeAudio.Check(device.OpenPropertyStore(0, out var store));
        var value = default(PropVariant);
        try
        {
            var key = new PropertyKey(FriendlyNameFormat, 14);
            NativeAudio.Check(store.GetValue(ref key, out value));
            return value.Type == 31 ? Marshal.PtrToStringUni(value.Value) : null;
        }
        finally
        {
            // Cleared even when GetValue failed; the default value is empty, so clearing it
            // changes nothing.
            PropVariantClear(ref value);
            NativeAudio.Release(store);
        }
    }

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant value);
}
