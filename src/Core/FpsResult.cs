/*
 * A frame-time analysis: average fps, 1% and 0.1% lows, and the frame count.
 */
namespace ZeroDrag.Core
{
    public sealed class FpsResult
    {
        public double AvgFps, Low1, Low01;
        public int Frames;
    }
}
