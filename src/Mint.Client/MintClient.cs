/*
 * Calls the update and install-count server over one HttpClient and keeps its local state in a
 * LocalStore. Updates run in three steps. CheckForUpdateAsync reads a signed manifest and verifies
 * it into an UpdateInfo. DownloadUpdateAsync streams the file to a temporary folder and compares
 * its SHA-256 with the manifest's. LaunchInstaller compares the file once more before starting it.
 * Every request goes through SendAsync: connection failures, timeouts and 5xx answers become
 * MintUnreachableException, and other failing statuses become HttpRequestException.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mint.Client;

/// <summary>Talks to the Mint server: update checks, verified downloads and the daily install count.</summary>
public sealed class MintClient
{
    private readonly MintOptions _options;
    private readonly LocalStore _store;
    private readonly HttpClient _http;

    public MintClient(MintOptions options)
    {
        _options = options;
        _store = new LocalStore(options);
        string url = options.ServerUrl.Contains("://") ? options.ServerUrl : "https://" + options.ServerUrl;
        // With disposeHandler false, a handler supplied through the options is not disposed along
        // with this client.
        _http = new HttpClient(options.HttpHandler ?? new HttpClientHandler(), disposeHandler: false)
        {
            BaseAddress = new Uri(url.TrimEnd('/') + "/"),
        };
    }

    /// <summary>True for exactly the lower-case "D" GUID an install id is written as.</summary>
    public static bool ValidInstallId(string text)
        => text.Length == 36
           && text.Select((c, i) => i is 8 or 13 or 18 or 23 ? c == '-' : char.IsAsciiHexDigitLower(c)).All(ok => ok);

    /// <summary>The application's decision and the user's setting together.</summary>
    public bool IsInstallCountingEnabled => _options.InstallCounting && _store.InstallCountingSetting;

    /// <summary>Saves the user's setting.</summary>
    public void SetInstallCountingEnabled(bool on) => _store.InstallCountingSetting = on;

    /// <summary>Sends the anonymous install count, at most once a UTC day and only while counting is on.</summary>
    public async Task CountInstallAsync()
    {
        // The options may supply a clock; otherwise the current UTC time is used.
        DateTimeOffset now = _options.Clock?.Invoke() ?? DateTimeOffset.UtcNow;
        // Compares UTC calendar dates. A last send at 23:50 UTC and a call at 00:10 UTC the next
        // day differ, so that call sends.
        if (!IsInstallCountingEnabled || _store.ReadLastPing().At?.UtcDateTime.Date == now.UtcDateTime.Date)
        {
            return;
        }

        var count = new
        {
            install = _store.GetOrCreateInstallId(),
            product = _options.Product,
            version = _options.AppVersion,
            channel = _options.Channel,
            free = _options.IsFreeApp,
        };
        using HttpResponseMessage response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Post, "v1/installs") { Content = JsonContent.Create(count) });
        // The send time is recorded only after SendAsync returns a success. A failure throws
        // before this line, so the next call tries again the same day.
        _store.WriteLastPing(now, _options.IsFreeApp ? "free" : "paid", _options.AppVersion);
    }

    /// <summary>Asks for a newer release on this build's channel and verifies its signed manifest.</summary>
    public async Task<UpdateCheck> CheckForUpdateAsync()
    {
        // Product, version and channel are each escaped for the query string.
        string query = $"v1/update?product={Uri.EscapeDataString(_options.Product)}"
                       + $"&version={Uri.EscapeDataString(_options.AppVersion)}&channel={Uri.EscapeDataString(_options.Channel)}";
        using HttpResponseMessage response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, query));
        JsonElement answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        // An answer without a manifest string means there is no update.
        if (SignedToken.Text(answer, "manifest") is not { } token)
        {
            return new UpdateCheck(null);
        }

        // A manifest that does not verify against the release public key is an error, not "no
        // update".
        JsonElement manifest = SignedToken.Verify(token, _options.ReleasePublicKey)
            ?? throw new UpdateVerificationException("The update information was not signed by the release key.");
        if (SignedToken.Text(manifest, "product") != _options.Product)
        {
            throw new UpdateVerificationException("The update information is for another product.");
        }
        if (SignedToken.Text(manifest, "channel") != _options.Channel)
        {
            throw new UpdateVerificationException("The update information is for another channel.");
        }

        string Need(string name) => SignedToken.Text(manifest, name)
            ?? throw new UpdateVerificationException("The update information is incomplete.");
        string version = Need("version");
        // Both versions are compared as System.Version; for example, 1.2.10 is newer than 1.2.9.
        // An unreadable version, or one that is equal or older, throws.
        if (!Version.TryParse(version, out Version? offered) || !Version.TryParse(_options.AppVersion, out Version? mine) || offered <= mine)
        {
            throw new UpdateVerificationException("The update information is not for a newer version.");
        }
        // A missing or non-integer size becomes 0, which DownloadUpdateAsync treats as unknown.
        long size = manifest.TryGetProperty("size", out JsonElement s) && s.TryGetInt64(out long n) ? n : 0;
        // A relative url resolves against the server address; an absolute one is kept as it is.
        return new UpdateCheck(new UpdateInfo(version, size, SignedToken.Text(manifest, "notes") ?? "",
            new Uri(_http.BaseAddress!, Need("url")), Need("sha256")));
    }

    /// <summary>Downloads the release to a temporary folder and checks it against the signed manifest; returns its path.</summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress)
    {
        // The file keeps the name from the last segment of the download URL's path, in a
        // per-product folder under the temp directory.
        string path = Path.Combine(Path.GetTempPath(), "Mint", _options.Product, Path.GetFileName(update.Download.LocalPath));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        using HttpResponseMessage response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get, update.Download), HttpCompletionOption.ResponseHeadersRead);
        try
        {
            await using Stream source = await response.Content.ReadAsStreamAsync();
            await using FileStream target = File.Create(path);
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            // Progress starts at 0 before the first chunk arrives.
            progress?.Report(0);
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // For example, with a size of 1,000,000, 400,000 bytes read reports 0.4. More
                // bytes than announced stay at 1, and an unknown size reports 1 after every chunk.
                progress?.Report(update.Size > 0 ? Math.Min(1, (double)done / update.Size) : 1);
            }
        }
        catch (HttpIOException ex)
        {
            // The file stream is closed when the try block ends, and the partial file is deleted
            // before the exception is raised.
            File.Delete(path);
            throw new MintUnreachableException("The download was cut off.", ex);
        }

        // The whole file is hashed once the download finishes; on a mismatch it is deleted and
        // nothing is returned.
        if (!Matches(path, update))
        {
            File.Delete(path);
            throw new UpdateVerificationException("The download did not match the signed release. Nothing was installed.");
        }
        return path;
    }

    /// <summary>Starts the downloaded installer, once more checked against its release.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments)
    {
        // The file is hashed again at launch, so a file changed in the temp folder after
        // downloading is refused.
        if (!Matches(path, update))
        {
            throw new UpdateVerificationException("The installer did not match the signed release. Nothing was installed.");
        }
        using Process? process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true });
    }

    private static bool Matches(string path, UpdateInfo update)
    {
        using FileStream file = File.OpenRead(path);
        // Convert.ToHexString gives upper-case hex, so the manifest's hash is compared without
        // regard to case.
        return Convert.ToHexString(SHA256.HashData(file)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, completion);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new MintUnreachableException($"The Mint server at {_http.BaseAddress} could not be reached.", ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
        }
        // Only 5xx answers count as unreachable. Other failing statuses reach
        // EnsureSuccessStatusCode, which throws HttpRequestException.
        if ((int)response.StatusCode >= 500)
        {
            throw new MintUnreachableException($"The Mint server at {_http.BaseAddress} answered {(int)response.StatusCode}.");
        }
        return response.EnsureSuccessStatusCode();
    }
}
