using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Otocic;

// Snapshot of the system's "now playing" session.
public record MediaState(
    string Title,
    string Artist,
    string Album,
    bool Playing,
    TimeSpan Position,
    TimeSpan Duration,
    DateTime FetchedAt,      // when Position was observed (for interpolation)
    System.Windows.Media.Imaging.BitmapImage Art)
{
    // Stable per-track key so the poll loop can tell "new track" from
    // "same track, fresh position report".
    public string Key => Artist + "|" + Title;

    // Position observed at snapshot time + wall-clock elapsed since
    // capture. GSMTC only reports every few seconds, so the raw value
    // looks frozen between reports; we extrapolate forward instead,
    // clamped to the track length and never below zero.
    public TimeSpan LivePosition
    {
        get
        {
            // When paused the stored position is used as is, since nothing moves between reports.
            var pos = Playing
                ? Position + (DateTime.Now - FetchedAt)
                : Position;
            // A zero duration means unknown length, so no upper clamp is applied.
            if (Duration > TimeSpan.Zero && pos > Duration) pos = Duration;
            // Negative results are raised to zero, so callers never see a time before the start.
            return pos < TimeSpan.Zero ? TimeSpan.Zero : pos;
        }
    }
}
