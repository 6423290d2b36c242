using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core.Tweaks
{
    public static class RestorePoint
    {
        public static string Create(string description) => throw new NotImplementedException();
    }
}
