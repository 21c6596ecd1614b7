/*
 * Tests update checks and downloads through GitHubReleases against an in-memory
 * HttpMessageHandler, and AtomicUpdate.ReplaceAsync against real files. Each test instance makes
 * its own P-256 key and temporary directory. The client gets the public key and Publish signs with
 * the private one, and Dispose deletes both. host maps exact request URLs to response factories,
 * so a test can rewire one route between calls to make a single release fail in a chosen way.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Windows;

namespace MobileSpeaker.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Host matches the full URI string, so this must equal the client's list request character for
    /// character.
    /// </summary>
    private const string Api = "https://api.github.com/repos/" + GitHubReleases.Repository + "/releases?per_page=30";
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly byte[] program = Encoding.ASCII.GetBytes("MZ new program");
    /// <summary>
    /// Factories rather than responses, so each request gets a fresh message.
    /// </summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> host = [];

    /// <summary>
    /// Stands in for the release host: answers the addresses the test has put in host, 404 for
    /// the rest.
    /// </summary>
    private sealed class Host(Dictionary<string, Func<HttpResponseMessage>> routes) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(routes.TryGetValue(request.RequestUri!.ToString(), out var answer) ? answer() : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private static Func<HttpResponseMessage> Serve(byte[] body) => () => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// The manifest states the length and lowercase hex SHA-256 of file. A download whose program
    /// does not match them is refused.
    /// </summary>
    private byte[] Manifest(string version, byte[] file) => Encoding.UTF8.GetBytes(
        $$"""{"app":"MobileSpeaker","platform":"win-x64","file":"MobileSpeaker.exe","version":"{{version}}","length":{{file.Length}},"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(file))}}"}""");

    /// <summary>
    /// Publishes a release under a tag: its signed manifest, and the program behind a redirect.
    /// </summary>
    private void Publish(string tag, byte[] manifest, byte[]? signature = null)
    {
        host[GitHubReleases.Asset(tag, "MobileSpeaker-update.json").ToString()] = Serve(manifest);
        // By default this is a real signature over the exact manifest bytes; a test passes its own
        // to break it.
        host[GitHubReleases.Asset(tag, "MobileSpeaker-update.sig").ToString()] = Serve(signature ?? key.SignData(manifest, HashAlgorithmName.SHA256));
        var stored = "https://objects.githubusercontent.com/stored/" + tag;
        // The program route answers 302 to another host, so a download must follow that redirect.
        host[GitHubReleases.Asset(tag, "MobileSpeaker.exe").ToString()] = () => new(HttpStatusCode.Found) { Headers = { Location = new Uri(stored) } };
        host[stored] = Serve(program);
    }

    private GitHubReleases Client(UpdateSource source = UpdateSource.GitHub) =>
        new(key.ExportSubjectPublicKeyInfoPem(), new Host(host), source);

    private void ListReleases(params string[] tags) => host[Api] = Serve(Encoding.UTF8.GetBytes("[" + string.Join(",",
        tags.Select(t => $$"""{"tag_name":"{{t}}","draft":{{(t.EndsWith("9") ? "true" : "false")}},"prerelease":false}""")) + "]"));

    [Fact]
    public async Task NewestSignedReleaseIsFoundAndDownloaded()
    {
        // windows-v0.9.9 is a draft and the mac tag belongs to another platform, so the newest
        // eligible release is 0.2.0.
        ListReleases("windows-v0.1.5", "windows-v0.2.0", "windows-v0.9.9", "mac-v3.0.0");
        Publish("0.2.0", Manifest("0.2.0", program));
        using var releases = Client();
        var found = await releases.CheckAsync(new Version(0, 1, 6, 0), CancellationToken.None);
        Assert.Equal("0.2.0", found!.Release.Version);
        // Being on 0.2.0 already means there is nothing newer.
        Assert.Null(await releases.CheckAsync(new Version(0, 2, 0), CancellationToken.None));

        await releases.DownloadAsync(found, directory, CancellationToken.None);
        Assert.Equal(program, File.ReadAllBytes(Path.Combine(directory, "new.exe")));
        Assert.Equal(found.Manifest, File.ReadAllBytes(Path.Combine(directory, "manifest.json")));
        Assert.Equal(found.Signature, File.ReadAllBytes(Path.Combine(directory, "signature.bin")));
    }

    [Fact]
    public async Task UntrustedReleasesAreRefused()
    {
        ListReleases("windows-v0.2.0");
        using var releases = Client();
        // The manifest names 0.1.9 under the 0.2.0 release, and that mismatch is refused.
        Publish("0.2.0", Manifest("0.1.9", program));
        await Assert.ThrowsAsync<InvalidDataException>(() => releases.CheckAsync(new Version(0, 1, 6), CancellationToken.None));
        // 64 zero bytes do not verify.
        Publish("0.2.0", Manifest("0.2.0", program), new byte[64]);
        await Assert.ThrowsAsync<CryptographicException>(() => releases.CheckAsync(new Version(0, 1, 6), CancellationToken.None));
        Publish("0.2.0", Manifest("0.2.0", program));
        // Unlike the program, the manifest may not be fetched through a redirect to another host.
        host[GitHubReleases.Asset("0.2.0", "MobileSpeaker-update.json").ToString()] = () => new(HttpStatusCode.MovedPermanently) { Headers = { Location = new Uri("https://example.com/manifest.json") } };
        await Assert.ThrowsAsync<InvalidDataException>(() => releases.CheckAsync(new Version(0, 1, 6), CancellationToken.None));
        // A 4097-byte manifest is refused as too large.
        host[GitHubReleases.Asset("0.2.0", "MobileSpeaker-update.json").ToString()] = Serve(new byte[4097]);
        await Assert.ThrowsAsync<InvalidDataException>(() => releases.CheckAsync(new Version(0, 1, 6), CancellationToken.None));
    }

    [Fact]
    public async Task WebsiteSourceReadsLatestAndAWrongHashLeavesNoProgram()
    {
        // The manifest hashes other bytes than the program actually served, so the download must
        // fail.
        var manifest = Manifest("0.3.0", Encoding.ASCII.GetBytes("MZ old program"));
        host[GitHubReleases.WebsiteAsset("latest", "MobileSpeaker-update.json").ToString()] = Serve(manifest);
        host[GitHubReleases.WebsiteAsset("latest", "MobileSpeaker-update.sig").ToString()] = Serve(key.SignData(manifest, HashAlgorithmName.SHA256));
        host[GitHubReleases.WebsiteAsset("0.3.0", "MobileSpeaker.exe").ToString()] = Serve(program);
        using var releases = Client(UpdateSource.Website);
        var found = await releases.CheckAsync(new Version(0, 1, 6), CancellationToken.None);
        Assert.Equal("0.3.0", found!.Release.Version);
        await Assert.ThrowsAsync<CryptographicException>(() => releases.DownloadAsync(found, directory, CancellationToken.None));
        // A failed hash check leaves no staged program behind.
        Assert.False(File.Exists(Path.Combine(directory, "new.exe")));
    }

    [Fact]
    public async Task ReplaceSwapsInAndRollsBackWhenTheStartFails()
    {
        string staged = Path.Combine(directory, "new.exe"), target = Path.Combine(directory, "MobileSpeaker.exe");
        File.WriteAllText(staged, "new");
        File.WriteAllText(target, "old");
        await AtomicUpdate.ReplaceAsync(staged, target, () => Task.FromResult(File.ReadAllText(target) == "new"));
        // The check sees the new file in place, and the old one is kept beside it as .previous.
        Assert.Equal(("new", "old"), (File.ReadAllText(target), File.ReadAllText(target + ".previous")));

        File.WriteAllText(staged, "newer");
        // The start check fails, so ReplaceAsync throws and puts the previous program back.
        await Assert.ThrowsAsync<IOException>(() => AtomicUpdate.ReplaceAsync(staged, target, () => Task.FromResult(false)));
        Assert.Equal("new", File.ReadAllText(target));
        // The rollback leaves no .previous file, and the staged file stays.
        Assert.Equal(["MobileSpeaker.exe", "new.exe"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
    }

    public void Dispose()
    {
        key.Dispose();
        // Deletes the temporary directory with everything the tests left in it.
        Directory.Delete(directory, true);
    }
}
