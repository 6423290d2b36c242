namespace ZeroDrag.Core
{
    // The primary display path as Windows' display config reports it. Desktop is "WxH".
    public sealed class StretchState
    {
        public string Desktop;
        public int TargetW, TargetH;
        public double Hz;
        public uint Scaling;
        public bool GpuStretched;
    }
}
