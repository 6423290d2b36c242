/*
 * Disables one scheduled task through the Task Scheduler COM service and can restore it. IsApplied
 * treats a disabled task as applied. Apply records the earlier state in the bag once, then
 * disables the task. Revert re-enables the task only if it was recorded as enabled. FindRoot lists
 * root-folder tasks whose names match a pattern.
 */
using System;
using System.Collections.Generic;

namespace ZeroDrag.Core.Tweaks
{
    public sealed class TaskOp : Op
    {
        private readonly string _path;

        public TaskOp(string path) { _path = path; }
        public override string Key { get { return "task:" + _path; } }

        private static dynamic Service()
        {
            // Each call creates and connects a new service object.
            dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            s.Connect();
            return s;
        }

        private dynamic Find()
        {
            // Any COM failure, such as a missing folder or task, yields null.
            try
            {
                // Splits at the last backslash: '\A\B' gives folder '\A' and task 'B'. '\B', or a
                // path without a backslash, uses the root folder.
                int cut = _path.LastIndexOf('\\');
                string dir = cut <= 0 ? "\\" : _path.Substring(0, cut);
                return Service().GetFolder(dir).GetTask(_path.Substring(cut + 1));
            }
            catch { return null; }
        }

        private bool? Enabled()
        {
            dynamic t = Find();
            if (t == null) return null;
            try { return (bool)t.Enabled; } catch { return null; }
        }

        public override bool Available { get { return Enabled() != null; } }

        public override bool? IsApplied()
        {
            bool? e = Enabled();
            return e == null ? (bool?)null : !e.Value;
        }

        public override void Apply(Bag b)
        {
            dynamic t = Find();
            if (t == null) return;
            bool e = (bool)t.Enabled;
            if (!b.ContainsKey(Key)) b[Key] = e ? "enabled" : "disabled";
            if (e) t.Enabled = false;
        }

        public override void Revert(Bag b)
        {
            string was;
            if (!b.TryGetValue(Key, out was)) return;
            dynamic t = Find();
            // The entry is removed even when the task is gone.
            if (t != null && was == "enabled") t.Enabled = true;
            b.Remove(Key);
        }

        public static List<string> FindRoot(System.Text.RegularExpressions.Regex name)
        {
            var hits = new List<string>();
            try
            {
                dynamic root = Service().GetFolder("\\").GetTasks(1);
                foreach (dynamic t in root)
                {
                    string n = (string)t.Name;
                    // Adds a leading backslash to form the path and skips duplicates. On failure,
                    // the error is logged and the hits found so far are returned.
                    if (name.IsMatch(n) && !hits.Contains("\\" + n)) hits.Add("\\" + n);
                }
            }
            catch (Exception ex) { Log.Error("Task list failed", ex); }
            return hits;
        }
    }
}
