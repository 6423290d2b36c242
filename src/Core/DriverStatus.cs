using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public sealed class DriverStatus
    {
        public bool Outdated;
        public string Title, Detail;
    }
}
