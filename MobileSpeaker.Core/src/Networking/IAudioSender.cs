/*
 * Two ways to stream a timeline's audio: over a socket using a registration and token, or through
 * a USB control channel.
 */
using System.Net.Sockets;
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;

public interface IAudioSender
{
    Task RunAsync(Socket socket, Registration registration, byte[] token, AudioTimeline timeline, CancellationToken cancellationToken);
    Task RunUsbAsync(ControlChannel channel, AudioTimeline timeline, CancellationToken cancellationToken);
}
