using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core.Tweaks
{
    public enum StepState { Running, Done, Failed, Skipped, Same }
}
