// Stand-in for lrclib.net, which these machines can't reach: a small local server for
// `GET /api/search` as Otocic's LyricsService calls it (track_name with an optional artist_name,
// or q). It answers a JSON array of the entries in songs.json that match, case-insensitively.
// Start it with its port (`dotnet run --project stubs/Lrclib -- 5099`) and point the program at it
// with OTOCIC_LRCLIB_URL=http://localhost:5099/.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Lrclib;

public static class LrclibStub
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5099;
        Start(port);
        Console.WriteLine($"lrclib stand-in on http://localhost:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves songs.json (beside the program) until the listener is closed.</summary>
    public static HttpListener Start(int port)
    {
        using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "songs.json")));
        var songs = data.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                Answer(ctx, songs);
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext ctx, List<JsonElement> songs)
    {
        var query = HttpUtility.ParseQueryString(ctx.Request.Url!.Query);
        if (ctx.Request.Url.AbsolutePath != "/api/search")
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        var found = songs.Where(s => Matches(s, query["track_name"], query["artist_name"], query["q"]));
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(found));
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    // track_name (and artist_name, when given) must equal the entry's; every word of q must stand
    // in the entry's title or artist.
    static bool Matches(JsonElement song, string? track, string? artist, string? q)
    {
        var title = song.GetProperty("trackName").GetString()!;
        var name = song.GetProperty("artistName").GetString()!;
        if (track != null)
            return Same(title, track) && (string.IsNullOrEmpty(artist) || Same(name, artist));
        if (q == null) return false;
        var words = (title + " " + name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => words.Contains(word, StringComparer.OrdinalIgnoreCase));
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
