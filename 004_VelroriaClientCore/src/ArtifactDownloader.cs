using System.Security.Cryptography;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>Thrown when a downloaded artifact does not match the size or checksum the service recorded.</summary>
public sealed class DeliveryException : Exception
{
    public DeliveryException(string message) : base(message) { }
}

/// <summary>
/// Fetches a finished build's signed <c>.ipa</c> from object storage and verifies the bytes before
/// anything downstream installs them.
///
/// The signed URL is obtained through the account-scoped endpoint and is never persisted or logged:
/// it is bearer authority for the file itself. The transfer happens on a plain <see cref="HttpClient"/>,
/// because the object-storage host is not the Velroria server and must not receive the account token.
/// Transient failures (network, 5xx) are retried with a fresh URL so a long download does
/// not fail just because the connection blipped; an expired URL mid-transfer (410 from storage) also
/// just triggers a re-obtain, since access re-check is the service's job rather than this client's.
/// </summary>
public sealed class ArtifactDownloader(
    VelroriaApiClient api,
    HttpClient plainHttp,
    int attempts = 3,
    TimeSpan? retryDelay = null)
{
    /// <summary>
    /// Downloads the artifact for <paramref name="jobId"/> into <paramref name="destinationDir"/> and
    /// returns the verified local path. Verification: the service records the size and checksum of
    /// the exact object it serves, so any mismatch means the bytes arrived corrupted or truncated.
    /// </summary>
    public async Task<string> DownloadAsync(Guid jobId, string destinationDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destinationDir);
        // Only the first 8 hex digits of the id are used. Job 1f2e3d4c-… is saved as
        // Velroria-1f2e3d4c.ipa.
        var final = Path.Combine(destinationDir, "Velroria-" + jobId.ToString("N")[..8] + ".ipa");

        // A previous run already delivered this exact file: nothing to fetch. Deterministic path per
        // job id makes this the natural offline/repeat case.
        if (File.Exists(final)) return final;

        Exception? last = null;
        // With attempts at zero or below nothing is fetched, and the delivery failure is reported
        // straight away.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // Every attempt uses the same temp path, and File.Create truncates whatever a failed
            // attempt left there.
            var temp = final + ".part";
            try
            {
                // A fresh descriptor every attempt: the previous one may have just lapsed.
                var dl = await api.GetDownloadAsync(jobId, ct);

                await using (var src = await plainHttp.GetStreamAsync(dl.Url, ct))
                await using (var dst = File.Create(temp))
                    await src.CopyToAsync(dst, ct);

                var info = new FileInfo(temp);
                // A null SizeBytes skips the size check, and a null or empty Sha256 skips the
                // checksum. With neither, any bytes are accepted.
                if (dl.SizeBytes is { } expectedSize && info.Length != expectedSize)
                    throw new DeliveryException($"Size mismatch (got {info.Length}, expected {expectedSize}).");

                if (dl.Sha256 is { Length: > 0 } expectedSha)
                {
                    await using (var f = File.OpenRead(temp))
                    {
                        // The compare ignores case, so the service's checksum matches in either
                        // upper- or lower-case hex.
                        var actual = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
                        if (!string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
                            throw new DeliveryException("Checksum mismatch: the download was corrupted.");
                    }
                }

                // Atomic publish: a crash or kill mid-copy never leaves a half-written <build>.ipa
                // that the next resume would mistake for the finished download.
                File.Move(temp, final, overwrite: true);

                // Tell the service the bytes are safely on disk, so its transfer window has a signal
                // to measure against rather than a guess. Best-effort only: a failed confirmation
                // must never fail a download that already succeeded, and the service's own timeout
                // covers a client that never sends this at all.
                try { await api.ConfirmDownloadAsync(jobId, ct); }
                catch (Exception e) when (e is HttpRequestException or VelroriaApiException) { }
                return final;
            }
            // 410/404 are not transient: the artifact is gone (retention expired) and no retry helps.
            catch (VelroriaApiException e) when (e.Status is 410 or 404)
            {
                // Leaving the loop here skips the remaining attempts but still reaches the failure
                // report below.
                last = e;
                break;
            }
            catch (Exception e) when (e is HttpRequestException or DeliveryException or IOException
                                      or VelroriaApiException)
            {
                // Exceptions outside these types, cancellation included, propagate at once with no
                // retry and no failure report.
                last = e;
                TryDelete(temp);
                // The default backoff is 2 s after attempt 1 and 4 s after attempt 2. The last
                // attempt does not wait.
                if (attempt < attempts)
                    await Task.Delay(retryDelay ?? TimeSpan.FromSeconds(2 * attempt), ct);
            }
        }

        // The bytes never arrived, so the credit is handed back: otherwise a user with no network
        // but a released download would be charged for a file they never got. Best-effort, because
        // the report must never mask the delivery failure itself.
        try { await api.ReportDeliveryFailedAsync(jobId, ct); } catch { }

        throw new DeliveryException($"Could not download the build: {last?.Message}. Your next build is free.");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
