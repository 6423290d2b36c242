using System;
using System.Collections.Generic;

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

        // On when every op that can tell is applied, off when one is not, null when none can tell.
        // An op that isn't available, reads null, or that Windows refused (a "skip:" note in the
        // saved bag) doesn't count.
        public bool? Detect(Bag saved)
        {
            bool any = false;
            foreach (var op in Ops)
            {
                if (!op.Available || (saved != null && saved.ContainsKey("skip:" + op.Key))) continue;
                bool? a = op.IsApplied();
                if (a == false) return false;
                if (a == true) any = true;
            }
            return any ? true : (bool?)null;
        }

        public string StateText => BlockedReason != null ? "blocked" : On == true ? "on" : On == false ? "off" : "unknown";
    }
}
