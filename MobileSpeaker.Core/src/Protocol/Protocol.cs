/*
 * Defines the control and audio wire formats and release checks. ControlChannel frames messages as
 * a 4-byte big-endian length, a type byte and a payload. SignedRelease.Verify checks a signed JSON
 * manifest, then VerifyFileAsync matches a file's length and SHA-256 and IsNewerThan compares
 * versions. Wire holds ports, sizes, pairing codes, Hello validation, JSON replies and the audio
 * packet layout.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace MobileSpeaker.Core.Protocol;
public readonly record struct ControlFrame(byte Type, byte[] Payload);
public sealed class ControlChannel : IDisposable
{
    /// <summary>
    /// The one-slot semaphore lets only one WriteAsync write at a time, so frames from concurrent
    /// callers never interleave.
    /// </summary>
    Stream stream;readonly SemaphoreSlim writer;public ControlChannel(Stream stream){this.stream=stream;writer=new(1,1);}
    public static async Task<ControlFrame> ReadAsync(Stream source,CancellationToken cancellationToken)
    {byte[] header=new byte[4];await source.ReadExactlyAsync(header,cancellationToken).ConfigureAwait(false);
        // The length counts the type byte plus payload, so a 10-byte payload arrives as 11; zero
        // is refused because the type byte must exist.
        uint length=BinaryPrimitives.ReadUInt32BigEndian(header);if(length<1||length>4096)throw new InvalidDataException("Invalid control frame length.");
        byte[] body=new byte[(int)length];await source.ReadExactlyAsync(body,cancellationToken).ConfigureAwait(false);return new ControlFrame(body[0],body[1..]);}
    public Task<ControlFrame> ReadAsync(CancellationToken token)=>ReadAsync(stream,token);
    public async Task WriteAsync(byte type,ReadOnlyMemory<byte> payload,CancellationToken token)
    {if(payload.Length>4095)throw new ArgumentOutOfRangeException(nameof(payload));await writer.WaitAsync(token).ConfigureAwait(false);
        try{byte[] frame=new byte[5+payload.Length];BinaryPrimitives.WriteUInt32BigEndian(frame,(uint)(payload.Length+1));frame[4]=type;payload.CopyTo(frame.AsMemory(5));await stream.WriteAsync(frame,token).ConfigureAwait(false);}
        finally{writer.Release();}}
    /// <summary>
    /// Only the semaphore is disposed; the stream passed to the constructor stays open.
    /// </summary>
    public void Dispose()=>writer.Dispose();
}
public sealed record SignedRelease(string Version,long Length,string Sha256)
{
    public const long MaximumFileBytes=150L*1024*1024;
    public static SignedRelease Verify(byte[] manifest,byte[] signature,string publicKey)
    {if(manifest.Length is>4096 or 0||signature.Length!=64)throw new InvalidDataException("Invalid release signature envelope.");using ECDsa key=ECDsa.Create();key.ImportFromPem(publicKey.AsSpan());if(key.KeySize!=256||!key.VerifyData(manifest,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new CryptographicException("Release signature is not trusted.");
        using JsonDocument document=JsonDocument.Parse(manifest);var root=document.RootElement;if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Select(p=>p.Name).Distinct().Count()!=6||root.EnumerateObject().Count()!=6||root.GetProperty("app").GetString()!="MobileSpeaker"||root.GetProperty("platform").GetString()!="win-x64"||root.GetProperty("file").GetString()!="MobileSpeaker.exe")throw new InvalidDataException("Wrong release identity.");
        string version=root.GetProperty("version").GetString()??"",sha=root.GetProperty("sha256").GetString()??"";long length=root.GetProperty("length").GetInt64();if(!System.Version.TryParse(version,out var parsed)||parsed.Build<0||parsed.Revision!=-1||parsed.ToString()!=version||length is<1 or>MaximumFileBytes||sha.Length!=64||!sha.All(char.IsAsciiHexDigit))throw new InvalidDataException("Invalid release metadata.");return new(version,length,sha);
    }
    /// <summary>
    /// Hashes from the start and rewinds afterwards so the caller can reuse the same stream.
    /// </summary>
    public async Task VerifyFileAsync(Stream stream,CancellationToken token=default){if(!stream.CanSeek||stream.Length!=Length)throw new InvalidDataException("Incorrect update size.");stream.Position=0;if(!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream,token).ConfigureAwait(false),Convert.FromHexString(Sha256)))throw new CryptographicException("Update content changed.");stream.Position=0;}
    /// <summary>
    /// The current version loses its revision and an unset build becomes 0, so a current 2.1 equals
    /// release 2.1.0 and is not older.
    /// </summary>
    public bool IsNewerThan(Version current)=>System.Version.Parse(Version)>new Version(current.Major,current.Minor,Math.Max(0,current.Build));
}
public static class Wire
{
    /// <summary>
    /// 960 PCM bytes are 240 frames of two 16-bit channels; the 984-byte datagram adds a 4-byte
    /// tag, a 16-byte token and a 4-byte sequence.
    /// </summary>
    public const int ControlPort=49580,AudioPort=49581,SampleRate=48_000,FramesPerPacket=240,PcmBytes=960,DatagramBytes=984;
    public const byte Hello=1,Welcome=2,Error=4,Ping=5,Pong=6;
    /// <summary>
    /// Draws uniformly from 0 to 999999 and zero-pads, so 42 becomes "000042".
    /// </summary>
    public static string NewCode()=>RandomNumberGenerator.GetInt32(1_000_000).ToString("D6",System.Globalization.CultureInfo.InvariantCulture);
    public static string PairingUri(IPAddress address,string code)
    {if(address.AddressFamily!=AddressFamily.InterNetwork||!IsCode(code))throw new ArgumentException("IPv4 and six digits required.");return $"mobilespeaker://connect?v=1&host={address}&port={ControlPort}&code={code}";}
    public static bool IsCode(string code)=>code?.Length==6&&code.All(c=>c is>='0'and<='9');
    public static bool ValidHello(ReadOnlySpan<byte> payload,string code,string expectedTransport="udp")
    {try
    {
            using JsonDocument document=JsonDocument.Parse(payload.ToArray(),new JsonDocumentOptions{MaxDepth=8});
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object){return false;}
            // Duplicate names are rejected because TryGetProperty would silently use only one of
            // them.
            HashSet<string> names=new(StringComparer.Ordinal);
            foreach(JsonProperty property in root.EnumerateObject())
            {
                if(!names.Add(property.Name))
                {
                    return false;
                }
            }
            // The sent code must be six ASCII digits before a fixed-time byte comparison; a length
            // mismatch there just returns false.
            return root.TryGetProperty("protocol",out var protocol)
                &&protocol.TryGetInt32(out int version)
                &&version==1
                &&root.TryGetProperty("code",out var sentCode)
                &&sentCode.ValueKind==JsonValueKind.String
                &&root.TryGetProperty("transport",out var transport)
                &&transport.ValueKind==JsonValueKind.String
                &&transport.GetString()==expectedTransport
                &&root.TryGetProperty("client",out var client)
                &&client.ValueKind==JsonValueKind.String
                &&client.GetString()=="iPhone"
                &&sentCode.GetString() is { } sent
                &&IsCode(sent)
                &&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sent),Encoding.ASCII.GetBytes(code))
                ;
        }
        catch(Exception e)when(e is JsonException or InvalidOperationException or FormatException){return false;}
    }
    /// <summary>
    /// The server name is cut to 80 characters and the token is sent as lowercase hex.
    /// </summary>
    public static byte[] WelcomeJson(string name,byte[] token)=>JsonSerializer.SerializeToUtf8Bytes(new{phone=1,sampleRate=SampleRate,channels=2,format="s16le",framesPerPacket=FramesPerPacket,udpPort=AudioPort,server=name[..Math.Min(80,name.Length)],token=Convert.ToHexStringLower(token)});
    public static byte[] ErrorJson(string code)=>JsonSerializer.SerializeToUtf8Bytes(new{error=code});
    public static byte[] UsbWelcomeJson(string name)=>JsonSerializer.SerializeToUtf8Bytes(new{phone=1,transport="usb",sampleRate=SampleRate,channels=2,format="s16le",framesPerPacket=FramesPerPacket,server=name[..Math.Min(80,name.Length)]});
    /// <summary>
    /// Layout: "MSA1" at 0, token at 4, big-endian sequence at 20 and PCM from 24 to 984.
    /// </summary>
    public static void AudioPacket(Span<byte> destination,ReadOnlySpan<byte> token,uint sequence,ReadOnlySpan<byte> pcm)
    {if(destination.Length!=DatagramBytes||token.Length!=16||pcm.Length!=PcmBytes)throw new ArgumentException("Incorrect packet size.");"MSA1"u8.CopyTo(destination);token.CopyTo(destination.Slice(4,16));BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(20,4),sequence);pcm.CopyTo(destination[24..]);}
}
