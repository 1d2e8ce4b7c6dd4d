/*
 * Renders the island window and the settings window at an off-screen position and saves PNG
 * pictures of them into a folder, then shuts the application down. Run builds one demo Settings
 * object, a sample song, lyric lines and battery state, and shows the island in demo mode. Each
 * shot passes these to ShowDemo, waits, and hands the window content to Save. The calls share and
 * change that one Settings object, so the order of shots matters. The island is closed before the
 * settings window is opened and captured twice.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Otocic
{
    /// <summary>
    /// Renderira sučelje na zaslon izvan ekrana i sprema PNG za predodžbu.
    /// </summary>
    internal static class Snapshot
    {
        // Daleko izvan svih zaslona - ne vidi se, ali element ostaje živ i iscrtava se.
        // (WPF ne iscrtava element kojem ni jedan dio nije nad nekim zaslonom.)
        private const double OffScreen = -20000;

        public static async void Run(string folder)
        {
            Directory.CreateDirectory(folder);

            var s = new Settings
            {
                ReadOnly = true,
                PermissionsAsked = true,
                AllowMedia = true,
                AllowLyrics = true
            };
            // The accent from the fresh Settings goes into application resources before any window
            // is created.
            UiKit.SetAccent(s.Accent);
            var backdrop = new LinearGradientBrush(Color.FromRgb(107, 140, 201), Color.FromRgb(201, 166, 217), 0);

            var song = new MediaState("Ljetna noć", "Primjer Izvođač", "Album", true,
                System.TimeSpan.FromSeconds(74), System.TimeSpan.FromSeconds(212), System.DateTime.Now, null);

            var lines = new System.Collections.Generic.List<LyricLine>
            {
                new (System.TimeSpan.FromSeconds(60), "Prvi redak pjesme"),
                new (System.TimeSpan.FromSeconds(70), "Ovo je redak koji se sada pjeva"),
                new (System.TimeSpan.FromSeconds(80), "A ovo dolazi sljedeće")
            };
            var battery = new Native.BatteryInfo(true, 76, true);

            // The gradient is set on the root Grid so each island picture has a coloured
            // background instead of being transparent.
            var island = new IslandWindow(s, demo: true) { Left = OffScreen, Top = OffScreen, ShowActivated = false };
            ((Grid)island.Content).Background = backdrop;
            island.Show();
            await Task.Delay(300);

            // Each shot sets the island's content first, then leaves 900 ms before capturing it.
            async Task Shoot(string name, MediaState? m, bool expanded, int page = 0)
            {
                island.ShowDemo(m, lines, battery, expanded, page);
                await Task.Delay(900);
                Save((FrameworkElement)island.Content, Path.Combine(folder, name));
            }

            await Shoot("island-classic-compact.png", song, false);
            await Shoot("island-home.png", song, true);
            await Shoot("island-chat.png", song, true, 1);
            await Shoot("island-calendar.png", song, true, 2);

            // Floating stil, bez ikona stranica
            s.NotchStyle = "Floating";
            s.ShowPageIcons = false;
            await Shoot("island-floating-dots.png", null, true);
            island.Close();
            s.NotchStyle = "Classic";
            s.ShowPageIcons = true;

            var window = new SettingsWindow(s, "appearance")
            {
                Left = OffScreen,
                Top = OffScreen,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Height = 900
            };
            window.Show();
            await Task.Delay(400);

            // The page is switched with OpenPage on the same window, so both settings pictures
            // come from one window.
            Save((FrameworkElement)window.Content, Path.Combine(folder, "settings-appearance.png"));
            window.OpenPage("pages");
            await Task.Delay(300);
            Save((FrameworkElement)window.Content, Path.Combine(folder, "settings-pages.png"));

            // This runs only after the last file has been written.
            System.Windows.Application.Current.Shutdown();
        }

        private static void Save(System.Windows.FrameworkElement element, string path)
        {
            // UpdateLayout makes ActualWidth and ActualHeight reflect the current content before
            // they are read. Ceiling rounds partial pixels up, so a width of 300.4 becomes 301.
            element.UpdateLayout();
            int w = (int)System.Math.Ceiling(element.ActualWidth);
            int h = (int)System.Math.Ceiling(element.ActualHeight);
            // 192 DPI is twice WPF's 96-unit inch, so the element renders at double resolution.
            // For example, a 301×100 element gives a 602×200 pixel PNG.
            var bmp = new RenderTargetBitmap(w * 2, h * 2, 192, 192, PixelFormats.Pbgra32);
            bmp.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
    }
}
