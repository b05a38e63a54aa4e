using System.Security.Cryptography;
using Mint.Server;

namespace Mint.Client.Tests;

public sealed class MintClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// server.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mint-tests-").FullName;
    private readonly MintServer _server;

    public MintClientTests()
    {
        Release("stable", "1.0.0", 10);
        Release("stable", "1.9.0", 10);
        // 1.10.0 must beat 1.9.0, so versions are compared by number, not as text. The test also
        // expects the client to pass over the beta release 2.0.0.
        Release("stable", "1.10.0", 300_000);
        Release("beta", "2.0.0", 10);
        File.WriteAllText(Path.Combine(_root, "releases", "stable", "Espresso-1.10.0.txt"), "Faster.");
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _server = new MintServer(Path.Combine(_root, "releases"), key.ExportPkcs8PrivateKeyPem());
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task NewestReleaseIsDownloadedAndVerified()
    {
        MintClient client = Client();
        UpdateInfo update = (await client.CheckForUpdateAsync()).Update!;
        Assert.Equal(("1.10.0", "Faster."), (update.Version, update.Notes));

        Reports progress = new();
        string path = await client.DownloadUpdateAsync(update, progress);

        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "releases", "stable", "Espresso-1.10.0.exe")), File.ReadAllBytes(path));
        // Progress must never go backwards and must finish at exactly 1.0.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(1.0, progress.Values[^1]);
        File.Delete(path);
    }

    [Fact]
    public async Task NothingNewerIsNoUpdate()
    {
        Assert.False((await Client(version: "1.10.0").CheckForUpdateAsync()).UpdateAvailable);
    }

    [Fact]
    public async Task FileChangedAfterTheCheckIsRefused()
    {
        MintClient client = Client();
        UpdateInfo update = (await client.CheckForUpdateAsync()).Update!;
        // Rewrites the release with new bytes and a new size after the check, so the download no
        // longer matches what the check saw.
        Release("stable", "1.10.0", 300_001);

        await Assert.ThrowsAsync<UpdateVerificationException>(() => client.DownloadUpdateAsync(update, null));
    }

    [Fact]
    public async Task ManifestSignedByAnotherKeyIsRefused()
    {
        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh key's public half, so the server's signature cannot verify against it.
        MintClient client = Client(releaseKey: Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()));

        await Assert.ThrowsAsync<UpdateVerificationException>(client.CheckForUpdateAsync);
    }

    [Fact]
    public async Task StoppedServerIsUnreachable()
    {
        _server.Stop();

        await Assert.ThrowsAsync<MintUnreachableException>(Client().CheckForUpdateAsync);
    }

    [Fact]
    public async Task InstallIsCountedOnceADayAndNotWhenSwitchedOff()
    {
        DateTimeOffset now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        MintClient client = Client(clock: () => now);

        await client.CountInstallAsync();
        now = now.AddHours(14);
        // 23:00 is still the same day, so this call adds nothing.
        await client.CountInstallAsync();
        Assert.Equal(1, Counted());

        now = now.AddHours(2);
        // It is now 01:00 on the next day, only 16 hours after the first count. Counting therefore
        // goes by calendar day, not by 24-hour spans.
        await client.CountInstallAsync();
        Assert.Equal(2, Counted());

        client.SetInstallCountingEnabled(false);
        now = now.AddDays(1);
        await client.CountInstallAsync();
        Assert.Equal(2, Counted());
    }

    private MintClient Client(string version = "1.2.0", string? releaseKey = null, Func<DateTimeOffset>? clock = null)
        => new(new MintOptions
        {
            ServerUrl = _server.Url,
            Product = "Espresso",
            AppVersion = version,
            ReleasedOn = new DateOnly(2026, 1, 1),
            LicencePublicKey = "",
            ReleasePublicKey = releaseKey ?? _server.PublicKey,
            DataDirectory = Path.Combine(_root, "data"),
            IsFreeApp = true,
            Clock = clock,
        });

    private void Release(string channel, string version, int size)
    {
        Directory.CreateDirectory(Path.Combine(_root, "releases", channel));
        File.WriteAllBytes(Path.Combine(_root, "releases", channel, $"Espresso-{version}.exe"), RandomNumberGenerator.GetBytes(size));
    }

    /// <summary>
    /// The server writes one line per counted install. No file means nothing was counted.
    /// </summary>
    private int Counted() => File.Exists(_server.InstallsPath) ? File.ReadLines(_server.InstallsPath).Count() : 0;

    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
