/*
 * One display adapter's vendor, name, driver versions, date and legacy flag.
 */
using System;

namespace ZeroDrag.Core
{
    public sealed class GpuDriver
    {
        public string Vendor, Name, RawVersion, Version;
        public DateTime? Date;
        public bool Legacy;
    }
}
