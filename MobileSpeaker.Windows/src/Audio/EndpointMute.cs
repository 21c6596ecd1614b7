/*
 * Mutes an audio output endpoint for the life of the object and leaves the decision to unmute to
 * MuteOwnership. The constructor finds the device by id, activates its endpoint volume interface,
 * records the current mute state in MuteOwnership, registers a change callback and then mutes
 * using a per-instance context Guid. The callback reports each change to the ownership object and
 * says whether it carried that Guid, so changes made here can be told apart from other changes.
 * Dispose unmutes only if ShouldRestore agrees, then unregisters the callback and releases the
 * interface.
 */
using System.Runtime.InteropServices;
using MobileSpeaker.Core.Audio;

namespace MobileSpeaker.Windows.Audio;

internal sealed class EndpointMute : IDisposable
{
    private readonly IEndpointVolume volume;
    private readonly VolumeCallback callback;
    public MuteOwnership Ownership { get; }
    /// <summary>
    /// Passed by ref to every SetMute call and compared against in the callback.
    /// </summary>
    private Guid context = Guid.NewGuid();

    public EndpointMute(string deviceId)
    {
        var enumerator = NativeAudio.Enumerator();
        IMMDevice? device = null;
        try
        {
            NativeAudio.Check(enumerator.GetDevice(deviceId, out device));
            var endpoint = typeof(IEndpointVolume).GUID;
            NativeAudio.Check(device.Activate(ref endpoint, 0x17, nint.Zero, out var value));
            volume = (IEndpointVolume)value;
        }
        finally
        {
            // Runs whether or not activation succeeded; only the volume interface outlives the
            // constructor.
            NativeAudio.Release(device);
            NativeAudio.Release(enumerator);
        }
        var registered = false;
        bool? original = null;
        try
        {
            NativeAudio.Check(volume.GetMute(out var muted));
            original = muted;
            Ownership = new MuteOwnership(muted);
            callback = new VolumeCallback(Ownership, context);
            NativeAudio.Check(volume.RegisterControlChangeNotify(callback));
            registered = true;
            NativeAudio.Check(volume.SetMute(true, ref context));
        }
        catch
        {
            // Unmutes only if the endpoint was known to be unmuted; original stays null when
            // GetMute failed, so nothing changes then.
            try { if (original == false) volume.SetMute(false, ref context); }
            finally
            {
                if (registered) volume.UnregisterControlChangeNotify(callback);
                NativeAudio.Release(volume);
            }
            throw;
        }
    }

    public bool IsMuted { get { NativeAudio.Check(volume.GetMute(out var value)); return value; } }

    public void Dispose()
    {
        try { if (Ownership.ShouldRestore(IsMuted)) NativeAudio.Check(volume.SetMute(false, ref context)); }
        finally { volume.UnregisterControlChangeNotify(callback); NativeAudio.Release(volume); }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class VolumeCallback(MuteOwnership ownership, Guid context) : IEndpointVolumeCallback
    {
        public int OnNotify(nint data)
        {
            if (data != 0)
                ownership.Observe(Marshal.ReadInt32(data, 16) != 0, Marshal.PtrToStructure<Guid>(data) == context);
            return 0;
        }
    }
}
