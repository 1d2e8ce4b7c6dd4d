using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Otocic;

/// <summary>
/// Stupići ekvilajzera u boji naglaska: miču se dok pjesma svira, a miruju nisko kad je pauzirana.
/// </summary>
public class EqBars : UniformGrid
{
    const double Rest = 0.25;

    // One period per bar, all different, so the bars never move together.
    static readonly double[] PeriodsMs = [420, 330, 510, 380];

    readonly ScaleTransform[] _scales = new ScaleTransform[PeriodsMs.Length];
    bool _playing;

    public EqBars()
    {
        Columns = PeriodsMs.Length;
        for (int i = 0; i < PeriodsMs.Length; i++)
        {
            _scales[i] = new ScaleTransform(1, Rest);
            var bar = new Rectangle
            {
                RadiusX = 1, RadiusY = 1, Margin = new Thickness(1, 0, 1, 0),
                RenderTransformOrigin = new Point(0.5, 1), RenderTransform = _scales[i],
            };
            bar.SetResourceReference(Shape.FillProperty, "AccentBrush");
            Children.Add(bar);
        }
    }

    public void SetPlaying(bool playing)
    {
        // Called on every media refresh: restarting running animations would make the bars jump.
        if (playing == _playing) return;
        _playing = playing;
        for (int i = 0; i < _scales.Length; i++)
            _scales[i].BeginAnimation(ScaleTransform.ScaleYProperty, playing
                ? new DoubleAnimation(Rest, 1, TimeSpan.FromMilliseconds(PeriodsMs[i]))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : new DoubleAnimation(Rest, TimeSpan.FromMilliseconds(200)));
    }
}
