/*
 * Fills the canvas with a fresh set of randomly sized, coloured and timed pieces each time it
 * becomes visible or changes size, all scaled to its current height. Each piece animates on its
 * own, forever, through three transforms, so no code runs per frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ZALNEVIK.App.Stage;

/// <summary>
/// Falling confetti: a clipped Canvas of small rectangles, each with its own animations (falling,
/// swaying, spinning, flipping, all with their own timings and phases) that restart whenever the
/// element is shown or resized and stop when it hides.
/// </summary>
public sealed class ConfettiRain : Canvas
{
    private const int Count = 140;

    private static readonly Color[] Palette =
    [
        Color.FromRgb(0xFF, 0xC4, 0x2E), Color.FromRgb(0xE8, 0x3F, 0x5B), Color.FromRgb(0x3F, 0xA9, 0xF5),
        Color.FromRgb(0x8F, 0xC9, 0x5E), Color.FromRgb(0xB0, 0x6C, 0xE8), Color.FromRgb(0xFF, 0x8A, 0x3D),
        Colors.White
    ];

    public ConfettiRain()
    {
        // Lets clicks pass through to whatever lies beneath the confetti.
        IsHitTestVisible = false;
        ClipToBounds = true;
        IsVisibleChanged += (_, _) => Restart();
        SizeChanged += (_, _) => Restart();
    }

    private void Restart()
    {
        // Cleared before the check below, so hiding or a zero size leaves an empty canvas.
        Children.Clear();
        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0) return;
        var rnd = new Random();
        double w = ActualWidth, h = ActualHeight;
        // Pieces scaled to the canvas
        double unit = h / 60;
        // For example, a 600-pixel-high canvas gives a unit of 10, so pieces are 6 to 12 wide and
        // 12 to 20 tall.
        for (int i = 0; i < Count; i++)
        {
            var color = Palette[rnd.Next(Palette.Length)];
            var spin = new RotateTransform(rnd.Next(360));
            var squash = new ScaleTransform(1, 1);
            var fall = new TranslateTransform(0, -3 * unit);
            // The group applies squash, then spin, then fall, so the translation moves the piece
            // along canvas axes whatever its rotation.
            var piece = new Rectangle
            {
                Width = unit * (0.6 + rnd.NextDouble() * 0.6),
                Height = unit * (1.2 + rnd.NextDouble() * 0.8),
                Fill = new SolidColorBrush(color),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { squash, spin, fall } }
            };
            // Only Left is set; the vertical position comes entirely from the fall translation.
            SetLeft(piece, rnd.NextDouble() * w);
            Children.Add(piece);

            var duration = TimeSpan.FromSeconds(3.5 + rnd.NextDouble() * 3.0);
            // A random delay of up to one period staggers the pieces so they do not all enter
            // together.
            var begin = TimeSpan.FromSeconds(rnd.NextDouble() * duration.TotalSeconds);

            // Runs from three units above the top to three units below the bottom, so pieces
            // appear and vanish outside the clip.
            fall.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                -3 * unit, h + 3 * unit, duration)
            { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });

            fall.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                -2 * unit, 2 * unit, TimeSpan.FromSeconds(0.8 + rnd.NextDouble()))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });

            spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(
                spin.Angle, spin.Angle + (rnd.Next(2) == 0 ? 360 : -360), TimeSpan.FromSeconds(1.5 + rnd.NextDouble() * 2.0))
            { RepeatBehavior = RepeatBehavior.Forever });

            // ScaleY swings between 1 and -1 through zero, which reads as the piece turning
            // edge-on and flipping over.
            squash.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(
                1, -1, TimeSpan.FromSeconds(0.4 + rnd.NextDouble() * 0.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
