/*
 * Draws a small battery as a horizontal row of two borders: a rounded outline that holds a fill
 * bar, then a narrow terminal nub; Update sets the fill's width fraction and its colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Otocic;

/// <summary>
/// Mala baterija: obris ispunjen razmjerno postotku, zelen dok se puni, crven kad je pri kraju.
/// </summary>
public class BatteryIcon : StackPanel
{
    readonly Border _fill;
    /// <summary>
    /// Scales only the fill's width, and the fill's RenderTransformOrigin at its left edge makes
    /// the bar shrink toward the left.
    /// </summary>
    readonly ScaleTransform _level = new(1, 1);

    public BatteryIcon()
    {
        Orientation = Orientation.Horizontal;
        var outline = UiKit.Brush("#B3FFFFFF");
        _fill = new Border
        {
            CornerRadius = new CornerRadius(1.5),
            RenderTransformOrigin = new Point(0, 0.5),
            RenderTransform = _level,
        };
        Children.Add(new Border
        {
            Width = 22, Height = 11, CornerRadius = new CornerRadius(3),
            BorderBrush = outline, BorderThickness = new Thickness(1), Padding = new Thickness(1.5),
            Child = _fill,
        });
        Children.Add(new Border
        {
            Width = 2, Height = 4, Margin = new Thickness(1, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 1, 1, 0), Background = outline,
        });
    }

    public void Update(int percent, bool charging)
    {
        // Example: 45 gives ScaleX 0.45; 130 clamps to 1 and -5 clamps to 0.
        _level.ScaleX = Math.Clamp(percent, 0, 100) / 100.0;
        // Charging takes priority over the low-charge colour. The low test uses the unclamped
        // percent, so any value of 20 or below, negatives included, counts as low.
        _fill.Background = UiKit.Brush(charging ? "#34C759" : percent <= 20 ? "#FF3B30" : "#FFFFFF");
    }
}
