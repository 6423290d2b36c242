/*
 * Reads and sets one power setting's AC value index in the active scheme by running powercfg.exe.
 * Current parses the query output, and IsApplied compares it with the target. Apply saves the
 * prior value in the bag under Key, then writes the target, and Revert writes the saved value
 * back.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZeroDrag.Core.Tweaks
{
    public sealed class PowerIndexOp : Op
    {
        private readonly string _sub, _setting;
        private readonly int _value;

        public PowerIndexOp(string sub, string setting, int value)
        {
            _sub = sub; _setting = setting; _value = value;
        }

        public override string Key { get { return "power:" + _sub + ":" + _setting; } }

        private static readonly Regex AcIndex = new Regex(@":\s*0x([0-9a-fA-F]{8})\s*$", RegexOptions.Multiline);

        /// <summary>
        /// Sub and setting go unquoted into the command line, so only these characters pass; null
        /// or empty fails.
        /// </summary>
        private static readonly Regex Token = new Regex(@"^[A-Za-z0-9_{}\-]+$");

        private bool SafeArgs()
        {
            return Token.IsMatch(_sub ?? "") && Token.IsMatch(_setting ?? "");
        }

        private int? Current()
        {
            if (!SafeArgs()) return null;
            Shell.Result r = Shell.Run(Shell.Sys("powercfg.exe"), "/q SCHEME_CURRENT " + _sub + " " + _setting, 15000);
            if (!r.Ok) return null;
            MatchCollection m = AcIndex.Matches(r.Output);
            // Uses the next-to-last match, so output with fewer than two matches counts as
            // unknown.
            if (m.Count < 2) return null;
            // The hex capture is parsed as a number, e.g. 0x0000001e gives 30.
            return int.Parse(m[m.Count - 2].Groups[1].Value, NumberStyles.HexNumber);
        }

        public override bool? IsApplied()
        {
            int? v = Current();
            return v == null ? (bool?)null : v == _value;
        }

        public override void Apply(Bag b)
        {
            int? cur = Current();
            if (cur == null) return;
            // Only the first saved value is kept, so applying twice keeps the original value.
            if (!b.ContainsKey(Key)) b[Key] = cur.Value.ToString();
            Set(_value);
        }

        public override void Revert(Bag b)
        {
            string s;
            if (!b.TryGetValue(Key, out s)) return;
            Set(int.Parse(s));
            b.Remove(Key);
        }

        private void Set(int v)
        {
            if (!SafeArgs()) return;
            Shell.Run(Shell.Sys("powercfg.exe"),
                string.Format("/setacvalueindex SCHEME_CURRENT {0} {1} {2}", _sub, _setting, v), 60000);
            // Reactivating the scheme makes the new index take effect.
            Shell.Run(Shell.Sys("powercfg.exe"), "/setactive SCHEME_CURRENT", 60000);
        }
    }
}
