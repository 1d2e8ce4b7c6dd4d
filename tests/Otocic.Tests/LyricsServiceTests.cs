using System.Net;
using System.Net.Sockets;
using Lrclib;
using Otocic;
using Xunit;

// The lrclib stand-in on a free local port. LyricsService's shared HttpClient reads
// OTOCIC_LRCLIB_URL once, so the variable is set before the first LyricsService is used.
public sealed class LrclibServer : IDisposable
{
    readonly int _port;
    HttpListener _listener;

    public LrclibServer()
    {
        // Port 0 lets the OS choose a free port; stopping the probe releases it for the stub to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("OTOCIC_LRCLIB_URL", $"http://localhost:{_port}/");
        _listener = LrclibStub.Start(_port);
    }

    public void Stop() => _listener.Close();

    /// <summary>
    /// Restarting binds the same port, so the URL that LyricsService already read stays valid.
    /// </summary>
    public void Restart() => _listener = LrclibStub.Start(_port);

    public void Dispose() => _listener.Close();
}

public class LyricsServiceTests(LrclibServer server) : IClassFixture<LrclibServer>
{
    readonly LyricsService _lyrics = new();

    static TimeSpan Seconds(double s) => TimeSpan.FromSeconds(s);

    [Fact]
    public async Task BracketedTagAndTopicArtistAreCleanedAway()
    {
        var lines = await _lyrics.GetAsync("Ana Horvat - Topic", "Ljetna kiša (Official Video)", Seconds(200));

        Assert.Equal("Kiša pada po krovovima", lines![0].Text);
    }

    [Fact]
    public async Task ArtistDashTitleIsFoundThroughTheSplit()
    {
        var lines = await _lyrics.GetAsync("Glazbeni kanal", "Luka Babić - Svjetionik", Seconds(185));

        Assert.Equal("Na kraju mola jedno svjetlo", lines![0].Text);
    }

    [Fact]
    public async Task FreeTextSearchIsTheLastResort()
    {
        // "Babić Luka" is no artist_name of the entry, and the title has no dash to split.
        var lines = await _lyrics.GetAsync("Babić Luka", "Svjetionik", Seconds(185));

        Assert.NotNull(lines);
    }

    [Fact]
    public async Task EntryMoreThanTenSecondsFromTheTrackLengthIsRefused()
    {
        // Written as 231 + 11 so that the 11-second gap, one past the ten allowed, stays visible.
        Assert.Null(await _lyrics.GetAsync("Sjeverni vjetar", "Noćni tramvaj", Seconds(231 + 11)));
    }

    [Fact]
    public async Task LineWithSeveralTimeTagsGivesEntriesInTimeOrder()
    {
        var lines = (await _lyrics.GetAsync("Ana Horvat", "Ljetna kiša", Seconds(200)))!;

        Assert.Equal(new[] { 5.0, 11.2, 18.5, 24.8, 31.0, 36.4, 42.0, 48.5 },
            lines.Select(l => l.Time.TotalSeconds));
        // Equal texts at indices 2 and 6 come from one line carrying two time tags, which time
        // ordering places apart.
        Assert.Equal(lines[2].Text, lines[6].Text);
        Assert.Equal("", lines[5].Text);
    }

    [Fact]
    public async Task UnreachableServerGivesNullAndIsAskedAgainWhileAFoundResultIsKept()
    {
        server.Stop();
        try
        {
            // With the server down, the lookup returns null instead of throwing.
            Assert.Null(await _lyrics.GetAsync("Ana Horvat", "Ljetna kiša", Seconds(200)));
        }
        finally { server.Restart(); }

        // After the restart the same request succeeds, so the earlier failure was not remembered.
        Assert.NotNull(await _lyrics.GetAsync("Ana Horvat", "Ljetna kiša", Seconds(200)));

        server.Stop();
        try
        {
            // With the server stopped again the request still succeeds, so the lines come from
            // LyricsService's own store, not the server.
            Assert.NotNull(await _lyrics.GetAsync("Ana Horvat", "Ljetna kiša", Seconds(200)));
        }
        finally { server.Restart(); }
    }
}
