using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class Display
    {
        public static DisplayMode Current() => throw new NotImplementedException();
        public static DisplayMode Saved() => throw new NotImplementedException();
        public static List<DisplayMode> Modes() => throw new NotImplementedException();
        public static int MaxHz(int w, int h) => throw new NotImplementedException();
        public static StretchState State() => throw new NotImplementedException();
        public static string SetStretched(int w, int h) => throw new NotImplementedException();
        public static string SetNative() => throw new NotImplementedException();
    }
}
