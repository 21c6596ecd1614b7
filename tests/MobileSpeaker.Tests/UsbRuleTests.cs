/*
 * Checks the USB helper rules in isolation: usbmux request framing and reply validation,
 * device-list filtering, the mapping of listing failures to setup states, store launching, the
 * setup action offered per state, device selection and firewall rule planning. Each test feeds
 * in-memory streams, parsed XML or delegates and asserts on returned values, so no test here opens
 * a socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using MobileSpeaker.Windows.Networking;
using MobileSpeaker.Windows.Usb;

namespace MobileSpeaker.Tests;

public sealed class UsbRuleTests
{
    [Fact]
    public async Task MuxRequestsAreFramedPlists()
    {
        // The caller supplies only the message type and its extra fields; the encoder adds the
        // fixed identification fields itself.
        var packet = UsbMuxClient.EncodeRequest("Connect", new Dictionary<string, int> { ["DeviceID"] = 7 });
        // The first header word must equal the whole packet length, header included, and the next
        // three words are fixed at 1, 8 and 1, all little-endian.
        Assert.Equal((packet.Length, 1, 8, 1), (BinaryPrimitives.ReadInt32LittleEndian(packet), BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(4)),
            BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(8)), BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(12))));
        // Requests and replies share one envelope, so feeding the encoded packet back through the
        // reply reader checks both sides at once; flattening the dict yields keys and values
        // alternately.
        var fields = (await UsbMuxClient.ReadResponseAsync(new MemoryStream(packet), CancellationToken.None)).Root!.Element("dict")!.Elements().Select(e => e.Value).ToList();
        // The fixed fields come first and the caller's DeviceID follows them, with integers read
        // back as their text.
        Assert.Equal(["MessageType", "Connect", "ClientVersionString", "MobileSpeaker 0.1.6", "ProgName", "MobileSpeaker", "kLibUSBMuxVersion", "3", "DeviceID", "7"], fields);
    }

    [Fact]
    public async Task MuxRepliesAreRefusedOutsideTheirEnvelope()
    {
        var good = UsbSharingTests.Envelope("<key>Number</key><integer>0</integer>");
        // Each pair overwrites one header word: a length of 16 (a header with no body) or 262,145
        // is refused, as is any of the three fixed words changed away from 1, 8 or 1.
        foreach (var (offset, value) in new[] { (0, 16), (0, 262_145), (4, 2), (8, 7), (12, 2) })
        {
            // A fresh copy per case keeps each mutation alone, so every rejection is traced to a
            // single field.
            var bad = good.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(bad.AsSpan(offset), value);
            await Assert.ThrowsAsync<InvalidDataException>(() => UsbMuxClient.ReadResponseAsync(new MemoryStream(bad), CancellationToken.None));
        }
        // A correctly framed body that is not well-formed XML surfaces the XML parser's own
        // exception rather than InvalidDataException.
        await Assert.ThrowsAnyAsync<XmlException>(() => UsbMuxClient.ReadResponseAsync(new MemoryStream(UsbSharingTests.Envelope("<key>")), CancellationToken.None));
    }

    [Fact]
    public void DeviceListKeepsUsbPhonesOnly()
    {
        // Adds a network-connected device 8 and a USB device 9 that has neither a name nor a
        // serial after the single USB phone 7.
        var list = XDocument.Parse($"<plist><dict>{UsbSharingTests.OnePhone.Replace("</array>",
            "<dict><key>DeviceID</key><integer>8</integer><key>Properties</key><dict><key>ConnectionType</key><string>Network</string></dict></dict>" +
            "<dict><key>DeviceID</key><integer>9</integer><key>Properties</key><dict><key>ConnectionType</key><string>USB</string></dict></dict></array>")}</dict></plist>");
        // Device 8 is dropped for its connection type, and device 9 is kept with the fallback name
        // "iPhone 2" and no serial.
        Assert.Equal([new UsbDevice(7, "Test iPhone", "serial-7"), new UsbDevice(9, "iPhone 2")], UsbMuxClient.ParseDevices(list));
        // A DeviceList key with no value, a DeviceList that is not an array and a duplicated key
        // are each refused as malformed.
        Assert.Throws<InvalidDataException>(() => UsbMuxClient.ParseDevices(XDocument.Parse("<plist><dict><key>DeviceList</key></dict></plist>")));
        Assert.Throws<InvalidDataException>(() => UsbMuxClient.ParseDevices(XDocument.Parse("<plist><dict><key>DeviceList</key><string/></dict></plist>")));
        Assert.Throws<InvalidDataException>(() => UsbMuxClient.ParseDevices(XDocument.Parse("<plist><dict><key>A</key><string/><key>A</key><string/></dict></plist>")));
    }

    [Fact]
    public async Task SupportCheckMapsFailuresToSetupStates()
    {
        // Three of the four cases below fail the listing with this refused connection, so the
        // resulting state depends on the installed flag as well.
        var refused = new SocketException((int)SocketError.ConnectionRefused);
        Task<IReadOnlyList<UsbDevice>> Fail(Exception e) => Task.FromException<IReadOnlyList<UsbDevice>>(e);
        // A successful listing gives Waiting with its devices, whatever the installed flag says.
        Assert.Equal((UsbFallbackState.Waiting, 1), await Check(_ => Task.FromResult<IReadOnlyList<UsbDevice>>([new UsbDevice(1, "iPhone")]), false));
        // A refused connection means missing support only when the installed check answers false;
        // an unknown answer (null) gives SupportNotReady instead.
        Assert.Equal((UsbFallbackState.MissingSupport, 0), await Check(_ => Fail(refused), false));
        Assert.Equal((UsbFallbackState.SupportNotReady, 0), await Check(_ => Fail(refused), null));
        // A malformed mux reply counts as support not being ready, even when the check reports
        // nothing installed.
        Assert.Equal((UsbFallbackState.SupportNotReady, 0), await Check(_ => Fail(new InvalidDataException()), false));
        // Exceptions outside these cases are not mapped to a state and reach the caller.
        await Assert.ThrowsAsync<ArgumentException>(() => Check(_ => Fail(new ArgumentException()), false));

        // Reduces each result to its state and device count so the cases compare as tuples.
        static async Task<(UsbFallbackState, int)> Check(Func<CancellationToken, Task<IReadOnlyList<UsbDevice>>> list, bool? installed)
        {
            var (state, devices) = await UsbFallback.CheckSupportAsync(list, () => installed, CancellationToken.None);
            return (state, devices.Count);
        }
    }

    [Fact]
    public void StoreOpensTheAppThenTheWebPage()
    {
        var tried = new List<string>();
        // The first launcher accepts the store app link at once, so the web page is never tried.
        Assert.Equal(AppleStoreLaunch.Store, AppleUsbSetup.OpenStore(uri => { tried.Add(uri); return true; }));
        // The app link is refused and only the web link is accepted, so the fallback reports
        // Browser.
        Assert.Equal(AppleStoreLaunch.Browser, AppleUsbSetup.OpenStore(uri => { tried.Add(uri); return uri == AppleUsbSetup.StoreWebUri; }));
        // This launcher records nothing, which is why only two calls appear in the list checked
        // next.
        Assert.Equal(AppleStoreLaunch.Failed, AppleUsbSetup.OpenStore(_ => false));
        // The first call stopped after the app link and the second tried the app link, then the
        // web link.
        Assert.Equal([AppleUsbSetup.StoreUri, AppleUsbSetup.StoreUri, AppleUsbSetup.StoreWebUri], tried);
    }

    [Fact]
    public void SetupFlowOffersOneActionPerState()
    {
        Assert.Equal(UsbSetupAction.None, UsbSetupFlow.For(UsbFallbackState.Checking, 1).Action);
        Assert.Equal(UsbSetupAction.Install, UsbSetupFlow.For(UsbFallbackState.MissingSupport, 0).Action);
        Assert.Equal(UsbSetupAction.Repair, UsbSetupFlow.For(UsbFallbackState.SupportNotReady, 0).Action);
        Assert.Equal(UsbSetupAction.None, UsbSetupFlow.For(UsbFallbackState.Waiting, 0).Action);
        Assert.Equal(UsbSetupAction.Start, UsbSetupFlow.For(UsbFallbackState.ChooseDevice, 2).Action);
        // Pairing needs both a Waiting or ChooseDevice state and at least one device;
        // SupportNotReady blocks it even with a device present.
        Assert.True(UsbSetupFlow.CanPair(UsbFallbackState.Waiting, 1) && UsbSetupFlow.CanPair(UsbFallbackState.ChooseDevice, 2));
        Assert.False(UsbSetupFlow.CanPair(UsbFallbackState.Waiting, 0) || UsbSetupFlow.CanPair(UsbFallbackState.SupportNotReady, 1));
    }

    [Fact]
    public void SelectionFollowsThePhoneAcrossNewIds()
    {
        var selection = new UsbDeviceSelection();
        UsbDevice a = new(1, "A", "serial-a"), b = new(2, "B", "serial-b");
        // With nothing selected, a list holding a single phone resolves to that phone and
        // remembers it.
        Assert.Equal(a, selection.Resolve([a]));
        // Once a is remembered, a list with only b resolves to nothing instead of switching
        // phones.
        Assert.Null(selection.Resolve([b]));
        selection.Clear();
        // After Clear, two phones with no choice made give no result.
        Assert.Null(selection.Resolve([a, b]));
        selection.Select([a, b], 2);
        // Id 5 is absent from the list, and the later resolve still finds b, so an unknown id
        // leaves the choice made with id 2 unchanged.
        selection.Select([a, b], 5);
        // The same phone reappears under id 12 with its name and serial unchanged; it is still
        // resolved, and SelectedId moves to the new id.
        var moved = b with { Id = 12 };
        Assert.Equal(moved, selection.Resolve([a, moved]));
        Assert.Equal(12, selection.SelectedId);
    }

    [Fact]
    public void FirewallPlanAllowsThisAppOnOneConnection()
    {
        var address = IPAddress.Parse("192.0.2.10");
        var plan = FirewallSetup.Plan("/opt/Mobile/MobileSpeaker.exe", address, publicProfile: false);
        // The plan holds exactly two rules, protocol 6 on port 49580 and protocol 17 on port
        // 49581, in that order.
        Assert.Equal([(6, 49580), (17, 49581)], plan.Select(p => (p.Protocol, p.Port)));
        // Both rules are bound to this program and the given local address, accept only the local
        // subnet, and carry profile 2 when the public profile is off.
        Assert.All(plan, p => Assert.Equal(("/opt/Mobile/MobileSpeaker.exe", "192.0.2.10", "LocalSubnet", 2), (p.Program, p.LocalAddress, p.RemoteAddress, p.Profile)));
        // Rule names combine twelve uppercase hex digits, the profile, the address and the port.
        Assert.Matches("^Mobile Speaker [0-9A-F]{12} 2 192.0.2.10 49580$", plan[0].Name);
        // A path differing only in letter case gives the same hex digits, and turning on the
        // public profile changes only the profile number to 4.
        Assert.Equal(plan[0].Name.Replace(" 2 ", " 4 "), FirewallSetup.Plan("/OPT/mobile/MobileSpeaker.EXE", address, true)[0].Name);
        // A relative path, a path without .exe, a loopback address of either family and the
        // wildcard address are each rejected.
        foreach (var (path, ip) in new[] { ("MobileSpeaker.exe", address), ("/opt/Mobile/MobileSpeaker", address), ("/opt/Mobile/MobileSpeaker.exe", IPAddress.Loopback),
            ("/opt/Mobile/MobileSpeaker.exe", IPAddress.Any), ("/opt/Mobile/MobileSpeaker.exe", IPAddress.IPv6Loopback) })
            Assert.Throws<ArgumentException>(() => FirewallSetup.Plan(path, ip, false));
    }
}
