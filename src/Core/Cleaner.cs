using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class Cleaner
    {
        public static List<JunkItem> Items() => throw new NotImplementedException();
        public static long Measure(JunkItem item) => throw new NotImplementedException();
        public static string Format(long bytes) => throw new NotImplementedException();
        public static List<StartupItem> StartupApps() => throw new NotImplementedException();
    }
}
