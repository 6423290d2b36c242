using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class FpsTest
    {
        public static FpsResult Analyze(string csvPath) => throw new NotImplementedException();
    }
}
