using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core.Tweaks
{
    public sealed class Tweak
    {
        public string Id, Name;
        public Tier Tier;
        public bool OneClick, LaptopWarning;
        public Restart Restart;
        public List<Op> Ops = new List<Op>();
        public Func<string> Guard;
        public string BlockedReason;
        public bool? On;
        public bool Busy;
        public string Note;
        public bool? Detect(Bag saved) => throw new NotImplementedException();
        public string StateText => throw new NotImplementedException();
    }
}
