/*
 * Immutable record holding the name, program, local and remote addresses, profile, protocol and
 * port of one firewall rule.
 */
namespace MobileSpeaker.Windows.Networking;
public sealed record FirewallRulePlan(string Name, string Program, string LocalAddress, string RemoteAddress, int Profile, int Protocol, int Port);
