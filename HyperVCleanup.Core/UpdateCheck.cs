using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace HyperVCleanup.Core;

/// <summary>Small update check: reads a plain-text file with the current program version from the web.</summary>
public static class UpdateCheck
{
    public const string VersionUrl = "https://downloads.vendor.example/HyperVcleanup/version.txt";
    public const string WebsiteUrl = "https://www.vendor.example/hyperVcleanup";

    /// <summary>Digs out the first version number in the text (e.g. "1.0.3" out of "Version 1.0.3 (build 2026.06.14)").</summary>
    public static System.Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Matches two to four dot-separated numbers, the range System.Version accepts. "2.1" gives
        // 2.1, while a lone "7" gives no match.
        var match = Regex.Match(text, @"\d+\.\d+(\.\d+){0,2}");
        // TryParse still rejects components beyond the int range, which yields null.
        return match.Success && System.Version.TryParse(match.Value, out var v) ? v : null;
    }

    /// <summary>True only if the remote version is higher than the running one. A missing component counts as 0.</summary>
    public static bool IsNewer(System.Version remote, System.Version current) =>
        Normalize(remote) > Normalize(current);

    private static System.Version Normalize(System.Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Network or reply error shows as message in the status line instead of crashing.</summary>
    public static async Task<Result> CheckAsync(System.Version current, CancellationToken ct = default)
    {
        try
        {
            // A timeout surfaces as an exception and is turned into a status message by the catch
            // below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // ToString(3) throws when the current version has no Build part. That error also ends
            // up as a status message.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SOLVETEC-HyperVCleanup/" + current.ToString(3));
            // Always load fresh – a cached answer could suppress the update notice.
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await http.GetAsync(VersionUrl, ct);
            if (!response.IsSuccessStatusCode)
                return new Result(null, false, $"Update check failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            var text = DecodeText(await response.Content.ReadAsByteArrayAsync(ct)); // BOM/UTF-16 are decoded
            var remote = ParseVersion(text);
            if (remote == null)
                return new Result(null, false, "Update check: no version number found in version.txt (\"" + Shorten(text) + "\")");
            return IsNewer(remote, current)
                ? new Result(remote, true, $"Update check: version {remote} is available")
                : new Result(remote, false, $"Update check: up to date (latest published version is {remote})");
        }
        catch (Exception ex)
        {
            // Cancellation through ct also lands here and returns a failure status rather than
            // throwing. The inner exception's message is preferred when present.
            return new Result(null, false, "Update check failed: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    /// <summary>Decodes the version file, also when saved as UTF-16 with a BOM.</summary>
    public static string DecodeText(byte[] bytes)
    {
        string decoded;
        // Only a UTF-16 BOM changes the decoding. Without one the bytes are read as UTF-8, whose
        // BOM survives as U+FEFF and is trimmed at the end.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            decoded = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);       // UTF-16 LE with BOM
        else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            decoded = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        else
            decoded = Encoding.UTF8.GetString(bytes);
        // Removing NUL characters lets UTF-16 text without a BOM, read as UTF-8, still yield its
        // digits for ParseVersion.
        return decoded.Replace("\0", "").Trim('\uFEFF', ' ', '\r', '\n', '\t');
    }

    /// <summary>
    /// Cuts to 40 characters plus an ellipsis for the status line. Null becomes empty.
    /// </summary>
    private static string Shorten(string? s) => s != null && s.Length > 40 ? s[..40] + "…" : s ?? "";

    public sealed record Result(System.Version? Remote, bool UpdateAvailable, string Status);
}
