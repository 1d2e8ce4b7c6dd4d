/*
 * Otočić for Windows – settings.
 *
 * One window with a sidebar.  The "About" group has its own panel in the
 * sidebar.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Otocic;

public partial class SettingsWindow : Window
{
    private readonly Settings _s;
    private readonly Dictionary<string, (string Title, string Glyph, string Color, Action Build)> _pages;
    private readonly List<(Border Item, string Key)> _navItems = new();
    private string _current = "";

    /// <summary>
    /// startPage has to be one of the keys in _pages. OpenPage indexes the dictionary directly, so
    /// an unknown key throws KeyNotFoundException here.
    /// </summary>
    public SettingsWindow(Settings settings, string startPage = "general")
    {
        _s = settings;
        // InitializeComponent must run before the page table and the loop below, because Nav,
        // AboutNav, Body and Scroll come from the markup it loads.
        InitializeComponent();
        // The title bar call waits for SourceInitialized, which is when the window's native handle
        // first exists.
        SourceInitialized += (_, _) => Native.DarkTitleBar(this);

        // Each entry holds the sidebar title, icon glyph, badge colour and the method that fills
        // Body. The Build methods run only when their page is opened, never here.
        _pages = new()
        {
            ["general"]     = ("Općenito",     "\uE713", "#8E8E93", BuildGeneral),
            ["appearance"]  = ("Izgled",       "\uE790", "#3B82F6", BuildAppearance),
            ["display"]     = ("Prikaz",       "\uE7F4", "#A855F7", BuildDisplay),
            ["music"]       = ("Glazba i tekst","\uE8D6","#EC4899", BuildMusic),
            ["pages"]       = ("Stranice",     "\uE8A9", "#F97316", BuildPages),
            ["chat"]        = ("Claude chat",  "\uE8BD", "#14B8A6", BuildChat),
            ["permissions"] = ("Dozvole",      "\uE72E", "#22C55E", BuildPermissions),
            ["about"]       = ("O aplikaciji", "\uE946", "#6B7280", BuildAbout),
        };

        // The constructor adds one sidebar row per table entry, in the order it enumerates the
        // table. The "about" row goes into the separate AboutNav panel and every other row goes
        // into Nav.
        foreach (var (key, p) in _pages)
            (key == "about" ? AboutNav : Nav).Children.Add(NavItem(key, p.Title, p.Glyph, p.Color));
        // NavItem has already registered every row in _navItems at this point, so OpenPage can
        // highlight the start row.
        OpenPage(startPage);
    }

    // ---- sidebar ------------------------------------------------------------
    private Border NavItem(string key, string title, string glyph, string color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
            Background = UiKit.Brush(color),
            Child = new TextBlock
            {
                Text = glyph, FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        row.Children.Add(badge);
        row.Children.Add(new TextBlock { Text = title, FontSize = 14, Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center });

        var item = new Border
        {
            Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand,
            Background = Brushes.Transparent, // so the whole row, not just the text, takes the click
        };
        // A click always rebuilds the page, even when it is already open, because OpenPage does
        // not check _current.
        item.MouseLeftButtonUp += (_, _) => OpenPage(key);
        // Hover tinting applies only to rows that are not current, so it never overwrites the
        // selected row's highlight. MouseLeave clears the tint only for those same rows.
        item.MouseEnter += (_, _) => { if (_current != key) item.Background = UiKit.Brush("#232327"); };
        item.MouseLeave += (_, _) => { if (_current != key) item.Background = Brushes.Transparent; };
        // This registration lets OpenPage repaint every row's background in one pass.
        _navItems.Add((item, key));
        return item;
    }

    public void OpenPage(string key)
    {
        // Sets the current key first, since the hover handlers and the style and colour click
        // handlers all read _current.
        _current = key;
        // Every row is repainted: the current one gets the highlight and the rest turn
        // transparent. This also clears a stale hover tint or highlight left on the previously
        // selected row.
        foreach (var (item, k) in _navItems)
            item.Background = k == key ? UiKit.Brush("#2C2C31") : Brushes.Transparent;

        // Each page is rebuilt from scratch. Group and Note append to Body, so a Build method's
        // controls land below the title added next.
        Body.Children.Clear();
        var page = _pages[key];
        Body.Children.Add(new TextBlock
        {
            Text = page.Title, FontSize = 26, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        });

        // The page reads _s while building, so its switches and cards show current values each
        // time it opens.
        page.Build();
        // Scrolls back to the top, including when the same page is reopened after a style or
        // colour click.
        Scroll.ScrollToTop();
    }

    // ---- pages --------------------------------------------------------------

    private void BuildGeneral()
    {
        // The start-with-Windows switch reads and writes through Installer rather than _s. The
        // Switch wrapper still calls _s.Notify after it runs.
        Group("Pokretanje",
            Switch("Pokreni s Windowsima", "Otočić se sam upali kad upališ računalo.",
                Installer.StartsWithWindows, v => Installer.SetStartWithWindows(v)),
            Switch("Sakrij u igrama i videu preko cijelog ekrana", "Da ti otočić ne smeta dok igraš.",
                _s.HideInFullscreen, v => _s.HideInFullscreen = v));

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        // Only one of the install or uninstall buttons is shown, chosen from Installer.IsInstalled
        // at build time.
        if (Installer.IsInstalled)
            actions.Children.Add(TextButton("Ukloni s računala", false, () =>
            {
                Installer.Uninstall();
                // After Uninstall, the app shuts down only if the settings folder is gone.
                // Otherwise it keeps running.
                if (!Directory.Exists(Settings.Folder)) Application.Current.Shutdown();
            }));
        else
            actions.Children.Add(TextButton("Instaliraj na računalo", true, () =>
            {
                // The result of Install is passed to RestartFrom. An exception from either call is
                // shown in a message box, and the window stays open.
                try { ((App)Application.Current).RestartFrom(Installer.Install()); }
                catch (Exception ex) { MessageBox.Show("Instalacija nije uspjela: " + ex.Message, "Otočić"); }
            }));
        // The close button is added in both cases.
        actions.Children.Add(TextButton("Zatvori Otočić", false, () => Application.Current.Shutdown()));

        Group("Aplikacija", actions);
    }

    private void BuildAppearance()
    {
        // Two cards, side by side: "Klasično" spojen s računalom ili lebdeći.
        var styles = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 10) };
        // The first argument is the value written to NotchStyle when the card is clicked.
        styles.Children.Add(StyleCard("Classic", "Klasično", "Spojen s vrhom ekrana"));
        styles.Children.Add(StyleCard("Floating", "Lebdeće", "Lebdi malo ispod vrha"));
        Group("Stil otočića", styles);

        // Index 0 means hover: ExpandOnHover true selects segment 0, and clicking segment 0 sets
        // it back to true.
        Group("Otočić",
            Row("Otvaranje", Segmented(new[] { "Prijelaz mišem", "Klik" }, _s.ExpandOnHover ? 0 : 1,
                i => _s.ExpandOnHover = i == 0)),
            Switch("Ikone stranica", "Na dnu otvorenog otočića: ikone umjesto točkica.",
                _s.ShowPageIcons, v => _s.ShowPageIcons = v));

        // Here the mapping is reversed: segment 1 is fast. For example, FastAnimations false
        // selects segment 0 ("Normalno").
        Group("Pokreti", Row("Brzina animacije",
            Segmented(new[] { "Normalno", "Brzo" }, _s.FastAnimations ? 1 : 0, i => _s.FastAnimations = i == 1)));

        Group("Boja", Swatches());
    }

    private void BuildDisplay()
    {
        // A null description is passed straight on to UiKit.Switch.
        Group("Vrijeme",
            Switch("Sat", null, _s.ShowTime, v => _s.ShowTime = v),
            Switch("Sekunde", null, _s.ShowSeconds, v => _s.ShowSeconds = v),
            Switch("Datum", "U zaglavlju otvorenog otočića.", _s.ShowDate, v => _s.ShowDate = v));

        Group("Baterija",
            Switch("Baterija", "Na stolnom računalu bez baterije se ne prikazuje.", _s.ShowBattery, v => _s.ShowBattery = v),
            Switch("Postotak", null, _s.ShowBatteryPercent, v => _s.ShowBatteryPercent = v));
    }

    private void BuildMusic()
    {
        Group("Glazba",
            Switch("Prikaži glazbu", "Pjesma, omot, gumbi za pauzu i preskakanje.", _s.ShowMusic, v => _s.ShowMusic = v),
            Switch("Tekst pjesme", "Redak koji se upravo pjeva, ispod pjesme.",
                _s.ShowLyrics, v => _s.ShowLyrics = v));

        // The note is chosen when the page is built. If either AllowMedia or AllowLyrics is false,
        // it points to the permissions page. Toggling those flags there shows up here the next
        // time this page opens.
        if (!_s.AllowMedia || !_s.AllowLyrics)
            Note("Za glazbu i tekst treba i dozvola: vidi \"Dozvole\" u izborniku lijevo.");
        else
            Note("Radi sa Spotifyjem, YouTubeom u pregledniku, Windows Media Playerom i drugim aplikacijama.");
    }

    private void BuildPages()
    {
        Note("Otvoreni otočić ima stranice. Mijenjaš ih ikonama na dnu ili kotačićem miša.");
        // The first switch is always on and its check control is disabled, so its empty setter is
        // not reached from the UI.
        Group("Stranice",
            Switch("Početna (glazba)", "Uvijek uključena.", true, _ => { }, enabled: false),
            Switch("Claude chat", null, _s.ShowChat, v => _s.ShowChat = v),
            Switch("Kalendar", "Današnji datum i ovaj tjedan.", _s.ShowCalendar, v => _s.ShowCalendar = v));
    }

    private void BuildChat()
    {
        Note("Uskoro: ovdje ćeš upisati Anthropic API ključ i chat u otočiću će pravo odgovarati. Za sada je chat samo pregled izgleda.");
        // The text box is disabled, and nothing in this window reads its Text.
        Group("Spajanje",
            new TextBox { Text = "API ključ (uskoro)", IsEnabled = false, Margin = new Thickness(0, 10, 0, 10),
                Padding = new Thickness(10, 8, 10, 8), Background = UiKit.Brush("#2C2C2E"),
                Foreground = UiKit.Muted, BorderThickness = new Thickness(0) });
    }

    private void BuildPermissions()
    {
        // These two flags are the ones BuildMusic checks to pick its note.
        Group("Što Otočić smije",
            Switch("Glazba koja svira", "Čitanje pjesme i upravljanje njome. Ništa ne ide na internet.",
                _s.AllowMedia, v => _s.AllowMedia = v),
            Switch("Tekst pjesme s interneta",
                "Naziv pjesme i izvođač šalju se na lrclib.net.",
                _s.AllowLyrics, v => _s.AllowLyrics = v));
    }

    private void BuildAbout()
    {
        // The image sets only its Width; the default Uniform stretch scales the height to match.
        var icon = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/otocic.png")),
            Width = 64, HorizontalAlignment = HorizontalAlignment.Left,
        };
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock
        {
            Text = $"Otočić {Installer.Version}", FontSize = 18, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 2),
        });
        // The install wording reflects Installer.IsInstalled at the moment the page is built.
        stack.Children.Add(new TextBlock
        {
            Text = Installer.IsInstalled ? "Instaliran na ovo računalo." : "Nije instaliran (pokrenut iz preuzete datoteke).",
            Foreground = UiKit.Muted,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Web i forum: islet.example", Foreground = UiKit.Muted,
            Margin = new Thickness(0, 10, 0, 0),
        });
        Group("Informacije", stack);
    }

    // ---- building blocks ----------------------------------------------------
    private void Group(string title, params FrameworkElement[] rows)
    {
        // Appends a section title, then one card with the rows stacked in argument order. Passing
        // no rows yields an empty card.
        Body.Children.Add(UiKit.SectionTitle(title));
        var stack = new StackPanel();
        foreach (var r in rows) stack.Children.Add(r);
        Body.Children.Add(UiKit.Card(stack));
    }

    /// <summary>
    /// Appends directly to Body, so a note appears exactly where it is called, between groups.
    /// </summary>
    private void Note(string text) => Body.Children.Add(new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = UiKit.Muted,
        FontSize = 13, Margin = new Thickness(0, 6, 0, 0),
    });

    private FrameworkElement Switch(string title, string? description, bool value, Action<bool> set, bool enabled = true)
    {
        // Every toggle runs the caller's setter first and then _s.Notify, so _s already holds the
        // new value when Notify is called.
        var (root, check) = UiKit.Switch(title, description, value, v => { set(v); _s.Notify(); });
        // Only the check control is disabled; the returned root, with its title and description,
        // stays as it is.
        check.IsEnabled = enabled;
        return root;
    }

    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        // The label and the control share the grid's single cell. The label stays left and the
        // control is pushed right, so they overlap if both are wide.
        var row = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        row.Children.Add(new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        control.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// The choice lives in the captured parameter selected, which clicks overwrite. Repaint always
    /// reflects the latest click without any field on the window.
    /// </summary>
    private FrameworkElement Segmented(string[] options, int selected, Action<int> onChange)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var segment = new Border
        {
            Background = UiKit.Brush("#2C2C2E"), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(3), Child = panel,
        };
        var items = new List<Border>();

        void Repaint()
        {
            for (int i = 0; i < items.Count; i++)
            {
                // A resource reference is used instead of a fixed brush, so the highlight follows
                // AccentBrush if that resource changes. If selected is out of range, no segment is
                // highlighted.
                if (i == selected) items[i].SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                else items[i].Background = Brushes.Transparent;
            }
        }

        for (int i = 0; i < options.Length; i++)
        {
            // The loop variable i is shared across iterations, so each click handler needs its own
            // copy. Otherwise every handler would see options.Length.
            int index = i;
            var item = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(14, 5, 14, 5),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = options[i], FontSize = 13 },
            };
            // Order on click: store the index, repaint, run the setter, then Notify. Unlike the
            // style cards and swatches, this does not rebuild the page.
            item.MouseLeftButtonUp += (_, _) => { selected = index; Repaint(); onChange(index); _s.Notify(); };
            items.Add(item);
            panel.Children.Add(item);
        }
        // This initial paint highlights the segment passed in by the caller.
        Repaint();
        return segment;
    }

    // One selectable preview card: a notch (black pill, or one "hung" from the
    // top edge), the time, and a dot, over a wallpaper-ish background.
    private FrameworkElement StyleCard(string value, string title, string description)
    {
        // A card is chosen when NotchStyle equals its value. The Classic card is also chosen when
        // _s.Classic is true and NotchStyle is not "Floating". For example, NotchStyle "" with
        // Classic true marks only the Classic card.
        bool chosen = _s.NotchStyle == value || (value == "Classic" && _s.Classic && _s.NotchStyle != "Floating");
        // A hung notch sits flush at the top with only its bottom corners rounded. Otherwise it
        // floats 9 px lower with all corners rounded.
        bool hung = value == "Classic";

        // ClipToBounds cuts off anything that extends past the 92 px preview height.
        var preview = new Grid { Height = 92, ClipToBounds = true };
        // The gradient runs between two fixed colours at a 20 degree angle.
        preview.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(0x4F, 0x5F, 0xA8),
                System.Windows.Media.Color.FromRgb(0x9B, 0x7C, 0xD0), 20),
        });
        var notch = new Border
        {
            Width = 104, Height = 26, Background = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, hung ? 0 : 9, 0, 0),
            CornerRadius = hung ? new CornerRadius(0, 0, 13, 13) : new CornerRadius(13),
        };
        var inside = new Grid { Margin = new Thickness(10, 0, 10, 0) };
        var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // The dot's stroke is bound to AccentBrush by reference, so the preview shows the current
        // accent colour.
        dot.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentBrush");
        inside.Children.Add(dot);
        // The time is a fixed sample label for the preview.
        inside.Children.Add(new TextBlock { Text = "10:08", FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center });
        notch.Child = inside;
        preview.Children.Add(notch);

        var caption = new Grid { Margin = new Thickness(2, 10, 2, 0) };
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = UiKit.Muted });
        caption.Children.Add(text);
        // Only the chosen card gets the tick badge in the corner of its caption.
        if (chosen)
        {
            var tick = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "\uE73E", FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            tick.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            caption.Children.Add(tick);
        }

        var column = new StackPanel();
        column.Children.Add(preview);
        column.Children.Add(caption);
        var card = new Border
        {
            Child = column, Padding = new Thickness(10), Margin = new Thickness(4),
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2),
            Cursor = Cursors.Hand, Background = UiKit.Brush("#232327"),
        };
        // The chosen card's border follows AccentBrush; the other card gets a fixed grey border.
        if (chosen) card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        else card.BorderBrush = UiKit.Brush("#2E2E33");

        // A click stores the value, calls Notify and rebuilds the current page, so both cards
        // recompute chosen and the tick moves. The click does not change _s.Classic.
        card.MouseLeftButtonUp += (_, _) => { _s.NotchStyle = value; _s.Notify(); OpenPage(_current); };
        return card;
    }

    private FrameworkElement Swatches()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        // One swatch is created per UiKit.Accents entry, in that collection's order, each with its
        // name as the tooltip.
        foreach (var (name, hex) in UiKit.Accents)
        {
            // Matching is a case-insensitive string compare of hex against _s.Accent. If nothing
            // matches, no swatch gets the white ring.
            bool selected = string.Equals(hex, _s.Accent, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                BorderThickness = new Thickness(2.5), Margin = new Thickness(0, 0, 10, 6),
                Cursor = Cursors.Hand, ToolTip = name, Background = Brushes.Transparent,
                BorderBrush = selected ? Brushes.White : Brushes.Transparent,
                Child = new System.Windows.Shapes.Ellipse { Width = 26, Height = 26, Fill = UiKit.Brush(hex) },
            };
            // The page is rebuilt after saving so the white ring moves to the clicked swatch.
            swatch.MouseLeftButtonUp += (_, _) => { _s.Accent = hex; _s.Notify(); OpenPage(_current); };
            panel.Children.Add(swatch);
        }
        return panel;
    }

    private static Button TextButton(string text, bool accent, Action click)
    {
        var b = new Button
        {
            Content = text, Margin = new Thickness(0, 0, 10, 0),
            Style = (Style)Application.Current.Resources[accent ? "AccentButton" : "PillButton"],
        };
        b.Click += (_, _) => click();
        return b;
    }
}
