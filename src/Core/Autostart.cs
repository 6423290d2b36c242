using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class Autostart
    {
        public static bool IsSet => throw new NotImplementedException();
    }
}
