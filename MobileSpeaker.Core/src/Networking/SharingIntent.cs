/*
 * Records whether the user asked to share, in which mode and with which code, apart from a
 * temporary suspension; connecting needs a request that is not suspended.
 */
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;

/// <summary>
/// Remembers the user's deliberate connection state across listener restarts.
/// </summary>
public sealed class SharingIntent
{
 public ConnectionMode Mode{get;private set;}
 public string? Code{get;private set;}
 public bool Requested=>Code!=null;
 public bool Suspended{get;private set;}
 public bool CanConnect=>Requested&&!Suspended;

 public void Start(ConnectionMode mode)
 {
  // Changing mode needs Stop first; Stop keeps Suspended.
  if (Requested) throw new InvalidOperationException("Stop before changing connection mode.");
  Mode=mode;
  Code=Wire.NewCode();
 }

 public void Stop()=>Code=null;
 public void Suspend()=>Suspended=true;
 public void Resume()=>Suspended=false;
}
