/*
 * Binds a TCP listener's peer to one UDP endpoint. The first valid handshake from the TCP peer's
 * address claims the endpoint and completes Ready; later handshakes from it refresh lastSeen, and
 * Destination returns it only while fresh. All state changes happen under one lock, and Invalidate
 * ends the registration permanently.
 */
using System.Net;
using System.Security.Cryptography;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;

/// <summary>
/// One current TCP listener and the single UDP endpoint claimed for it.
/// </summary>
public sealed class Registration
{
 const long Ttl=50_000_000;
 private readonly IPAddress tcpAddress;
 private readonly byte[] token;
 private readonly object gate=new();
 private IPEndPoint? endpoint;
 private long lastSeen;
 private bool expired;

 public Registration(IPAddress tcpAddress,byte[] token)
 {
  this.tcpAddress=tcpAddress;
  this.token=token;
  Ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
 }

 public TaskCompletionSource Ready{get;}

 public bool TryAccept(ReadOnlySpan<byte> message,IPEndPoint source,long now)
 {
  // A handshake is exactly 20 bytes: the MSH1 tag plus a 16-byte token, compared in fixed time.
  if (message.Length!=20||!message[..4].SequenceEqual("MSH1"u8)||
   !source.Address.Equals(tcpAddress)||
   !CryptographicOperations.FixedTimeEquals(message[4..],token))
   return false;
  lock(gate)
  {
   // A stale endpoint cannot be refreshed or replaced.
   if (expired||endpoint!=null&&(!endpoint.Equals(source)||now-lastSeen>=Ttl))
    return false;
   // Store a copied endpoint value, not the mutable callback argument.
   endpoint??=new(source.Address,source.Port);
   lastSeen=now;
   Ready.TrySetResult();
   return true;
  }
 }

 public IPEndPoint? Destination(long now)
 {
  lock(gate)
   return !expired&&endpoint!=null&&now-lastSeen<Ttl?endpoint:null;
 }

 public void Invalidate()
 {
  lock(gate){expired=true;endpoint=null;}
 }
}
