/*
 * Applies and undoes tweaks, where each tweak is a list of small operations (registry values,
 * service start modes), and remembers what was there before. For each tweak, the engine keeps a
 * Bag that maps each operation's Key to the prior value. All bags are written to backup.json after
 * every operation, so the record on disk keeps pace with each change. Apply goes ApplyOne, then
 * each Op.Apply, then Save, then Refresh; Undo goes UndoOne, then each Op.Revert in reverse order.
 * The _gate lock guards the shared _saved dictionary, and keys starting with "skip:" mark
 * operations the OS refused, which do not count as undo data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroDrag.Core.Tweaks
{
    // ---- Results and the backup file ---------------------------------- //
    //
    // Before changing anything, ZeroDrag writes down what's there now so it can be put back.

    public sealed class RunResult
    {
        /// <summary>
        /// Counted per tweak, not per operation: a tweak with any failing op adds one to Failed
        /// even if its other ops changed something.
        /// </summary>
        public int Changed, Skipped, Failed;
        public Restart Restart;
        public bool RestorePointMade;
        public string RestorePointError;        // why there's no safety net (phrased for a person)
        public List<string> Errors = new List<string>();

        /// <summary>
        /// Keeps the largest Restart seen, so a later tweak needing less cannot lower what an
        /// earlier one required.
        /// </summary>
        public void Need(Restart r) { if (r > Restart) Restart = r; }
    }

    // Everything recorded for a tweak, written to backup.json.
    public sealed class BackupFile
    {
        /// <summary>
        /// Outer key is the tweak Id; the inner map goes from an op's Key to its encoded prior
        /// value, or from "skip:"+Key to "1".
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Tweaks { get; set; }
            = new Dictionary<string, Dictionary<string, string>>();
    }

    // ---- The engine --------------------------------------------------- //
    //
    // Applies tweaks, undoes them, and knows which ones are switched on.

    public sealed class TweakEngine
    {
        private const string BackupName = "backup.json";

        /// <summary>
        /// Set only when RestorePoint.Create succeeds, so after a failed attempt the next Apply
        /// tries again.
        /// </summary>
        private bool _restorePointThisSession;

        public List<Tweak> Tweaks { get; }
        public bool IsLaptop { get; } = Catalog.IsLaptop;

        /// <summary>
        /// Guards _saved and the bags inside it; Save takes it too, so a write never sees a bag
        /// halfway through a change.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, Bag> _saved =
            new Dictionary<string, Bag>();

        /// <summary>
        /// Copies each loaded dictionary into a fresh Bag; a null Tweaks map in the file is treated
        /// as empty.
        /// </summary>
        public TweakEngine()
        {
            Tweaks = Catalog.All();
            var file = JsonFile.Load<BackupFile>(BackupName);
            foreach (var kv in file.Tweaks ?? new Dictionary<string, Dictionary<string, string>>())
            {
                var bag = new Bag();
                foreach (var e in kv.Value) bag[e.Key] = e.Value;
                _saved[kv.Key] = bag;
            }
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public Tweak Get(string id) => Tweaks.FirstOrDefault(t => t.Id == id);

        /// <summary>
        /// A bag holding only skip markers means nothing was actually changed, so it does not count
        /// as undoable.
        /// </summary>
        public bool HasUndo(Tweak t)
        {
            lock (_gate) return _saved.TryGetValue(t.Id, out var b) && b.Keys.Any(k => !k.StartsWith("skip:"));
        }

        public int UndoCount
        {
            // Uses the same rule as HasUndo, applied to every saved bag.
            get { lock (_gate) return _saved.Count(kv => kv.Value.Keys.Any(k => !k.StartsWith("skip:"))); }
        }

        public void DetectAll() { foreach (var t in Tweaks) Refresh(t); }

        /// <summary>
        /// The Guard runs only while the tweak is not yet blocked, and this method never clears
        /// BlockedReason. A Guard that throws leaves the tweak unblocked. Detect receives the saved
        /// bag, which may be null, and any failure here leaves On false.
        /// </summary>
        public void Refresh(Tweak t)
        {
            try
            {
                if (t.Guard != null && t.BlockedReason == null)
                {
                    string why = null;
                    try { why = t.Guard(); } catch { }
                    if (why != null) t.BlockedReason = why;
                }
                Bag b; lock (_gate) _saved.TryGetValue(t.Id, out b);
                t.On = t.Detect(b);
            }
            catch (Exception ex) { Log.Error("Detect " + t.Id, ex); t.On = false; }
        }

        // ---- one-click -------------------------------------------------- //

        /// All the things the one-click button would need to switch off right now.
        public List<Tweak> OneClickSet() =>
            Tweaks.Where(t => t.OneClick && t.Tier != Tier.Danger && t.BlockedReason == null
                && (!IsLaptop || !t.LaptopWarning) && t.On != true).ToList();

        /// A restore point is made once per session.
        public bool NeedsRestorePoint => !_restorePointThisSession;

        // ---- Apply ------------------------------------------------------ //

        /// <summary>
        /// Switch all the tweaks in the list on. `restorePoint` is checked once,
        /// at the start, before the first change.
        /// </summary>
        /// <param name="step">Reports each tweak as it goes (-1 is the restore point step).</param>
        public RunResult Apply(IList<Tweak> list, Action<string> progress = null, bool restorePoint = true,
                               Action<int, StepState> step = null)
        {
            var r = new RunResult();
            // An empty list returns an all-zero result without making a restore point.
            if (list.Count == 0) return r;

            // A failed restore point is recorded in RestorePointError but does not stop the tweaks
            // from running.
            if (restorePoint && !_restorePointThisSession)
            {
                progress?.Invoke("Creating a restore point (safety net)…");
                step?.Invoke(-1, StepState.Running);
                string why = RestorePoint.Create("ZeroDrag: before optimizing");
                if (why == null) { r.RestorePointMade = true; _restorePointThisSession = true; }
                else r.RestorePointError = why;
                step?.Invoke(-1, why == null ? StepState.Done : StepState.Failed);
            }

            for (int i = 0; i < list.Count; i++)
            {
                var t = list[i];
                progress?.Invoke(t.Name + "…");
                step?.Invoke(i, StepState.Running);
                // ApplyOne moves at most one counter, so the before-and-after comparison picks the
                // step state. If every op was already in place or unavailable, no counter moves
                // and the step reports Same.
                int c0 = r.Changed, f0 = r.Failed, s0 = r.Skipped;
                ApplyOne(t, r);
                step?.Invoke(i, r.Failed > f0 ? StepState.Failed : r.Skipped > s0 ? StepState.Skipped : r.Changed > c0 ? StepState.Done : StepState.Same);
            }
            return r;
        }

        private void ApplyOne(Tweak t, RunResult r)
        {
            // Blocked tweaks are counted as skipped before any bag is created for them.
            if (t.BlockedReason != null) { r.Skipped++; return; }
            t.Busy = true;
            try
            {
                Bag b;
                lock (_gate)
                {
                    // The bag must exist before any op runs, because Op.Apply records the original
                    // value into it.
                    if (!_saved.TryGetValue(t.Id, out b)) _saved[t.Id] = b = new Bag();
                }

                bool any = false, failed = false;
                foreach (var op in t.Ops)
                {
                    try
                    {
                        // Unavailable ops, such as a service that is not installed, are passed
                        // over without counting as a failure.
                        if (!op.Available) continue;
                        var cur = op.IsApplied();
                        // Skipping here keeps a value that was already right from being recorded
                        // as ZeroDrag's change. If the bag already has the key, the op is applied
                        // again, and its first recorded original is kept. A null (unknown) state
                        // falls through and applies.
                        if (cur == true && !b.ContainsKey(op.Key)) continue;       // it's already the way we'd leave it
                        // Apply writes to the shared bag, hence the lock.
                        lock (_gate) op.Apply(b);
                        any = true;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                    {
                        // The operating system won't allow this one. Say nothing and move on.
                        b["skip:" + op.Key] = "1";
                        Log.Info(t.Id + ": " + op.Key + " is protected by Windows, skipped");
                    }
                    catch (Exception ex)
                    {
                        // One failing op marks the whole tweak failed, but the remaining ops still
                        // run.
                        failed = true;
                        r.Errors.Add(t.Name + ": " + ex.Message);
                        Log.Error(t.Id + ": " + op.Key, ex);
                    }
                    finally { Save(); }
                }
                // Failure takes precedence, and a restart need is recorded only when the tweak
                // changed cleanly.
                if (failed) r.Failed++;
                else if (any) { r.Changed++; r.Need(t.Restart); }
                Log.Info(string.Format("Applied {0} (changed={1}, failed={2})", t.Id, any, failed));
            }
            finally
            {
                // An empty bag means nothing was recorded, so it is dropped; a bag holding only
                // skip markers stays.
                lock (_gate) { if (_saved.TryGetValue(t.Id, out var b) && b.Count == 0) _saved.Remove(t.Id); }
                Save();
                // Re-detects On so the tweak's state reflects what really happened.
                Refresh(t);
                t.Busy = false;
            }
        }

        // ---- Undo ------------------------------------------------------- //

        public RunResult Undo(IList<Tweak> list, Action<string> progress = null)
        {
            // Undo makes no restore point and reports no step states.
            var r = new RunResult();
            foreach (var t in list)
            {
                progress?.Invoke("Undoing " + t.Name + "…");
                UndoOne(t, r);
            }
            return r;
        }

        private void UndoOne(Tweak t, RunResult r)
        {
            Bag b;
            lock (_gate) _saved.TryGetValue(t.Id, out b);
            // With no real record, the entry is dropped (skip markers included), the tweak counts
            // as Skipped, and the Note tells the user why.
            if (b == null || !b.Keys.Any(k => !k.StartsWith("skip:")))
            {
                lock (_gate) _saved.Remove(t.Id);
                Save();
                r.Skipped++;
                t.Note = "This was already set before ZeroDrag, so there's nothing to undo.";
                Refresh(t);
                return;
            }

            t.Busy = true;
            bool failed = false;
            try
            {
                // Reverse order unwinds the last change first; for ops A then B, B is reverted
                // before A. Each Revert removes its key only on success, so a failed op keeps its
                // original in the bag.
                foreach (var op in t.Ops.AsEnumerable().Reverse())
                {
                    try { lock (_gate) op.Revert(b); }
                    catch (Exception ex)
                    {
                        failed = true;
                        r.Errors.Add(t.Name + ": " + ex.Message);
                        Log.Error("Undo " + t.Id + ": " + op.Key, ex);
                    }
                    finally { Save(); }
                }
                // Changed is counted even when every Revert found nothing to restore.
                if (failed) r.Failed++; else { r.Changed++; r.Need(t.Restart); }
                Log.Info(string.Format("Undid {0} (failed={1})", t.Id, failed));
            }
            finally
            {
                // What's left in the bag at this point is skip notes and anything that wouldn't go back.
                // Skip notes are dropped; anything else is kept.
                lock (_gate)
                {
                    // ToList takes a copy first, so the keys can be removed from the bag while
                    // looping.
                    foreach (var k in b.Keys.Where(k => k.StartsWith("skip:")).ToList()) b.Remove(k);
                    // A bag still holding entries from failed reverts is kept, so HasUndo stays
                    // true and the undo can be retried.
                    if (b.Count == 0) _saved.Remove(t.Id);
                }
                Save();
                t.Note = null;
                Refresh(t);
                t.Busy = false;
            }
        }

        /// Everything ZeroDrag has touched, in the reverse of the order it was done.
        public List<Tweak> UndoableTweaks() => Tweaks.Where(HasUndo).Reverse().ToList();

        /// <summary>
        /// Writes backup.json.
        /// </summary>
        private void Save()
        {
            // Each bag is copied into a plain dictionary under the lock, so the snapshot written
            // is consistent.
            lock (_gate)
            {
                var f = new BackupFile();
                foreach (var kv in _saved) f.Tweaks[kv.Key] = new Dictionary<string, string>(kv.Value);
                JsonFile.Save(BackupName, f);
            }
        }
    }

    // ---- The operations --------------------------------------------- //
    //
    // A tweak is a list of small things: "set this value", "turn off this service".

    public sealed class Bag : Dictionary<string, string>
    {
    }

    /// <summary>
    /// Key names the op inside a bag. IsApplied returns null when the state cannot be read. Apply
    /// records the original under Key before changing anything, and Revert restores from the bag
    /// and then removes Key.
    /// </summary>
    public abstract class Op
    {
        public abstract string Key { get; }
        public virtual bool Available => true;
        public abstract bool? IsApplied();
        public abstract void Apply(Bag b);
        public abstract void Revert(Bag b);
    }

    // A registry value, read and written in the 64-bit registry view.
    public sealed class RegOp : Op
    {
        private readonly Microsoft.Win32.RegistryHive _hive;
        private readonly string _path, _name;
        private readonly Microsoft.Win32.RegistryValueKind _kind;
        private readonly object _value;

        public RegOp(string path, string name, int dword) : this(path, name, Microsoft.Win32.RegistryValueKind.DWord, dword) { }
        public RegOp(string path, string name, string sz) : this(path, name, Microsoft.Win32.RegistryValueKind.String, sz) { }
        /// <summary>
        /// Any path not starting with "HKLM" goes to the current user hive. Substring(5) drops a
        /// four-letter hive prefix and its separator, so "HKLM\\SOFTWARE\\X" becomes "SOFTWARE\\X",
        /// which means the path must have at least five characters.
        /// </summary>
        public RegOp(string path, string name, Microsoft.Win32.RegistryValueKind kind, object value)
        {
            _hive = path.StartsWith("HKLM") ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.CurrentUser;
            _path = path.Substring(5);
            _name = name; _kind = kind; _value = value;
        }

        /// <summary>
        /// For example, "reg:LocalMachine\\SOFTWARE\\X\\Name"; the hive, path and value name
        /// together keep ops apart within one bag.
        /// </summary>
        public override string Key => $"reg:{_hive}\\{_path}\\{_name}";

        /// <summary>
        /// The 64-bit view makes a 32-bit process read and write the same keys a 64-bit one would.
        /// </summary>
        static Microsoft.Win32.RegistryKey Base(Microsoft.Win32.RegistryHive h) =>
            Microsoft.Win32.RegistryKey.OpenBaseKey(h, Microsoft.Win32.RegistryView.Registry64);

        /// <summary>
        /// A missing key counts as not applied, while a read error gives null, which ApplyOne
        /// treats as a reason to apply.
        /// </summary>
        public override bool? IsApplied()
        {
            try
            {
                using (var k = Base(_hive).OpenSubKey(_path))
                {
                    if (k == null) return false;
                    return Same(k.GetValue(_name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames), _value);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing value is never the same. Byte arrays are compared element by element, and an
        /// int target needs a stored int. Anything else is compared as invariant text, ordinally,
        /// so a stored 5L matches a wanted "5".
        /// </summary>
        static bool Same(object cur, object want)
        {
            if (cur == null) return false;
            switch (want)
            {
                case byte[] a: return cur is byte[] c && c.SequenceEqual(a);
                case int i: return cur is int j && j == i;
                default: return string.Equals(Convert.ToString(cur, System.Globalization.CultureInfo.InvariantCulture),
                                              Convert.ToString(want, System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// CreateSubKey creates the key if it is missing. The original is recorded only the first
        /// time, so applying again keeps the true original, and a missing value is stored as
        /// "absent".
        /// </summary>
        public override void Apply(Bag b)
        {
            using (var k = Base(_hive).CreateSubKey(_path, true))
            {
                if (!b.ContainsKey(Key))
                {
                    object cur = k.GetValue(_name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                    b[Key] = cur == null ? "absent" : Encode(k.GetValueKind(_name), cur);
                }
                k.SetValue(_name, _value, _kind);
            }
        }

        /// <summary>
        /// A stored string "absent" is encoded as "s:absent", so it never clashes with the marker
        /// that means the value did not exist. The key leaves the bag only after the write
        /// succeeds.
        /// </summary>
        public override void Revert(Bag b)
        {
            if (!b.TryGetValue(Key, out string s)) return;
            using (var k = Base(_hive).CreateSubKey(_path, true))
            {
                if (s == "absent") { try { k.DeleteValue(_name, false); } catch { } }
                else { Decode(s, out var kind, out var v); k.SetValue(_name, v, kind); }
            }
            b.Remove(Key);
        }

        static string Encode(Microsoft.Win32.RegistryValueKind kind, object v) => kind switch
        {
            Microsoft.Win32.RegistryValueKind.DWord      => "d:" + Convert.ToInt32(v),
            Microsoft.Win32.RegistryValueKind.QWord      => "q:" + Convert.ToInt64(v),
            Microsoft.Win32.RegistryValueKind.Binary     => "b:" + BitConverter.ToString((byte[])v).Replace("-", ""),
            Microsoft.Win32.RegistryValueKind.ExpandString => "e:" + v,
            Microsoft.Win32.RegistryValueKind.MultiString => "m:" + string.Join("\u0001", (string[])v),
            _                                            => "s:" + v,
        };

        /// <summary>
        /// Substring(2) skips the tag and colon, and binary text is read two hex characters per
        /// byte, so "0AFF" becomes 0x0A,0xFF; any unrecognized tag restores as a plain string.
        /// </summary>
        static void Decode(string s, out Microsoft.Win32.RegistryValueKind kind, out object v)
        {
            string body = s.Substring(2);
            switch (s[0])
            {
                case 'd': kind = Microsoft.Win32.RegistryValueKind.DWord; v = int.Parse(body); break;
                case 'q': kind = Microsoft.Win32.RegistryValueKind.QWord; v = long.Parse(body); break;
                case 'b': kind = Microsoft.Win32.RegistryValueKind.Binary;
                          v = Enumerable.Range(0, body.Length / 2)
                                        .Select(i => Convert.ToByte(body.Substring(i * 2, 2), 16)).ToArray(); break;
                case 'e': kind = Microsoft.Win32.RegistryValueKind.ExpandString; v = body; break;
                case 'm': kind = Microsoft.Win32.RegistryValueKind.MultiString; v = body.Split('\u0001'); break;
                default:  kind = Microsoft.Win32.RegistryValueKind.String; v = body; break;
            }
        }
    }

    // A Windows service, switched off (and back on again afterwards).
    public sealed class ServiceOp : Op
    {
        private readonly string _name;
        public ServiceOp(string name) => _name = name;
        public override string Key => "svc:" + _name;

        /// <summary>
        /// Returns null when the service's registry key is missing, and an absent Start value reads
        /// as 3.
        /// </summary>
        private int? Start()
        {
            using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + _name))
            {
                if (k == null) return null;
                int s = Convert.ToInt32(k.GetValue("Start", 3));
                int d = Convert.ToInt32(k.GetValue("DelayedAutostart", 0));
                // Start=2 with DelayedAutostart=1 gives 22; Start=2 with DelayedAutostart=0 stays
                // 2.
                return s == 2 && d == 1 ? 22 : s;             // 22 means "delayed auto", which sc calls auto (delayed)
            }
        }

        /// <summary>
        /// Reads false when the service key is missing, so ApplyOne passes the op over.
        /// </summary>
        public override bool Available => Start() != null;
        public override bool? IsApplied() { var s = Start(); return s == null ? null : (bool?)(s == 4); }

        /// <summary>
        /// The original start code is saved before the service is disabled and then stopped.
        /// </summary>
        public override void Apply(Bag b)
        {
            var s = Start();
            if (s == null) return;
            if (!b.ContainsKey(Key)) b[Key] = s.Value.ToString();
            Shell.Run(Shell.Sys("sc.exe"), $"config \"{_name}\" start= disabled", 60_000);
            Shell.Run(Shell.Sys("sc.exe"), $"stop \"{_name}\"", 60_000);
        }

        public override void Revert(Bag b)
        {
            if (!b.TryGetValue(Key, out string s)) return;
            // Maps the saved code back to an sc start mode: 22 becomes delayed-auto, 2 auto, 4
            // disabled, 1 system, 0 boot, and anything else, for example 3, becomes demand; only
            // the two automatic modes start the service again.
            string start = s == "22" ? "delayed-auto" : s == "2" ? "auto" : s == "4" ? "disabled" : s == "1" ? "system" : s == "0" ? "boot" : "demand";
            Shell.Run(Shell.Sys("sc.exe"), $"config \"{_name}\" start= {start}", 60_000);
            if (start == "auto" || start == "delayed-auto") Shell.Run(Shell.Sys("sc.exe"), $"start \"{_name}\"", 60_000);
            b.Remove(Key);
        }
    }
}
