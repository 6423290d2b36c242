namespace ZeroDrag
{
    internal static class NativeMethods
    {
        public const int GWL_STYLE = -16;
    }
}
