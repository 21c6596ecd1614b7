/*
 * Finds, fetches and checks signed Windows updates from either GitHub releases or a fixed website,
 * chosen at construction. CheckAsync reads a small manifest and signature, verifies them with the
 * stored public key through SignedRelease, and returns the pair in an AvailableRelease.
 * DownloadAsync verifies that pair again, streams the executable into new.exe, checks its size and
 * content, and saves the pair beside it. Every request goes through SendAsync, which follows
 * redirects by hand and checks each hop against the current source's rules, and every body is read
 * through CopyBoundedAsync with a byte cap.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;

/// <summary>
/// Checks, downloads, and verifies Windows app updates.
/// </summary>
public sealed class GitHubReleases:IDisposable
{
 public const string Repository="example-owner/MobileSpeaker-Releases";
 private readonly HttpClient http;
 private string publicKey;
 private UpdateSource source;

 public GitHubReleases(string publicKey,HttpMessageHandler? handler=null,
  UpdateSource source=UpdateSource.GitHub)
 {
  this.publicKey=publicKey;
  this.source=source;
  // Automatic redirects are off so SendAsync can check each redirect target itself; a
  // caller-supplied handler is used as given.
  handler??=new HttpClientHandler{AllowAutoRedirect=false};
  http=new(handler){Timeout=TimeSpan.FromMinutes(3)};
 }

 public async Task<AvailableRelease?> CheckAsync(Version current,CancellationToken token)
 {
  // The 45-second budget covers the whole check, every request included, while caller cancellation
  // still flows through the linked source.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
  timeout.CancelAfter(TimeSpan.FromSeconds(45));
  token=timeout.Token;
  if (source==UpdateSource.Website)
  {
   // The website keeps the current manifest under a fixed latest folder, so no release listing is
   // read; the manifest is capped at 4096 bytes and the signature at 64.
   var manifest=await ReadAsync(WebsiteAsset("latest","MobileSpeaker-update.json"),
    4096,token);
   var signature=await ReadAsync(WebsiteAsset("latest","MobileSpeaker-update.sig"),64,token);
   var release=SignedRelease.Verify(manifest,signature,publicKey);
   return release.IsNewerThan(current)?new AvailableRelease(release,manifest,signature):null;
  }
  if (source!=UpdateSource.GitHub)
   throw new InvalidOperationException("Unknown update source.");
  byte[] releases;
  try
  {
   // Only the first 30 releases the API returns are considered, and the listing is capped at 1
   // MiB.
   releases=await ReadAsync(new Uri($"https://api.github.com/repos/{Repository}/releases?per_page=30"),
    1048576,token);
  }
  catch(HttpRequestException e) when(e.StatusCode==HttpStatusCode.NotFound)
  {
   // EnsureSuccessStatusCode in SendAsync raises this for a 404, which is treated as no update
   // rather than an error.
   return null;
  }
  using var json=JsonDocument.Parse(releases);
  Version? newest=null;
  foreach(var release in json.RootElement.EnumerateArray())
  {
   if (release.GetProperty("draft").GetBoolean()||
    release.GetProperty("prerelease").GetBoolean())
    continue;
   string? tag=release.GetProperty("tag_name").GetString();
   if (tag==null||!tag.StartsWith("windows-v",StringComparison.Ordinal))
    continue;
   if (!Version.TryParse(tag[9..],out var value)||value.Build<0||
    value.Revision!=-1||"windows-v"+value!=tag)
    throw new InvalidDataException("Unexpected Windows release tag.");
   if (newest==null||value>newest) newest=value;
  }
  // Math.Max turns a missing Build of -1 into 0, so a current 1.2 compares as 1.2.0.
  if (newest==null)return null;
  // Compare major, minor and patch only; the fourth component is ignored.
  if (newest<=new Version(current.Major,current.Minor,Math.Max(0,current.Build))) return null;
  var manifestBytes=await ReadAsync(Asset(newest.ToString(),
   "MobileSpeaker-update.json"),4096,token);
  var signatureBytes=await ReadAsync(Asset(newest.ToString(),
   "MobileSpeaker-update.sig"),64,token);
  var verified=SignedRelease.Verify(manifestBytes,signatureBytes,publicKey);
  // The signed version must equal the tag it was fetched under, so a signed manifest placed under
  // another release's tag is rejected.
  if (verified.Version!=newest.ToString())
   throw new InvalidDataException("Release tag does not match its signature.");
  return new(verified,manifestBytes,signatureBytes);
 }

 public async Task DownloadAsync(AvailableRelease available,string directory,
  CancellationToken token)
 {
  // A stalled connection must not hang the updater indefinitely.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
  timeout.CancelAfter(TimeSpan.FromMinutes(3));
  token=timeout.Token;
  // The version and length used below come from this fresh verification, not from fields of the
  // passed-in AvailableRelease.
  var release=SignedRelease.Verify(available.Manifest,available.Signature,publicKey);
  Directory.CreateDirectory(directory);
  string path=Path.Combine(directory,"new.exe");
  try
  {
   using var response=await SendAsync(source==UpdateSource.Website?
    WebsiteAsset(release.Version,"MobileSpeaker.exe"):
    Asset(release.Version,"MobileSpeaker.exe"),token);
   // A declared Content-Length is checked up front; without one, CopyBoundedAsync still stops once
   // the body passes release.Length.
   if (response.Content.Headers.ContentLength is{} length&&length!=release.Length)
    throw new InvalidDataException("Unexpected update size.");
   await using var input=await response.Content.ReadAsStreamAsync(token);
   // Never truncate an existing file; `new.exe` must not exist yet.
   await using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,
    FileShare.None,81920,FileOptions.Asynchronous))
   {
    // The stream stays open with ReadWrite access so VerifyFileAsync checks the written bytes
    // through the same handle, which FileShare.None keeps to this process.
    await CopyBoundedAsync(input,output,release.Length,token);
    await output.FlushAsync(token);
    await release.VerifyFileAsync(output,token);
   }
   // Keep the verified signed pair next to the candidate.
   await File.WriteAllBytesAsync(Path.Combine(directory,
    "manifest.json"),available.Manifest,token);
   await File.WriteAllBytesAsync(Path.Combine(directory,
    "signature.bin"),available.Signature,token);
  }
  catch
  {
   // On any failure, cancellation included, new.exe is deleted before the exception is rethrown.
   if (File.Exists(path)) File.Delete(path);
   throw;
  }
 }

 /// <summary>
 /// Version and file are escaped as single path segments; version 1.4.0 and MobileSpeaker.exe give
 /// a download under the windows-v1.4.0 folder.
 /// </summary>
 public static Uri Asset(string version,string file)
  => new($"https://github.com/{Repository}/releases/download/windows-v{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(file)}");

 /// <summary>
 /// Checked on every hop of a GitHub request, including the asset hosts downloads redirect to; only
 /// scheme, port, user info and host are tested.
 /// </summary>
 public static bool AllowedHost(Uri uri)
 {
  return uri.Scheme=="https"&&uri.Port==443&&uri.UserInfo.Length==0&&uri.Host is
   "api.github.com" or "github.com"or"release-assets.githubusercontent.com"
   or"objects.githubusercontent.com";
 }

 public static Uri WebsiteAsset(string version,string file)
 {
  Uri uri=new($"https://updates.example/downloads/windows/{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(file)}");
  // Escaping leaves dot segments such as `..`, which Uri normalizes away.
  // Accept only the release/latest shapes below.
  if (!AllowedWebsiteUri(uri))
   throw new InvalidDataException("Unexpected website update path.");
  return uri;
 }

 public static bool AllowedWebsiteUri(Uri uri)
 {
  if (!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.Port!=443||
   uri.UserInfo.Length!=0||uri.Host!="updates.example"||uri.Query.Length!=0||
   uri.Fragment.Length!=0) return false;
  // The leading slash makes parts[0] empty, so /downloads/windows/1.4.0/MobileSpeaker.exe splits
  // into exactly five parts.
  string[] parts=uri.AbsolutePath.Split('/');
  if (parts.Length!=5||parts[1]!="downloads"||parts[2]!="windows") return false;
  if (parts[4] is not("MobileSpeaker.exe"or"MobileSpeaker-update.json"or
   "MobileSpeaker-update.sig")) return false;
  return parts[3]=="latest"?parts[4]!="MobileSpeaker.exe":
   Version.TryParse(parts[3],out var version)&&version.Build>=0&&
   version.Revision==-1&&version.ToString()==parts[3];
 }

 private async Task<HttpResponseMessage> SendAsync(Uri uri,CancellationToken token)
 {
  // At most five requests, so four redirects; each target is checked before it is sent.
  for(int redirect=0;redirect<5;redirect++)
  {
   if (!(source switch{
    UpdateSource.GitHub=>AllowedHost(uri),
    UpdateSource.Website=>AllowedWebsiteUri(uri),
    _=>false
   }))
    throw new InvalidDataException("Unexpected update host or path.");
   using var request=new HttpRequestMessage(HttpMethod.Get,uri);
   request.Headers.UserAgent.ParseAdd("MobileSpeaker-Updater/1.0");
   var response=await http.SendAsync(request,
    HttpCompletionOption.ResponseHeadersRead,token);
   int code=(int)response.StatusCode;
   if (code is 301 or 302 or 303 or 307 or 308)
   {
    var location=response.Headers.Location;
    response.Dispose();
    if (location==null) throw new InvalidDataException("Missing redirect location.");
    // A relative Location is resolved against the URI that produced it.
    uri=location.IsAbsoluteUri?location:new Uri(uri,location);
    continue;
   }
   try
   {
    // On success the caller owns and disposes the response; otherwise it is disposed here and the
    // HttpRequestException carries the status code.
    response.EnsureSuccessStatusCode();
    return response;
   }catch{response.Dispose();throw;}
  }
  throw new InvalidDataException("Too many update redirects.");
 }

 private async Task<byte[]> ReadAsync(Uri uri,int maximum,CancellationToken token)
 {
  using var response=await SendAsync(uri,token);
  await using var input=await response.Content.ReadAsStreamAsync(token);
  using var output=new MemoryStream();
  await CopyBoundedAsync(input,output,maximum,token);
  return output.ToArray();
 }

 public static async Task CopyBoundedAsync(Stream input,Stream output,
  long maximum,CancellationToken token)
 {
  byte[] buffer=new byte[81920];
  long total=0;
  while(true)
  {
   int n=await input.ReadAsync(buffer,token);
   if (n==0)return;
   total+=n;
   // The check runs before writing, so output never exceeds maximum; a body of exactly maximum
   // bytes is accepted.
   if (total>maximum) throw new InvalidDataException("Update response exceeds its size limit.");
   await output.WriteAsync(buffer.AsMemory(0,n),token);
  }
 }

 public void Dispose()=>http.Dispose();
}
