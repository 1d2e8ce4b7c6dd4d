using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Otocic;

// Fetches time-synced lyrics (LRC) from lrclib.net and parses them into
// LyricLine entries shown under the player.
public record LyricLine(TimeSpan Time, string Text);

public class LyricsService
{
    private readonly Dictionary<string, List<LyricLine>> _cache = new();

    /// <summary>
    /// One shared client for the whole process, so every instance reuses its connection pool and
    /// headers.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    // [mm:ss.xx] / [m:ss:xx] at the start of an LRC line.
    private static readonly Regex TimeTag = new(
        @"\[(\d{1,3}):(\d{1,2}(?:[.:]\d{1,3})?)\]", RegexOptions.Compiled);

    // lrclib wants a real app name + version in the User-Agent.
    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("OTOCIC_LRCLIB_URL") ?? "https://lrclib.net/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Otocic/1.0 (+https://player-app.example)");
        return client;
    }

    // Null = nothing available (plain-only, network error) — the caller
    // falls back to the center-state message.
    public async Task<List<LyricLine>?> GetAsync(string artist, string title, TimeSpan duration)
    {
        // The key uses the raw tags, not the cleaned ones, so differently decorated titles of the
        // same song are cached separately.
        var key = artist + "|" + title;
        if (_cache.TryGetValue(key, out var cached)) return cached;

        List<LyricLine>? lines = null;
        try
        {
            foreach (var (a, t) in Candidates(artist, title))
            {
                lines = await SearchAsync(
                    "api/search?track_name=" + Uri.EscapeDataString(t)
                    + (a.Length > 0 ? "&artist_name=" + Uri.EscapeDataString(a) : ""),
                    duration);
                // Stop at the first candidate that yields timed lyrics; later candidates are never
                // searched.
                if (lines != null) break;
            }

            // Last resort: free-text search for titles that miss exact
            // track_name matches.
            if (lines == null)
                lines = await SearchAsync(
                    "api/search?q=" + Uri.EscapeDataString(CleanArtist(artist) + " " + Clean(title)),
                    duration);
        }
        catch
        {
            return null;   // don't cache failures — retries on the next poll
        }

        // Only successful lookups reach here, including a null "nothing found" result, so a song
        // without synced lyrics is not fetched again; the null-forgiving mark only silences the
        // warning.
        _cache[key] = lines!;
        return lines;
    }

    // Sync-capable entry closest to the track length wins; null if none
    // (or none within tolerance — wrong timings shift every lyric line).
    private static async Task<List<LyricLine>?> SearchAsync(string url, TimeSpan duration)
    {
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

        string? synced = null;
        double best = double.MaxValue;

        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (!e.TryGetProperty("syncedLyrics", out var s)
                || s.ValueKind != JsonValueKind.String) continue;
            var lrc = s.GetString();
            if (string.IsNullOrWhiteSpace(lrc)) continue;

            var dur = e.TryGetProperty("duration", out var d)
                && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0;
            var diff = duration.TotalSeconds > 0 && dur > 0
                ? Math.Abs(dur - duration.TotalSeconds) : 0;
            // Entries whose duration is missing or zero, or any entry when the track length is
            // unknown, score 0 and beat any measured one; with equal scores the first entry
            // returned is kept.
            if (diff < best) { best = diff; synced = lrc; }
        }

        // Tolerance is 10 seconds: a 200 s track accepts a 208 s entry but rejects a 211 s one.
        if (synced == null || best > 10) return null;
        return Parse(synced);
    }

    // Cleaned tags first, then an "Artist - Title" split of the title:
    // YT titles often carry the artist as well ("Artist - Title").
    private static IEnumerable<(string artist, string title)> Candidates(
        string artist, string title)
    {
        var a = CleanArtist(artist);
        var t = Clean(title);
        yield return (a, t);

        var dash = t.IndexOf(" - ", StringComparison.Ordinal);
        // Requiring dash > 0 skips titles that begin with " - ", which would give an empty artist.
        if (dash > 0)
            yield return (t[..dash].Trim(), t[(dash + 3)..].Trim());
    }

    // Drop bracketed tags ("(Official Video)", "(From "Movie")") and
    // featuring credits that aren't part of the lyric lookup.
    private static string Clean(string s)
    {
        s = Regex.Replace(s, @"\s*[\(\[][^\)\]]*[\)\]]", "");
        s = Regex.Replace(s, @"\s+(ft\.?|feat\.?|featuring)\s.*$", "", RegexOptions.IgnoreCase);
        return s.Trim();
    }

    // Artist junk YT Music / YouTube adds: "Topic" channels ("Artist
    // - Topic"), "VEVO" suffixes, and multi-artist strings ("A, B"). The
    // lyric catalog wants the short original name.
    private static string CleanArtist(string s)
    {
        s = Regex.Replace(s, @"\s*-\s*Topic$", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"VEVO$", "", RegexOptions.IgnoreCase);
        // Only the first comma-separated artist is kept, then brackets and featuring credits are
        // stripped.
        return Clean(s.Split(',')[0]);
    }

    // "[mm:ss.xx] line" pairs; one line may carry several timestamps,
    // e.g. "[00:12.00][01:03.50] chorus".
    public static List<LyricLine>? Parse(string lrc)
    {
        var lines = new List<LyricLine>();
        foreach (var raw in lrc.Split('\n'))
        {
            var matches = TimeTag.Matches(raw);
            if (matches.Count == 0) continue;
            // The text has every time tag stripped, so each timestamp on a line shares the same
            // text, which may be empty.
            var text = TimeTag.Replace(raw, "").Trim();

            foreach (Match m in matches)
            {
                // Seconds may use ':' before the fraction: "58:03" -> 58.03
                double sec = double.Parse(
                    m.Groups[2].Value.Replace(':', '.'),
                    System.Globalization.CultureInfo.InvariantCulture);
                // Minutes and seconds are added separately, so "[1:05.5]" becomes 65.5 seconds;
                // minutes are not limited to 59.
                var time = TimeSpan.FromMinutes(int.Parse(m.Groups[1].Value)) + TimeSpan.FromSeconds(sec);
                lines.Add(new LyricLine(time, text));
            }
        }
        // Sorting is needed because multi-timestamp lines add entries out of order; a chorus at
        // 00:12 and 01:03 interleaves with lines between.
        lines.Sort((x, y) => x.Time.CompareTo(y.Time));
        return lines.Count > 0 ? lines : null;
    }
}
