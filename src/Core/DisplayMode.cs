/*
 * Width and height in pixels, with a refresh rate in hertz.
 */
namespace ZeroDrag.Core
{
    public sealed class DisplayMode
    {
        public int Width, Height, Hz;

        public override string ToString() => $"{Width}x{Height} @ {Hz}";
    }
}
