/*
 * Talks to a local multiplexing service over IPv4 loopback port 27015, exchanging XML plist
 * messages that each sit behind a 16-byte little-endian header. ListAsync opens a fresh
 * connection, sends ListDevices and reduces the reply to USB-attached devices. ConnectAsync opens
 * another connection, sends Connect for one device and the phone port, and on success hands the
 * still-open socket to the caller. Every exchange is one packet built by EncodeRequest followed by
 * one reply read by ReadResponseAsync, and Dictionary turns plist key/value siblings into a lookup
 * used by both parsers. No state is kept between calls.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;

namespace MobileSpeaker.Windows.Usb;

public sealed class UsbMuxClient : IUsbMuxClient
{
    public const int ServicePort = 27015, PhonePort = 49582;
    public async Task<IReadOnlyList<UsbDevice>> ListAsync(CancellationToken token)
    {
        using TcpClient client = await OpenAsync(token).ConfigureAwait(false);
        // The connection serves only this one exchange and is disposed once the reply has been
        // parsed.
        return ParseDevices(await RequestAsync(client.GetStream(), "ListDevices", new Dictionary<string, int>(), token).ConfigureAwait(false));
    }
    public async Task<TcpClient> ConnectAsync(int deviceId, CancellationToken token)
    {
        TcpClient client = await OpenAsync(token).ConfigureAwait(false);
        try
        {
            // The port's two bytes are swapped before sending: 49582 (0xC1AE) goes out as the
            // integer 44737 (0xAEC1).
            XDocument response = await RequestAsync(client.GetStream(), "Connect", new Dictionary<string, int> { ["DeviceID"] = deviceId, ["PortNumber"] = BinaryPrimitives.ReverseEndianness((ushort)PhonePort) }, token).ConfigureAwait(false);
            // Success needs a Number field that is an integer element with the exact text "0"; a
            // missing field, another type or any other code throws.
            if (!Dictionary(response.Root?.Element("dict")).TryGetValue("Number", out XElement? result) || result.Name != "integer" || result.Value != "0")
                throw new IOException("The iPhone is not waiting for USB.");
            // From here the caller owns the socket and must dispose it; on any failure above it is
            // disposed before the exception propagates.
            return client;
        }
        catch { client.Dispose(); throw; }
    }
    private static async Task<TcpClient> OpenAsync(CancellationToken token)
    {
        // Nagle is off so each small request packet is sent at once rather than held back.
        TcpClient client = new(AddressFamily.InterNetwork) { NoDelay = true, SendBufferSize = 1024 };
        try { await client.ConnectAsync(IPAddress.Loopback, ServicePort, token).ConfigureAwait(false); return client; }
        catch { client.Dispose(); throw; }
    }
    /// <summary>
    /// Expects a plist root containing a dict with a DeviceList array and throws otherwise; entries
    /// that are not USB or lack a parsable integer DeviceID are skipped rather than failing the
    /// whole list.
    /// </summary>
    public static IReadOnlyList<UsbDevice> ParseDevices(XDocument document)
    {
        if (!Dictionary(document.Root?.Element("dict")).TryGetValue("DeviceList", out XElement? array) || array.Name != "array") throw new InvalidDataException("Invalid USB device list.");
        List<UsbDevice> devices = [];
        // At most the first 32 dict entries are examined; non-dict children of the array are
        // ignored.
        foreach (XElement entry in array.Elements("dict").Take(32))
        {
            Dictionary<string, XElement> fields = Dictionary(entry);
            // An entry without Properties is skipped, but a Properties value that is not a dict
            // makes Dictionary throw and aborts the whole parse.
            if (!fields.TryGetValue("Properties", out XElement? properties)) continue;
            Dictionary<string, XElement> details = Dictionary(properties);
            if (details.TryGetValue("ConnectionType", out XElement? connection) && connection.Name == "string" && connection.Value == "USB" && fields.TryGetValue("DeviceID", out XElement? id) && id.Name == "integer" && int.TryParse(id.Value, System.Globalization.CultureInfo.InvariantCulture, out int number))
            {
                // The fallback name counts devices already accepted, so a third accepted device
                // with no name becomes "iPhone 3".
                string deviceName = details.TryGetValue("DeviceName", out XElement? name) && name.Name == "string" ? name.Value : $"iPhone {devices.Count + 1}";
                // Names are cut to 80 characters; a serial is kept only when it is 1 to 128
                // characters, otherwise it is null.
                devices.Add(new(number, deviceName[..Math.Min(80, deviceName.Length)], details.TryGetValue("SerialNumber", out XElement? serial) && serial.Name == "string" && serial.Value is { Length: > 0 and <= 128 } ? serial.Value : null));
            }
        }
        return devices;
    }
    /// <summary>
    /// Plist dicts store keys and values as alternating children, so an odd child count, a non-key
    /// in a key position or a repeated key all throw, as does a null or non-dict element.
    /// </summary>
    private static Dictionary<string, XElement> Dictionary(XElement? element)
    {
        if (element?.Name != "dict") throw new InvalidDataException("Expected plist dictionary.");
        Dictionary<string, XElement> result = new(StringComparer.Ordinal); var children = element.Elements().ToArray();
        if (children.Length % 2 != 0) throw new InvalidDataException("Incomplete plist.");
        for (int i = 0; i < children.Length; i += 2) if (children[i].Name != "key" || !result.TryAdd(children[i].Value, children[i + 1])) throw new InvalidDataException("Invalid plist key.");
        return result;
    }
    /// <summary>
    /// Header fields are total length including the 16 header bytes, 1, 8 and the tag; a 300-byte
    /// XML body gives a length of 316.
    /// </summary>
    public static byte[] EncodeRequest(string message, IReadOnlyDictionary<string, int> values, uint tag = 1)
    {
        XElement dict = new("dict", new XElement("key", "MessageType"), new XElement("string", message), new XElement("key", "ClientVersionString"), new XElement("string", "MobileSpeaker 0.1.6"), new XElement("key", "ProgName"), new XElement("string", "MobileSpeaker"), new XElement("key", "kLibUSBMuxVersion"), new XElement("integer", 3));
        // Every extra value is written as an integer element, in the dictionary's enumeration
        // order.
        foreach (var pair in values) { dict.Add(new XElement("key", pair.Key)); dict.Add(new XElement("integer", pair.Value)); }
        XDocument document = new(new XElement("plist", new XAttribute("version", "1.0"), dict)); byte[] xml = System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)), packet = new byte[xml.Length + 16];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length); BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), 1); BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), 8); BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), tag); xml.CopyTo(packet, 16); return packet;
    }
    private static async Task<XDocument> RequestAsync(NetworkStream stream, string message, IReadOnlyDictionary<string, int> fields, CancellationToken token)
    { await stream.WriteAsync(EncodeRequest(message, fields), token).ConfigureAwait(false); return await ReadResponseAsync(stream, token).ConfigureAwait(false); }
    public static async Task<XDocument> ReadResponseAsync(Stream stream, CancellationToken token)
    {
        // ReadExactlyAsync throws if the stream ends before all 16 header bytes arrive.
        byte[] header = new byte[16]; await stream.ReadExactlyAsync(header, token).ConfigureAwait(false); uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A length from 17 to 262,144 leaves a body of 1 to 262,128 bytes; header fields other
        // than 1, 8 and tag 1 are rejected.
        if (length is < 17 or > 262_144 || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) != 1 || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) != 8 || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)) != 1) throw new InvalidDataException("Invalid usbmux envelope.");
        // DTDs are ignored, no resolver is set, and the reader rejects documents over 262,144
        // characters.
        byte[] body = new byte[length - 16]; await stream.ReadExactlyAsync(body, token).ConfigureAwait(false); using MemoryStream xml = new(body); using XmlReader reader = XmlReader.Create(xml, new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 262_144 }); return XDocument.Load(reader);
    }
}
