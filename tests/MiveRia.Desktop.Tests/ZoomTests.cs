/*
 * Checks the two-way mapping between slider position (0 to 1) and zoom percent (10 to 500).
 */
using MiveRia.Desktop.Services;

namespace MiveRia.Desktop.Tests;

public class ZoomTests
{
    [Fact]
    public void SliderAndPercentMapBothWaysAndClamp()
    {
        Assert.Equal(10, ZoomScale.PercentFromSlider(0));
        // The points fit two straight halves: 10 to 100 below the middle (0.25 → 55) and 100 to
        // 500 above it (0.75 → 300).
        Assert.Equal(55, ZoomScale.PercentFromSlider(0.25), 9);
        Assert.Equal(100, ZoomScale.PercentFromSlider(0.5));
        Assert.Equal(300, ZoomScale.PercentFromSlider(0.75), 9);
        Assert.Equal(500, ZoomScale.PercentFromSlider(1));
        Assert.Equal(0.25, ZoomScale.SliderFromPercent(55), 9);
        Assert.Equal(0.75, ZoomScale.SliderFromPercent(300), 9);

        // Out-of-range input clamps to the ends instead of extrapolating.
        Assert.Equal(10, ZoomScale.PercentFromSlider(-3));
        Assert.Equal(500, ZoomScale.PercentFromSlider(100));
        Assert.Equal(0, ZoomScale.SliderFromPercent(1));
        Assert.Equal(1, ZoomScale.SliderFromPercent(900));
        Assert.Equal(500, ZoomScale.ClampPercent(510));
    }
}
