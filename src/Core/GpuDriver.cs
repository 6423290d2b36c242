using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public sealed class GpuDriver
    {
        public string Vendor, Name, RawVersion, Version;
        public DateTime? Date;
        public bool Legacy;
    }
}
