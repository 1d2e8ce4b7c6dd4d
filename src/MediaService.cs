/*
 * Wraps the Windows system media transport controls so callers can read the current session's
 * track, playback state and timeline as a MediaState, and can send play/pause, next and previous
 * commands. Every public method gets the session through SessionAsync. Cover art is cached per
 * artist-and-title pair, with at most five load attempts per track.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Otocic;

public class MediaService
{
    GlobalSystemMediaTransportControlsSessionManager? _manager;
    string? _artKey;
    BitmapImage? _art;
    int _artTries;

    async Task<GlobalSystemMediaTransportControlsSession?> SessionAsync()
    {
        // The manager is requested on the first call and reused after that, but the current
        // session is looked up again on every call.
        _manager ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        return _manager.GetCurrentSession();
    }

    public async Task<MediaState?> GetAsync()
    {
        GlobalSystemMediaTransportControlsSession? session = await SessionAsync();
        if (session == null)
        {
            return null;
        }
        GlobalSystemMediaTransportControlsSessionMediaProperties? info = await session.TryGetMediaPropertiesAsync();
        if (info == null || string.IsNullOrWhiteSpace(info.Title))
        {
            return null;
        }
        GlobalSystemMediaTransportControlsSessionPlaybackInfo? playback = session.GetPlaybackInfo();
        bool playing = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = session.GetTimelineProperties();
        TimeSpan duration = timeline.EndTime - timeline.StartTime;
        TimeSpan position = timeline.Position - timeline.StartTime;
        // While playing, the reported position is advanced by the time since the timeline was last
        // updated; for example, 30s reported 4s ago gives 34s. The year check skips this when the
        // timestamp holds a very early value.
        if (playing && timeline.LastUpdatedTime.Year > 2000)
        {
            position += DateTimeOffset.Now - timeline.LastUpdatedTime;
        }
        string key = info.Artist + "|" + info.Title;
        // A new artist-and-title pair drops the cached art and restarts the attempt count.
        if (key != _artKey)
        {
            _artKey = key;
            _art = null;
            _artTries = 0;
        }
        // A failed load leaves _art null, so later calls retry until five attempts for the same
        // key are used.
        if (_art == null && info.Thumbnail != null && _artTries < 5)
        {
            _artTries++;
            _art = await LoadArtAsync(info.Thumbnail);
        }
        return new MediaState(info.Title, info.Artist ?? "", info.AlbumTitle ?? "", playing, position, duration, DateTime.Now, _art);
    }

    static async Task<BitmapImage?> LoadArtAsync(IRandomAccessStreamReference reference)
    {
        try
        {
            using IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync();
            using Stream data = stream.AsStreamForRead();
            // The image is decoded at 160px width while the stream is open, then frozen so other
            // threads can use it.
            MemoryStream ms = new();
            await data.CopyToAsync(ms);
            ms.Position = 0;
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 160;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            // Any failure while opening or decoding gives null instead of an exception.
            return null;
        }
    }

    public async Task PlayPauseAsync()
    {
        GlobalSystemMediaTransportControlsSession? session = await SessionAsync();
        // Commands do nothing when there is no current session.
        if (session != null)
        {
            await session.TryTogglePlayPauseAsync();
        }
    }

    public async Task NextAsync()
    {
        GlobalSystemMediaTransportControlsSession? session = await SessionAsync();
        if (session != null)
        {
            await session.TrySkipNextAsync();
        }
    }

    public async Task PreviousAsync()
    {
        GlobalSystemMediaTransportControlsSession? session = await SessionAsync();
        if (session != null)
        {
            await session.TrySkipPreviousAsync();
        }
    }
}
