using ElleTra;

namespace ElleTra.Tests;

public class MonitorsTests
{
    // Desktop.Apply maps the viewer's 0..1 positions this way before SendInput.
    [Theory]
    [InlineData(0.0, 1920 * 65535 / 3839)]
    [InlineData(1.0, 65535)]
    public void VirtualDeskMapsAMonitorRightOfThePrimaryToItsFirstAndLastPixel(double nx, int x)
    {
        // The monitor spans pixels 1920..3839 of a 3840-wide desk, and the scale divides by 3839,
        // so its left edge lands at 1920*65535/3839.
        var (gx, gy) = Monitors.VirtualDesk(1920, 0, 1920, 1080, 0, 0, 3840, 1080, nx, nx);
        Assert.Equal(x, gx);
        Assert.Equal(nx == 0 ? 0 : 65535, gy);
    }

    [Fact]
    public void VirtualDeskMapsAOnePixelMonitorWithoutDividingByZero()
    {
        // A one-pixel desk leaves 0 as that divisor, yet its pixel must still map to 65535.
        Assert.Equal((65535, 65535), Monitors.VirtualDesk(0, 0, 1, 1, 0, 0, 1, 1, 1.0, 1.0));
    }
}
