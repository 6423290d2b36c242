using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public sealed class StretchState
    {
        public string Desktop;
        public int TargetW, TargetH;
        public double Hz;
        public uint Scaling;
        public bool GpuStretched;
    }
}
