/*
 * Runs a widget at the top of the primary screen that shows time, battery and the current track as
 * a compact pill, and grows into a wider panel with Home, Chat and Calendar pages. A 250 ms
 * dispatcher timer drives it. Every tick refreshes the clock, the progress bar and the lyric line,
 * and multiples of the tick counter schedule media polling, fullscreen checks, topmost reassertion
 * and battery reads. Settings changes go through OnSettingsChanged, which rebuilds services, page
 * indicators and visibility. Nearly every visual change ends in ResizeIsland, which measures the
 * content and animates the size only when the target actually changed.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Otocic;

public partial class IslandWindow : Window
{
    /// <summary>
    /// Culture used for the clock and calendar strings, so their format does not follow the user's
    /// system locale.
    /// </summary>
    static readonly CultureInfo Hr = new("hr-HR");

    /// <summary>
    /// The expanded panel is measured against this fixed width with unbounded height, so only its
    /// height depends on content.
    /// </summary>
    const double ExpandedWidth = 420;

    enum Page { Home, Chat, Calendar }

    /// <summary>
    /// SetPage reads the title and BuildPageIcons reads the glyph and tooltip, so every Page value
    /// needs an entry here.
    /// </summary>
    static readonly Dictionary<Page, (string Icon, string Title)> PageInfo = new()
    {
        [Page.Home] = ("\uE80F", "Početna"),
        [Page.Chat] = ("\uE8BD", "Claude"),
        [Page.Calendar] = ("\uE787", "Kalendar"),
    };

    readonly Settings _s;
    readonly bool _demo;
    readonly LyricsService _lyrics = new();
    readonly IChatService _chatService = new PreviewChatService();
    /// <summary>
    /// Conversation passed whole to the chat service on each send. It holds user messages and
    /// successful replies, not the greeting or the placeholder bubbles.
    /// </summary>
    readonly List<ChatMessage> _chatHistory = [];

    /// <summary>
    /// At 250 ms per tick, OnTick's modulo checks convert to seconds as ticks divided by 4.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly DispatcherTimer _collapseTimer = new();

    /// <summary>
    /// Stays null while media is disabled; PollMedia and MediaAction then do nothing.
    /// </summary>
    MediaService? _media;
    MediaState? _m;
    List<LyricLine>? _lines;
    /// <summary>
    /// Key of the track whose lyrics are loaded or loading; null forces a load on the next poll.
    /// </summary>
    string? _lyricsKey;
    /// <summary>
    /// Last lyric shown, so the fade animation runs only when the text changes.
    /// </summary>
    string _lastLyric = "";

    bool _expanded;
    bool _polling;
    bool _lyricsLoading;
    bool _chatBusy;
    bool _typing;
    /// <summary>
    /// Stays zero until the first timer tick; UpdateClock uses this to avoid resizing during load.
    /// </summary>
    long _ticks;

    Native.BatteryInfo _battery;
    (double W, double H, bool Classic) _target;

    Page _page = Page.Home;
    /// <summary>
    /// Date the week grid was built for; its default value makes the first clock update build the
    /// grid.
    /// </summary>
    DateTime _calendarDay;

    /// <summary>
    /// Single settings window instance, reset on Closed so the next click creates a fresh one.
    /// </summary>
    SettingsWindow? _settingsWindow;

    public IslandWindow(Settings settings, bool demo = false)
    {
        _s = settings;
        _demo = demo;
        InitializeComponent();

        // Any settings change reruns the full UI rebuild.
        _s.Changed += OnSettingsChanged;
        SourceInitialized += (_, _) => Native.MakeToolWindow(this, true);
        Loaded += OnLoaded;
        // Losing activation ends typing and returns the window to non-activating mode.
        Deactivated += (_, _) => StopTyping();

        _tick.Tick += OnTick;
        _collapseTimer.Tick += (_, _) =>
        {
            _collapseTimer.Stop();
            // The collapse is dropped if the pointer came back, the context menu is open or chat
            // input is active.
            if (!Island.IsMouseOver && !Island.ContextMenu!.IsOpen && !_typing) Collapse();
        };
        // Reposition is marshalled onto this window's dispatcher through Invoke.
        SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.Invoke(Reposition);
        ChatInput.TextChanged += (_, _) => ChatPlaceholder.Visibility =
            ChatInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The greeting is display-only and is never added to _chatHistory.
        AddChatBubble(new ChatMessage(false, "Bok! Ja sam Claude. Pitaj me bilo što."));
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Demo mode skips screen placement, battery reads and the timer; ShowDemo supplies that
        // state instead.
        if (!_demo)
        {
            Reposition();
            UpdateBattery();
        }

        // The first full settings pass runs here, where IsLoaded is true, so ResizeIsland can
        // actually size the island.
        OnSettingsChanged();
        UpdateClock(false);
        if (!_demo) _tick.Start();
    }

    /// <summary>
    /// The page argument is cast straight to Page: 0 Home, 1 Chat, 2 Calendar.
    /// </summary>
    public void ShowDemo(MediaState media, List<LyricLine> lines, Native.BatteryInfo battery, bool expanded, int page = 0)
    {
        _battery = battery;
        _m = media;
        _lines = lines;
        // Cleared so UpdateLyricLine renders the first line even if it matches the previous text.
        _lastLyric = "";
        // In demo mode OnSettingsChanged keeps the supplied _m and _lines instead of clearing
        // them.
        OnSettingsChanged();

        if (expanded)
        {
            Expand();
            SetPage((Page)page, animate: false);
        }
        else
        {
            Collapse();
        }
    }

    void Reposition()
    {
        if (_demo) return;
        // Centers on the primary screen, e.g. a 1920 wide screen and a 420 wide window give Left
        // 750.
        Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
        Top = 0;
    }

    /// <summary>
    /// Multiplier applied by Ms to every animation time; in fast mode 300 ms becomes 180 ms.
    /// </summary>
    double Speed => _s.FastAnimations ? 0.6 : 1.0;
    TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms * Speed);

    void OnSettingsChanged()
    {
        UiKit.SetAccent(_s.Accent);

        // The media service is created once and reused. Disabling media drops both the service and
        // the last state, so UpdateMediaUi hides the music section.
        if (_s.AllowMedia && _s.ShowMusic && !_demo)
            _media ??= new MediaService();
        else if (!_demo)
        {
            _media = null;
            _m = null;
        }

        if (!_s.AllowLyrics || !_s.ShowLyrics)
        {
            if (!_demo) _lines = null;
            // The key is cleared too, so re-enabling lyrics triggers a fresh load instead of
            // matching the old key.
            _lyricsKey = null;
        }
        else if (_lines is null)
        {
            _lyricsKey = null; // natjerat će učitavanje pri sljedećem poll-u
        }

        CompactTime.Visibility = Show(_s.ShowTime);
        BigTime.Visibility = Show(_s.ShowTime);
        DateText.Visibility = Show(_s.ShowDate);

        // Falls back to Home when the current page was disabled, before the indicators are rebuilt
        // around it.
        if (!AvailablePages().Contains(_page)) _page = Page.Home;

        BuildPageIcons();
        SetPage(_page, animate: false);
        UpdateBatteryUi();
        UpdateClock(true);
        UpdateMediaUi();
        PollMedia();

        // Promjena stila prekida animaciju veličine — odmah postaviti točne mjere.
        _target = default;
        // Resetting _target to default makes the comparison in ResizeIsland fail, so the size is
        // reapplied even when it is unchanged.
        ResizeIsland();
    }

    static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    // ---- Timer ---------------------------------------------------------

    void OnTick(object? sender, EventArgs e)
    {
        _ticks++;
        UpdateClock();
        UpdateProgress();
        UpdateLyricLine();

        // Offsets are staggered: polling runs on ticks 4, 8, … and fullscreen checks on 2, 6, …,
        // so each runs once per second but never in the same tick.
        if (_ticks % 4 == 0) PollMedia();                 // ~1 s
        if (_ticks % 4 == 2) CheckFullscreen();
        if (_ticks % 12 == 0) Native.KeepOnTop(this);     // ~3 s
        if (_ticks % 40 == 0) UpdateBattery();            // ~10 s
    }

    void UpdateClock(bool force = false)
    {
        var now = DateTime.Now;
        var t = now.ToString(_s.ShowSeconds ? "HH:mm:ss" : "HH:mm", Hr);
        // Returns early while the displayed text is unchanged, so layout work happens only when
        // the minute, or the second, rolls over.
        if (CompactTime.Text == t && !force) return;

        CompactTime.Text = t;
        BigTime.Text = t;
        DateText.Text = now.ToString("ddd d. MMM", Hr);
        // The week grid is rebuilt only when the date changes, e.g. on the first tick after
        // midnight.
        if (now.Date != _calendarDay) BuildCalendar(now);

        // Before the first tick no resize is requested here; callers such as OnSettingsChanged
        // resize afterwards themselves.
        if (_ticks > 0) ResizeIsland();
    }

    void CheckFullscreen()
    {
        bool hide = _s.HideInFullscreen && Native.FullscreenAppRunning();
        // Hidden keeps the island's layout space, unlike Collapsed.
        Island.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
    }

    void UpdateBattery()
    {
        _battery = Native.Battery();
        UpdateBatteryUi();
    }

    void UpdateBatteryUi()
    {
        // Percent display needs both the battery display and its own setting.
        bool show = _s.ShowBattery && _battery.HasBattery;
        bool pct = show && _s.ShowBatteryPercent;

        CompactBattery.Visibility = Show(show);
        BigBatteryPanel.Visibility = Show(show);
        CompactPercent.Visibility = Show(pct);
        BigPercent.Visibility = Show(pct);
        // Text is set even while hidden, so toggling the percent setting needs no new battery
        // read.
        CompactPercent.Text = BigPercent.Text = _battery.Percent + "%";
        CompactBattery.Update(_battery.Percent, _battery.Charging);
        BigBattery.Update(_battery.Percent, _battery.Charging);

        ResizeIsland();
    }

    // ---- Stranice --------------------------------------------------------

    List<Page> AvailablePages()
    {
        // Home is always present and first. This order defines the indicator order, the wheel
        // order and the slide direction.
        var pages = new List<Page> { Page.Home };
        if (_s.ShowChat) pages.Add(Page.Chat);
        if (_s.ShowCalendar) pages.Add(Page.Calendar);
        return pages;
    }

    void BuildPageIcons()
    {
        PageIcons.Children.Clear();
        var pages = AvailablePages();
        // The indicator row is hidden when Home is the only page.
        PageIcons.Visibility = Show(pages.Count > 1);

        foreach (var p in pages)
        {
            FrameworkElement el;
            if (_s.ShowPageIcons)
            {
                var b = new Button
                {
                    Style = (Style)Application.Current.Resources["IconButton"],
                    Content = PageInfo[p].Icon,
                    ToolTip = PageInfo[p].Title,
                    Width = 34,
                    Height = 26,
                    FontSize = 13,
                    Margin = new Thickness(3, 0, 3, 0),
                    Tag = p,
                };
                // foreach gives each iteration its own p, so each button switches to its own page.
                b.Click += (_, _) => SetPage(p, true);
                el = b;
            }
            else
            {
                var dot = new Border
                {
                    Width = 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Margin = new Thickness(3, 4, 3, 4),
                    Tag = p,
                    Cursor = Cursors.Hand,
                    Background = Brushes.Gray,
                };
                // Handled stops the release from reaching the island's own mouse handlers.
                dot.MouseLeftButtonUp += (_, e) => { SetPage(p, true); e.Handled = true; };
                el = dot;
            }
            PageIcons.Children.Add(el);
        }
        HighlightPageIcon();
    }

    void HighlightPageIcon()
    {
        foreach (FrameworkElement el in PageIcons.Children)
        {
            // Tag holds the Page assigned in BuildPageIcons.
            bool active = (Page)el.Tag! == _page;
            switch (el)
            {
                case Button b when active:
                    b.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
                    break;
                case Button b:
                    b.Background = UiKit.Brush("#1F1F22");
                    break;
                case Border d when active:
                    d.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                    // The active dot widens from 7 to 16 px, becoming a pill.
                    d.Width = 16;
                    break;
                case Border d:
                    d.Background = UiKit.Brush("#55FFFFFF");
                    d.Width = 7;
                    break;
            }
        }
    }

    void SetPage(Page page, bool animate)
    {
        var from = _page;
        _page = page;

        HomePage.Visibility = Show(page == Page.Home);
        ChatPage.Visibility = Show(page == Page.Chat);
        CalendarPage.Visibility = Show(page == Page.Calendar);
        PageTitle.Text = PageInfo[page].Title;
        HighlightPageIcon();

        // Leaving chat gives up keyboard focus and restores non-activating mode.
        if (page != Page.Chat) StopTyping();

        if (animate && from != page)
        {
            var pages = AvailablePages();
            // Moving to a later page slides content in from 40 px right; moving to an earlier
            // page, from 40 px left.
            double dir = pages.IndexOf(page) > pages.IndexOf(from) ? 40 : -40;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            PageShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(dir, 0, Ms(300)) { EasingFunction = ease });
            PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(250)));
        }

        if (page == Page.Chat) ChatScroll.ScrollToEnd();

        ResizeIsland();
        // Resizes again at Loaded priority, after the newly visible page has been laid out, since
        // its measured height may not be final yet.
        Dispatcher.BeginInvoke(ResizeIsland, DispatcherPriority.Loaded);
    }

    void Island_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel over the chat scroll area scrolls messages instead of switching pages.
        if (!_expanded || (_page == Page.Chat && ChatScroll.IsMouseOver)) return;

        var pages = AvailablePages();
        // Wheel down (negative Delta) goes to the next page, e.g. Home to Chat. At either end the
        // index falls outside the list and nothing changes.
        int next = pages.IndexOf(_page) + (e.Delta < 0 ? 1 : -1);
        if (next >= 0 && next < pages.Count) SetPage(pages[next], true);
        e.Handled = true;
    }

    void BuildCalendar(DateTime now)
    {
        _calendarDay = now.Date;
        CalDay.Text = now.ToString("d. MMM", Hr);
        CalWeekday.Text = Hr.TextInfo.ToTitleCase(now.ToString("dddd", Hr));
        CalYear.Text = now.ToString("MMMM yyyy.", Hr);
        CalWeekNo.Text = ISOWeek.GetWeekOfYear(now) + ". tjedan u godini";

        WeekGrid.Children.Clear();
        // Steps back to Monday: Sunday is 0, so (0+6)%7 = 6 days back; Wednesday is 3, giving 2.
        var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        // Monday-first initials, one per column, matching the seven day cells below.
        foreach (var d in new[] { "P", "U", "S", "Č", "P", "S", "N" })
            WeekGrid.Children.Add(new TextBlock
                { Text = d, FontSize = 11, Foreground = UiKit.Muted, HorizontalAlignment = HorizontalAlignment.Center });

        for (int i = 0; i < 7; i++)
        {
            var date = monday.AddDays(i);
            bool today = date == now.Date;
            var cell = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new TextBlock
                {
                    Text = date.Day.ToString(),
                    FontSize = 12,
                    FontWeight = today ? FontWeights.Bold : FontWeights.Normal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = i >= 5 && !today ? UiKit.Brush("#FF8A80") : Brushes.White,
                },
            };
            // Today gets the accent circle through a resource reference, so it follows accent
            // changes.
            if (today) cell.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            WeekGrid.Children.Add(cell);
        }
    }

    // ---- Tipkanje -------------------------------------------------------
    // Widget je non-activating; za tipkanje mu privremeno dajemo fokus.

    void ChatInput_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The first click switches to activating mode and takes focus; later clicks while typing
        // are left alone.
        if (!_typing)
        {
            _typing = true;
            Native.SetNoActivate(this, false);
            Activate();
            ChatInput.Focus();
        }
    }

    void StopTyping()
    {
        if (!_typing) return;
        _typing = false;
        Native.SetNoActivate(this, true);
        Keyboard.ClearFocus();
        // Schedules a collapse only if the pointer is outside; otherwise MouseLeave schedules it
        // later.
        if (!Island.IsMouseOver) _collapseTimer.Start();
    }

    void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends but keeps typing mode; only Escape, deactivation or leaving chat ends it.
        if (e.Key == Key.Enter)
        {
            SendChat();
            return;
        }
        if (e.Key == Key.Escape) StopTyping();
    }

    void ChatSend_Click(object sender, RoutedEventArgs e) => SendChat();

    async void SendChat()
    {
        var text = ChatInput.Text.Trim();
        // While a reply is pending, the text stays in the box and nothing is sent.
        if (text.Length == 0 || _chatBusy) return;

        _chatBusy = true;
        ChatInput.Clear();
        var user = new ChatMessage(true, text);
        _chatHistory.Add(user);
        AddChatBubble(user);
        // Placeholder bubble that is later overwritten in place with the reply or error text.
        var typing = AddChatBubble(new ChatMessage(false, "…"));

        try
        {
            // The await resumes on the UI thread, so the bubble can be edited directly. On failure
            // the user message stays in _chatHistory without a reply.
            string reply = await _chatService.SendAsync(_chatHistory, CancellationToken.None);
            _chatHistory.Add(new ChatMessage(false, reply));
            ((TextBlock)((Border)typing).Child).Text = reply;
        }
        catch (Exception ex)
        {
            ((TextBlock)((Border)typing).Child).Text = "Greška: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so chat is usable again after both success and error.
            _chatBusy = false;
            ChatScroll.ScrollToEnd();
        }
    }

    Border AddChatBubble(ChatMessage m)
    {
        // The user's messages are right-aligned on the accent color, the assistant's are
        // left-aligned on grey; the 60 px margin on the opposite side limits bubble width.
        var b = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(m.FromUser ? 60 : 0, 3, m.FromUser ? 0 : 60, 3),
            HorizontalAlignment = m.FromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
        };
        if (m.FromUser) b.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        else b.Background = UiKit.Brush("#1F1F22");

        ChatMessages.Children.Add(b);
        ChatScroll.ScrollToEnd();
        return b;
    }

    // ---- Glazba ---------------------------------------------------------

    async void PollMedia()
    {
        // The busy flag prevents overlapping polls when a query takes longer than a second.
        if (_polling || _media is null) return;
        _polling = true;
        try
        {
            var m = await _media.GetAsync();
            // Only a change of key, playing flag or art refreshes the whole UI. Position moves are
            // handled by UpdateProgress on every tick.
            bool songChanged = m?.Key != _m?.Key || m?.Playing != _m?.Playing || m?.Art != _m?.Art;
            _m = m;
            if (songChanged) UpdateMediaUi();
            // LoadLyrics returns without touching _lyricsKey while another load runs, so the next
            // poll retries.
            if (m is not null && m.Key != _lyricsKey) LoadLyrics(m);
        }
        catch
        {
            // A failed query is treated as nothing playing.
            _m = null;
            UpdateMediaUi();
        }
        finally
        {
            _polling = false;
        }
    }

    async void LoadLyrics(MediaState m)
    {
        if (!_s.AllowLyrics || !_s.ShowLyrics || _lyricsLoading) return;
        // The key is set before the await so later polls do not start a duplicate load for this
        // track.
        _lyricsKey = m.Key;
        // Old lines are cleared at once so the previous song's lyrics disappear while loading.
        _lines = null;
        _lyricsLoading = true;
        try
        {
            var lines = await _lyrics.GetAsync(m.Artist, m.Title, m.Duration);
            // The result is applied only if no other track's load has changed _lyricsKey during
            // the await and the track is still the current one. Otherwise lines from a previous
            // song could appear under the current one; clearing the key loads the current track's.
            if (_lyricsKey == m.Key && _m?.Key == m.Key) _lines = lines;
            else _lyricsKey = null;
        }
        finally { _lyricsLoading = false; }
        UpdateMediaUi();
    }

    void UpdateMediaUi()
    {
        // True only when a state exists, it came from a live service or demo, and music is shown;
        // this also guarantees _m is non-null below.
        bool has = _m is not null && (_media is not null || _demo) && _s.ShowMusic;

        MiniArtBox.Visibility = Show(has);
        CompactEq.Visibility = Show(has);
        MusicPanel.Visibility = Show(has);
        CompactEq.SetPlaying(has && _m!.Playing);
        BigEq.SetPlaying(has && _m!.Playing);

        if (has)
        {
            var art = _m!.Art;
            // Missing art gets a plain grey brush with the placeholder glyph visible.
            var brush = art is null ? UiKit.Brush("#2C2C2E") as Brush : new ImageBrush(art) { Stretch = Stretch.UniformToFill };
            MiniArtBox.Background = brush;
            BigArtBox.Background = brush;
            MiniArtGlyph.Visibility = Show(art is null);
            BigArtGlyph.Visibility = Show(art is null);

            SongTitle.Text = _m.Title;
            SongArtist.Text = _m.Artist;
            PlayPauseButton.Content = _m.Playing ? "\uE769" : "\uE768";
            PlayPauseButton.ToolTip = _m.Playing ? "Pauza" : "Pusti";
            // The progress row is hidden when the duration is zero or unknown.
            ProgressRow.Visibility = Show(_m.Duration > TimeSpan.Zero);
        }

        bool lyrics = has && _s.ShowLyrics && _s.AllowLyrics && _lines is not null;
        LyricsPanel.Visibility = Show(lyrics);

        // Checked in order of cause: music off, then not permitted, then nothing playing. The hint
        // is empty when music is showing.
        MusicHint.Text = !_s.ShowMusic
            ? "Glazba je isključena u postavkama."
            : !_s.AllowMedia
                ? "Glazba nije dopuštena. Klikni lokot gore desno da je uključiš."
                : !has
                    ? "Trenutno ništa ne svira. Pusti pjesmu u Spotifyju, YouTubeu ili drugoj aplikaciji."
                    : "";
        MusicHint.Visibility = Show(MusicHint.Text.Length > 0);

        UpdateProgress();
        UpdateLyricLine();
        ResizeIsland();
    }

    void UpdateProgress()
    {
        if (_m is null || _m.Duration <= TimeSpan.Zero) return;
        var pos = _m.LivePosition;
        PosText.Text = Format(pos);
        DurText.Text = "-" + Format(_m.Duration - pos);
        double w = ProgressTrack.ActualWidth;
        // The fill is a clamped fraction of the track, e.g. 90 s of 180 s on a 300 px track gives
        // 150 px. Before layout ActualWidth is 0 and the fill is left unchanged.
        if (w > 0) ProgressFill.Width = w * Math.Clamp(pos / _m.Duration, 0, 1);
    }

    /// <summary>
    /// Under an hour this gives m:ss with truncated minutes, e.g. 3:07. An hour or more gives
    /// h:mm:ss, e.g. 1:02:05.
    /// </summary>
    static string Format(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    void UpdateLyricLine()
    {
        if (_lines is null || _m is null || LyricsPanel.Visibility != Visibility.Visible) return;

        var pos = _m.LivePosition + _tick.Interval; // vidi se prije pjevanja
        // Index of the last line already reached, or -1 before the first one. E.g. at 12.25 s with
        // lines at 10 s and 15 s, the 10 s line is current and the 15 s line is next.
        int i = _lines.FindLastIndex(l => l.Time <= pos);
        string now = i >= 0 && _lines[i].Text.Length > 0 ? _lines[i].Text : "♪";
        string next = i + 1 < _lines.Count ? _lines[i + 1].Text : "";
        // Only the current text is compared, so repeated identical lines do not re-animate.
        if (now == _lastLyric) return;

        _lastLyric = now;
        LyricNow.Text = now;
        LyricNext.Text = next;
        LyricNow.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, Ms(300)));
    }

    async void PlayPause_Click(object sender, RoutedEventArgs e) => await MediaAction(m => m.PlayPauseAsync());
    async void Next_Click(object sender, RoutedEventArgs e) => await MediaAction(m => m.NextAsync());
    async void Prev_Click(object sender, RoutedEventArgs e) => await MediaAction(m => m.PreviousAsync());

    async Task MediaAction(Func<MediaService, Task> action)
    {
        if (_media is null) return;
        // Control errors are ignored. The 250 ms pause gives the player time to change before the
        // re-poll updates the play/pause icon.
        try { await action(_media); } catch { }
        await Task.Delay(250);
        PollMedia();
    }

    // ---- Animacije ------------------------------------------------------

    void Island_MouseEnter(object sender, MouseEventArgs e)
    {
        _collapseTimer.Stop();
        if (_s.ExpandOnHover) Expand();
    }

    void Island_MouseLeave(object sender, MouseEventArgs e)
    {
        // While typing the island stays open until StopTyping schedules the collapse.
        if (_typing) return;
        // Hover mode collapses after 350 ms; click mode waits 900 ms.
        _collapseTimer.Interval = TimeSpan.FromMilliseconds(_s.ExpandOnHover ? 350 : 900);
        _collapseTimer.Start();
    }

    void Island_Click(object sender, MouseButtonEventArgs e)
    {
        // A click toggles only in click mode when not typing; otherwise it only expands, which
        // does nothing if already expanded.
        if (_expanded && !_s.ExpandOnHover && !_typing) Collapse();
        else Expand();
    }

    void Expand()
    {
        if (_expanded) return;
        _expanded = true;
        Expanded.Visibility = Visibility.Visible;
        Fade(Compact, 0, delayMs: 0, durationMs: 120);
        // Crossfade: compact fades out over 120 ms while the expanded panel fades in starting at
        // 110 ms.
        Fade(Expanded, 1, delayMs: 110, durationMs: 260);
        ResizeIsland();
        UpdateProgress();
    }

    void Collapse()
    {
        if (!_expanded) return;
        _expanded = false;
        StopTyping();
        var anim = Fade(Expanded, 0, delayMs: 0, durationMs: 110);
        anim.Completed += (_, _) =>
        {
            // Completed can fire after a re-expand; this check keeps the panel visible in that
            // case.
            if (!_expanded) Expanded.Visibility = Visibility.Collapsed;
        };
        Fade(Compact, 1, delayMs: 130, durationMs: 220);
        ResizeIsland();
    }

    DoubleAnimation Fade(UIElement el, double to, int delayMs, int durationMs)
    {
        // Only the target value is given, so a fade starts from the current opacity and an
        // interrupted fade continues smoothly.
        var anim = new DoubleAnimation(to, Ms(durationMs)) { BeginTime = Ms(delayMs) };
        el.BeginAnimation(OpacityProperty, anim);
        return anim;
    }

    /// <summary>Stabilna animacija veličine: drži se ciljne izmjere.</summary>
    void ResizeIsland()
    {
        // Before load, measurement is meaningless, and OnLoaded sizes the island itself.
        if (!IsLoaded) return;

        double w, h, r;
        if (_expanded)
        {
            Expanded.InvalidateMeasure();
            // PageHost cacheira svoj desired size; promjena visibility-ja ga ne invalidira.
            PageHost.InvalidateMeasure();
            // Flushes pending layout so the measure below sees the current page visibility.
            UpdateLayout();
            Expanded.Measure(new Size(ExpandedWidth, double.PositiveInfinity));
            w = ExpandedWidth;
            h = Math.Ceiling(Expanded.DesiredSize.Height);
            r = 28;
        }
        else
        {
            var inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
            CompactLeft.Measure(inf);
            CompactRight.Measure(inf);
            // The width is both halves plus 28 and 36 px of fixed spacing, at least 130; e.g.
            // halves of 40 and 50 give 154.
            w = Math.Max(130, CompactLeft.DesiredSize.Width + CompactRight.DesiredSize.Width + 28 + 36);
            h = 38;
            r = 19;
        }

        bool classic = _s.Classic;
        // Skips when the target is within half a pixel and the style is the same, so repeated
        // calls do not restart a running animation.
        if (Math.Abs(_target.W - w) < 0.5 && Math.Abs(_target.H - h) < 0.5 && _target.Classic == classic)
            return;

        _target = (w, h, classic);

        // Classic style sits flush with the top edge with only the bottom corners rounded;
        // otherwise the island floats 8 px down, fully rounded.
        Island.Margin = new Thickness(0, classic ? 0 : 8, 0, 0);
        Island.CornerRadius = classic
            ? new CornerRadius(0, 0, r, r)
            : new CornerRadius(r);

        // A small BackEase amplitude overshoots slightly before settling.
        var ease = new BackEase { Amplitude = 0.30, EasingMode = EasingMode.EaseOut };
        var dur = Ms(_expanded ? 460 : 380);
        // Only target values are given, so the size animates from its current, possibly
        // mid-flight, value.
        Island.BeginAnimation(WidthProperty, new DoubleAnimation(w, dur) { EasingFunction = ease });
        Island.BeginAnimation(HeightProperty, new DoubleAnimation(h, dur) { EasingFunction = ease });
    }

    void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_s, "general");
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        // Also brings an already open window to the front.
        _settingsWindow.Activate();
    }

    void Quit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
}
