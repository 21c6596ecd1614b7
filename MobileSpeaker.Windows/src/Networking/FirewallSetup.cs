/*
 * Builds inbound Windows Firewall allow rules limited to one executable, one local IPv4 address
 * and the local subnet. Plan validates input and yields a TCP control-port rule and a UDP
 * audio-port rule. Apply checks for administrator rights and that the address is still on an
 * adapter, then adds each rule through the firewall COM policy, undoing its own additions on
 * failure.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Windows.Networking;

public static class FirewallSetup
{
    public static IReadOnlyList<FirewallRulePlan> Plan(string executable, IPAddress address, bool publicProfile)
    {
        // Rejects relative paths, non-.exe files, IPv6, loopback and 0.0.0.0.
        if (!Path.IsPathFullyQualified(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any))
        { throw new ArgumentException("A specific app and local IPv4 are required."); }
        // Hashing the upper-cased full path gives a 12-hex-digit tag that is the same for
        // differently cased spellings of one path, which keeps rule names stable.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(executable).ToUpperInvariant()))).Substring(0, 12);
        // 4 and 2 are the firewall API's Public and Private profile values.
        var profile = publicProfile ? 4 : 2;
        // Protocol 6 is TCP and 17 is UDP.
        return new[] { (6, Wire.ControlPort), (17, Wire.AudioPort) }.Select(p =>
            new FirewallRulePlan($"Mobile Speaker {id} {profile} {address} {p.Item2}", executable, address.ToString(), "LocalSubnet", profile, p.Item1, p.Item2)).ToArray();
    }
    public static void Apply(string executable, IPAddress address, bool publicProfile)
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) { throw new UnauthorizedAccessException("Administrator consent required."); }

        if (!NetworkAdapters.List().Any(n => n.Address.Equals(address))) { throw new InvalidOperationException("Connection changed."); }
        dynamic? policy = null;
        var added = new List<string>();
        try
        {
            policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!);
            foreach (var plan in Plan(executable, address, publicProfile))
            {
                dynamic? rule = null;
                try
                {
                    rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule")!);
                    rule.Name = plan.Name; rule.Description = "Mobile Speaker: this app, this connection, local subnet only.";
                    rule.ApplicationName = plan.Program; rule.Protocol = plan.Protocol; rule.LocalPorts = plan.Port.ToString(CultureInfo.InvariantCulture);
                    rule.LocalAddresses = plan.LocalAddress; rule.RemoteAddresses = plan.RemoteAddress; rule.Profiles = plan.Profile;
                    // Direction 1 is inbound and Action 1 is allow.
                    rule.Direction = 1; rule.Action = 1; rule.EdgeTraversal = false; rule.Enabled = true;
                    // A name is recorded only after Add succeeds, so rollback removes only rules
                    // this call created.
                    policy.Rules.Add(rule); added.Add(plan.Name);
                }
                finally { if (rule is not null) { Marshal.ReleaseComObject(rule); } }
            }
        }
        catch
        {
            // Removal errors are swallowed so that the original exception is the one rethrown.
            foreach (var name in added) { try { policy!.Rules.Remove(name); } catch (COMException) { } }
            throw;
        }
        finally { if (policy is not null) { Marshal.ReleaseComObject(policy); } }
    }
}
