/*
 * Maps a slider position in [0,1] to a zoom percent and back, linearly on each half: t = 0.25
 * gives 10 + 0.5 × 90 = 55%, t = 0.75 gives 100 + 0.5 × 400 = 300%, and 300% maps back to 0.75.
 * Out-of-range inputs are clamped first.
 */
using System;

namespace MiveRia.Desktop.Services;

/// <summary>
/// Zoom control mapping: bottom = 10%, middle = 100%, top = 500%, linear in percent per half.
/// </summary>
internal static class ZoomScale
{
    public const double MinPercent = 10;
    public const double NeutralPercent = 100;
    public const double MaxPercent = 500;
    public const double WheelStepPercent = 10;

    public static double PercentFromSlider(double t)
    {
        t = Math.Clamp(t, 0, 1);
        if (t <= 0.5)
        {
            return MinPercent + (t / 0.5) * (NeutralPercent - MinPercent);
        }

        return NeutralPercent + ((t - 0.5) / 0.5) * (MaxPercent - NeutralPercent);
    }

    public static double SliderFromPercent(double percent)
    {
        percent = Math.Clamp(percent, MinPercent, MaxPercent);
        if (percent <= NeutralPercent)
        {
            return 0.5 * (percent - MinPercent) / (NeutralPercent - MinPercent);
        }

        return 0.5 + 0.5 * (percent - NeutralPercent) / (MaxPercent - NeutralPercent);
    }

    public static double ClampPercent(double percent) =>
        Math.Clamp(percent, MinPercent, MaxPercent);
}
