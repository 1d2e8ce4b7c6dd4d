/*
 * Builds the settings design in code: brushes from hex strings, an accent palette and the shared
 * accent resource, and section titles, cards and toggle rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Otocic
{
    /// <summary>
    /// Pomoćni elementi dizajna postavki.
    /// </summary>
    internal static class UiKit
    {
        public static SolidColorBrush Brush(string hex)
        {
            // Any failure falls back to DodgerBlue. That includes a string that does not parse and
            // a result that is not a SolidColorBrush.
            try
            {
                var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                // Freezing makes the brush unmodifiable, so one instance can be shared, as Muted
                // is.
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.DodgerBlue;
            }
        }

        /// <summary>
        /// The palette has eight name and hex pairs.
        /// </summary>
        public static readonly (string Name, string Hex)[] Accents =
        [
            ("Plava", "#3B82F6"), ("Ljubičasta", "#A855F7"), ("Ružičasta", "#EC4899"),
            ("Crvena", "#EF4444"), ("Narančasta", "#F97316"), ("Žuta", "#EAB308"),
            ("Zelena", "#22C55E"), ("Tirkizna", "#14B8A6")
        ];

        public static readonly Brush Muted = Brush("#8E8E93");

        /// <summary>
        /// The brush is put under the AccentBrush key in application resources. An invalid hex
        /// gives DodgerBlue.
        /// </summary>
        public static void SetAccent(string hex) => Application.Current.Resources["AccentBrush"] = Brush(hex);

        public static TextBlock SectionTitle(string text)
        {
            return new TextBlock
            {
                Text = text.ToUpper(new System.Globalization.CultureInfo("hr-HR")),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Muted,
                Margin = new Thickness(4, 22, 0, 8)
            };
        }

        public static Border Card(Panel content)
        {
            return new Border
            {
                Background = Brush("#1C1C1E"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 8, 16, 8),
                Child = content
            };
        }

        public static (FrameworkElement Row, CheckBox Box) Switch(string title, string? description, bool value, Action<bool> onChange)
        {
            var toggle = new CheckBox
            {
                Content = title,
                IsChecked = value
            };
            // The handlers are attached after IsChecked is set, so onChange runs only on later
            // user changes and not for the starting value.
            toggle.Checked += (_, _) => onChange(true);
            toggle.Unchecked += (_, _) => onChange(false);

            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(toggle);
            // The description line is optional. Its negative top margin pulls it up under the
            // checkbox.
            if (description is not null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = description,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Foreground = Muted,
                    Margin = new Thickness(0, -2, 60, 6)
                });
            }
            // The CheckBox is returned with the row so callers can change its state later.
            return (panel, toggle);
        }
    }
}
