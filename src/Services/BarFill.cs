using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace ViceLauncher.Services;

/// <summary>
/// Shared download-bar animation. Animates the bar from zero up to its current
/// value the first time it is called with a non-zero value. The Revealed flag on
/// each bar keeps the reveal one-shot so streaming status updates do not replay it.
/// </summary>
public static class BarFill
{
    /// <summary>
    /// Each bar keeps its own flag, so revealing one bar does not stop the others.
    /// </summary>
    private static readonly DependencyProperty RevealedProperty =
        DependencyProperty.RegisterAttached(
            "Revealed", typeof(bool), typeof(BarFill), new PropertyMetadata(false));

    public static void Reveal(ProgressBar bar, TimeSpan? duration = null)
    {
        var target = bar.Value;
        // A zero value does not use up the reveal, so the first non-zero update still animates.
        if (target <= 0 || (bool)bar.GetValue(RevealedProperty)) return;
        bar.SetValue(RevealedProperty, true);
        var d = new DoubleAnimation(0, target, new Duration(duration ?? TimeSpan.FromMilliseconds(450)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        bar.BeginAnimation(RangeBase.ValueProperty, d);
    }
}
