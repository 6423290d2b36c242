using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class DriverCheck
    {
        public static List<GpuDriver> Gpus() => throw new NotImplementedException();
        public static string NvidiaVersion(string raw) => throw new NotImplementedException();
        public static bool IsCurrentNvidia(string name) => throw new NotImplementedException();
        public static Task<(string version, DateTime? released, string details)> NewestNvidiaAsync() => throw new NotImplementedException();
        public static Task<DriverStatus> CheckAsync() => throw new NotImplementedException();
    }
}
