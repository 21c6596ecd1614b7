/*
 * Pairs a SignedRelease with the manifest and signature bytes.
 */
using System.Net;using System.Security.Cryptography;using System.Text.Json;using MobileSpeaker.Core.Protocol;
namespace MobileSpeaker.Core.Networking;
public sealed record AvailableRelease(SignedRelease Release,byte[] Manifest,byte[] Signature);
