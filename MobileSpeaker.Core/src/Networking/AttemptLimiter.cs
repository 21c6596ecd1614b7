/*
 * Throttles failures using timestamp queues under one lock: Allowed refuses once 20 failures
 * overall, or 5 from the address, fall within Window, and Failed records one after dropping
 * expired entries.
 */
using System.Buffers.Binary;using System.Net;using System.Net.Sockets;using MobileSpeaker.Core.Protocol;
namespace MobileSpeaker.Core.Networking;
public sealed class AttemptLimiter
{
    readonly object gate=new();readonly Dictionary<IPAddress,Queue<long>>perIp=new();readonly Queue<long>global=new();const long Window=300_000_000;
    static void Prune(Queue<long>queue,long now){while(queue.TryPeek(out long t)&&now-t>=Window)queue.Dequeue();}
    public bool Allowed(IPAddress address,long now){lock(gate){Prune(global,now);if(global.Count>=20)return false;if(!perIp.TryGetValue(address,out var q))return true;Prune(q,now);return q.Count<5;}}
    /// <summary>
    /// Empty address queues are removed first; once 128 addresses are tracked, a new address is not
    /// recorded.
    /// </summary>
    public void Failed(IPAddress address,long now){lock(gate){Prune(global,now);if(global.Count<20)global.Enqueue(now);foreach(var old in perIp.ToArray()){Prune(old.Value,now);if(old.Value.Count==0)perIp.Remove(old.Key);}if(!perIp.TryGetValue(address,out var q)){if(perIp.Count>=128)return;perIp[address]=q=new();}if(q.Count<5)q.Enqueue(now);}}
}
