using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core.Tweaks
{
    // Weakest to strongest.
    public enum Restart { None, SignOut, Reboot }
}
