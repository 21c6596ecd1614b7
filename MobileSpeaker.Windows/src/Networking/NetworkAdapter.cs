/*
 * Holds one network adapter's id, name, address and flags; ToString shows the name followed by the
 * address.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MobileSpeaker.Windows.Networking;

public sealed record NetworkAdapter(string Id, string Name, IPAddress Address, bool Private, bool Recommended)
{ public override string ToString() => $"{Name} ({Address})"; }
