using System.Net.Sockets;
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;

/// <summary>
/// Sends one packet per 5 ms slot, paced by AudioClock; slots that came due while waiting go out
/// together, since a timer wakes less often than every 5 ms.
/// </summary>
public sealed class ClockedSender(IDiagnosticLog log) : IAudioSender
{
    public async Task RunAsync(Socket socket, Registration registration, byte[] token, AudioTimeline timeline, CancellationToken cancellationToken)
    {
        var pcm = new byte[Wire.PcmBytes];
        var packet = new byte[Wire.DatagramBytes];
        uint sequence = 0;
        try
        {
            while (true)
            {
                await WaitForSlotAsync(timeline, cancellationToken).ConfigureAwait(false);
                timeline.Take(pcm);
                // With no live registration the slot passes unsent and the sequence stays put.
                if (registration.Destination(AudioClock.Now) is not { } destination) continue;
                Wire.AudioPacket(packet, token, sequence++, pcm);
                await socket.SendToAsync(packet, SocketFlags.None, destination, cancellationToken).ConfigureAwait(false);
            }
        }
        finally { log.Event("sender_stopped", $"transport=udp packets={sequence}"); }
    }

    public async Task RunUsbAsync(ControlChannel channel, AudioTimeline timeline, CancellationToken cancellationToken)
    {
        var pcm = new byte[Wire.PcmBytes];
        long packets = 0;
        try
        {
            while (true)
            {
                await WaitForSlotAsync(timeline, cancellationToken).ConfigureAwait(false);
                timeline.Take(pcm);
                await channel.WriteAsync(3, pcm, cancellationToken).ConfigureAwait(false);
                packets++;
            }
        }
        finally { log.Event("sender_stopped", $"transport=usb packets={packets}"); }
    }

    private static async Task WaitForSlotAsync(AudioTimeline timeline, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var wait = timeline.NextDue - AudioClock.Now;
        // Waits at least a millisecond, since a shorter delay completes at once and would spin.
        if (wait > 0) await Task.Delay(TimeSpan.FromTicks(Math.Max(wait, TimeSpan.TicksPerMillisecond)), token).ConfigureAwait(false);
    }
}
