using System.Runtime.InteropServices;

namespace MobileSpeaker.Windows.Audio;

/// <summary>
/// Plays an audible 440 Hz tone on the default output through a shared-mode render client, so the
/// loopback capture of --mute-check has real audio to hear.
/// </summary>
internal static class DiagnosticTone
{
    public static Task PlayAsync(double seconds) => Task.Run(() => Play(seconds));

    private static unsafe void Play(double seconds)
    {
        var enumerator = NativeAudio.Enumerator();
        var device = AudioDevices.Get(enumerator, null);
        IAudioClient3? client = null;
        IAudioRenderClient? render = null;
        var mix = nint.Zero;
        try
        {
            client = NativeAudio.Activate(device);
            NativeAudio.Check(client.GetMixFormat(out mix));
            var format = AudioDevices.ReadFormat(mix);
            NativeAudio.Check(client.Initialize(0, 0, 100 * 10000L, 0, mix, nint.Zero));
            NativeAudio.Check(client.GetBufferSize(out var bufferFrames));
            var renderId = typeof(IAudioRenderClient).GUID;
            NativeAudio.Check(client.GetService(ref renderId, out var raw));
            render = (IAudioRenderClient)raw;
            NativeAudio.Check(client.Start());
            long written = 0, total = (long)(seconds * format.SampleRate);
            var sampleBytes = format.Bits / 8;
            while (written < total)
            {
                NativeAudio.Check(client.GetCurrentPadding(out var padding));
                var frames = (uint)Math.Min(bufferFrames - padding, total - written);
                if (frames > 0)
                {
                    NativeAudio.Check(render.GetBuffer(frames, out var pointer));
                    var span = new Span<byte>(pointer.ToPointer(), checked((int)frames * format.BlockAlign));
                    for (var frame = 0; frame < frames; frame++)
                    {
                        var value = 0.25 * Math.Sin(2 * Math.PI * 440 * (written + frame) / format.SampleRate);
                        for (var channel = 0; channel < format.Channels; channel++)
                        {
                            var sample = span.Slice(frame * format.BlockAlign + channel * sampleBytes, sampleBytes);
                            if (format.Float) BitConverter.TryWriteBytes(sample, (float)value);
                            else if (sampleBytes == 1) sample[0] = (byte)(128 + value * 127);
                            // Integer samples are little-endian, scaled to the container's width.
                            else for (int b = 0, shift = 64 - format.Bits; b < sampleBytes; b++)
                                sample[b] = (byte)((long)(value * long.MaxValue) >> shift >> (8 * b));
                        }
                    }
                    NativeAudio.Check(render.ReleaseBuffer(frames, 0));
                    written += frames;
                }
                Thread.Sleep(10);
            }
            // Lets the last buffer play out before the stream stops.
            Thread.Sleep(100);
        }
        finally
        {
            client?.Stop();
            NativeAudio.Release(render);
            NativeAudio.Release(client);
            NativeAudio.Release(device);
            NativeAudio.Release(enumerator);
            if (mix != nint.Zero) Marshal.FreeCoTaskMem(mix);
        }
    }
}
