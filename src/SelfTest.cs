/*
 * Runs diagnostic checks chosen by command-line flags and writes their results as plain text to a
 * report file. Run checks the flags one after another; the first branch that matches runs its
 * check, writes the report and returns. The exception is --potatoclean, which does not return, so
 * it can be combined with a later flag or lead into the full run. Every branch collects its output
 * in one StringBuilder through the local Line helper, and the file is written only at the end of a
 * branch. When no branch returns, a full survey of tweaks, display, game settings, cleaner, FPS
 * analysis and autostart is run inside a try/catch, so even a failure leaves a report behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using ZeroDrag.Core;
using ZeroDrag.Core.Tweaks;
using ZeroDrag.Licensing;
using ZeroDrag.Native;

namespace ZeroDrag;

/// <summary>
/// Static entry point for the diagnostic modes; it keeps no state between calls.
/// </summary>
internal static class SelfTest
{
	/// <summary>
	/// Expects the raw argument array of the process, with "--selftest" followed by an optional
	/// output path.
	/// </summary>
	public static void Run(string[] args)
	{
		int n = Array.IndexOf(args, "--selftest");
		// For args ["--selftest", "out.txt"], n is 0 and index 1 exists, so the report goes to
		// out.txt; with "--selftest" as the last argument the index check fails and the
		// temp-folder file is used.
		string outFile = n + 1 < args.Length ? args[n + 1] : Path.Combine(Path.GetTempPath(), "zerodrag-selftest.txt");
		StringBuilder report = new StringBuilder();
		// Every branch writes through this helper so all output lands in the same report buffer.
		void Line(string s)
		{
			report.AppendLine(s);
		}
		// Takes a snapshot of the DNS state: each internet adapter's servers, the saved backup and
		// switch state, and whether a test host name resolves.
		void Show(string when)
		{
			foreach (var a in NetTest.InternetAdapters())
				Line(when + ": " + a.Name + " dns=[" + string.Join(", ", a.Dns) + "]");
			Line(when + ": saved backup=" + NetTest.HasBackup + " switchedTo=" + (NetTest.SwitchedTo ?? "-"));
			// A lookup failure is caught and logged, so the snapshot still completes and the round
			// trip keeps going.
			try { Line(when + ": solbenor.example resolves to " + Dns.GetHostAddresses("solbenor.example").FirstOrDefault()); }
			catch (Exception ex) { Line(when + ": solbenor.example DIDN'T resolve: " + ex.Message); }
		}
		// Started before any branch runs, so later timings such as the nettest total and the
		// per-tweak times in the full run are measured from program start.
		Stopwatch sw = Stopwatch.StartNew();
		// Live stretch round trip: stretch to the given size and back while you
		// watch. Logs the signal and monitor both before and during, so the
		// "did it apply or just persist" question answers itself.
		int si = Array.IndexOf(args, "--stretchtest");
		// Both width and height must follow the flag, as in "--stretchtest 1440 1080"; with fewer
		// arguments the branch is skipped.
		if (si >= 0 && si + 2 < args.Length)
		{
			int w = int.Parse(args[si + 1]), h = int.Parse(args[si + 2]);
			StretchState before = Display.State();
			Line($"before: desktop {before?.Desktop} signal {before?.TargetW}x{before?.TargetH} @ {before?.Hz:0.00} scaling {before?.Scaling}");
			string werr = Display.SetStretched(w, h);
			StretchState during = Display.State();
			Line($"SetStretched({w}x{h}) -> {werr ?? "OK"}");
			Line($"during: desktop {during?.Desktop} signal {during?.TargetW}x{during?.TargetH} @ {during?.Hz:0.00} scaling {during?.Scaling} gpuStretched={during?.GpuStretched}");
			// Holds the stretched mode for five seconds so it can be seen on screen before it is
			// reverted.
			System.Threading.Thread.Sleep(5000);
			string nerr = Display.SetNative();
			StretchState after = Display.State();
			Line($"SetNative -> {nerr ?? "OK"}");
			Line($"after: desktop {after?.Desktop} signal {after?.TargetW}x{after?.TargetH} @ {after?.Hz:0.00} scaling {after?.Scaling}");
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--dnslive"))
		{
			// Real round trip with Quad9: switch, look at it from outside while
			// it's up, restore, look at it again.
			Show("before");
			// Switches to the provider at index 2, and a null return is printed as OK; any other
			// string is the error text.
			Line("switch to Quad9 -> " + (NetTest.Switch(NetTest.Providers[2]) ?? "OK"));
			// The pauses let the adapter settle before each snapshot, and the longer one gives
			// time to inspect the switched state from outside.
			System.Threading.Thread.Sleep(2000);
			Show("switched");
			System.Threading.Thread.Sleep(8000);
			Line("undo -> " + (NetTest.Undo() ?? "OK"));
			System.Threading.Thread.Sleep(2000);
			Show("after undo");
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--drivertest"))
		{
			foreach (GpuDriver g in DriverCheck.Gpus())
				Line($"gpu {g.Vendor} '{g.Name}' raw={g.RawVersion} version={g.Version} date={g.Date:yyyy-MM-dd} legacy={g.Legacy}");
			Line("conversions: 32.0.16.2124 -> " + DriverCheck.NvidiaVersion("32.0.16.2124") +
				", 32.0.15.6614 -> " + DriverCheck.NvidiaVersion("32.0.15.6614") +
				", 32.0.15.8180 -> " + DriverCheck.NvidiaVersion("32.0.15.8180") +
				", 30.0.14.7212 -> " + DriverCheck.NvidiaVersion("30.0.14.7212"));
			// Each name is passed to the current-card check so its result can be compared across
			// old and new card families.
			foreach (string nm in new[] { "NVIDIA GeForce RTX 5050", "NVIDIA GeForce GTX 1660 SUPER", "NVIDIA GeForce GTX 1080 Ti", "NVIDIA GeForce GTX 970", "NVIDIA GeForce MX450", "NVIDIA GeForce MX350", "NVIDIA RTX A2000", "NVIDIA T1000", "NVIDIA GeForce RTX 4060 Laptop GPU" })
				Line($"current card? {nm} -> {DriverCheck.IsCurrentNvidia(nm)}");
			(string v, DateTime? d, string det) = Task.Run(() => DriverCheck.NewestNvidiaAsync()).Result;
			Line($"newest from {AppConfig.Website}: {v ?? "-"} released {d:yyyy-MM-dd} details {det ?? "-"}");
			// A null status means no graphics card was found; that case is logged instead of
			// reading its fields.
			DriverStatus ds = Task.Run(() => DriverCheck.CheckAsync()).Result;
			Line(ds == null ? "status: no graphics card found" : $"status: outdated={ds.Outdated} title='{ds.Title}' detail='{ds.Detail}'");
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--nettest"))
		{
			foreach (var a in NetTest.InternetAdapters())
				Line($"adapter {a.Name} id={a.Id} v4#{a.Index4} v6#{a.Index6} ipv6internet={a.HasIPv6Internet} dns=[{string.Join(", ", a.Dns)}]");
			IPAddress cur = NetTest.CurrentDns();
			Line($"current DNS: {cur} (provider: {NetTest.ProviderOf(cur)?.Name ?? "none"})");
			// all of the pings at once, as the screen does them
			foreach (NetTest.PingResult p in Task.Run(() => Task.WhenAll(NetTest.Regions.Select(r => NetTest.PingAsync(r, 8)))).Result)
				Line($"ping {p.Region.Name,-10} avg {p.Avg,6:0.0} ms  best {p.Best,6:0.0}  jitter {p.Jitter,5:0.0}  lost {p.LostPercent:0}% ({p.Got}/{p.Sent})");
			// DNS: every provider's server, asked in parallel, same as the screen
			List<Func<Task<NetTest.DnsResult>>> jobs = new List<Func<Task<NetTest.DnsResult>>>();
			foreach (NetTest.DnsChoice c in NetTest.Providers)
				jobs.Add(() => NetTest.TimeDnsAsync(c.Name, IPAddress.Parse(c.V4[0]), c));
			// The "Current" entry is added only when a current DNS server was found, so its result
			// comes after all providers.
			if (cur != null) jobs.Add(() => NetTest.TimeDnsAsync("Current", cur));
			foreach (NetTest.DnsResult r in Task.Run(() => Task.WhenAll(jobs.Select(j => j()))).Result)
				Line($"dns  {r.Name,-10} {r.Server,-16} median {r.Median,6:0.0} ms  answered {r.Answered}/{r.Asked}  works={r.Works}");
			// The full switch -> undo cycle in dry-run mode, to confirm the right
			// calls without touching the connection.
			NetTest.DryRun = new List<string>();
			Line("switch to Cloudflare (dry run) -> " + (NetTest.Switch(NetTest.Providers[0]) ?? "OK"));
			foreach (string s in NetTest.DryRun) Line("   " + s);
			NetTest.DryRun.Clear();
			Line($"has a saved backup: {NetTest.HasBackup}");
			Line("undo (dry run) -> " + (NetTest.Undo() ?? "OK"));
			foreach (string s in NetTest.DryRun) Line("   " + s);
			// Setting the list back to null ends dry-run mode for anything that runs later in this
			// process.
			NetTest.DryRun = null;
			Line(string.Format("took {0:0.0}s", sw.Elapsed.TotalSeconds));
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--robapply"))
		{
			Line($"competitive before: {RobRun.IsCompetitive()}");
			Line("ApplyCompetitive -> " + (RobRun.ApplyCompetitive() ?? "OK"));
			Line($"competitive after: {RobRun.IsCompetitive()}");
			foreach (string key in new[] { "hbao_setting", "screen_space_reflections_setting", "additional_cast_lights_setting", "global_texture_mipmap_limit", "resolution_setting" })
				Line("  " + key + " = " + RobRun.ReadValue(key));
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		int poti = Array.IndexOf(args, "--nvpotato");
		// Needs a value after the flag: either a bias number or "off".
		if (poti >= 0 && poti + 1 < args.Length)
		{
			// Set up a potato profile for ROB RUN: --nvpotato <bias> [1=TRSS on]
			// or --nvpotato off to delete ours. --nvpath looks up another exe's
			// profile; --nvfilter adds aniso/quality/power/vsync; --nvcap sets a
			// frame-rate cap.
			using (NvDrs s = new NvDrs())
			{
				nint h = s.FindProfileForApp("rob run.exe", out string pname);
				if (args[poti + 1] == "off")
				{
					// A profile is deleted only if it carries this app's own profile name; a
					// profile under any other name is reported and left alone.
					Line(h == IntPtr.Zero ? "no profile" : pname != "ROB RUN (ZeroDrag Potato)"
						? $"profile is \"{pname}\", not ours: left alone"
						: $"delete -> {s.DeleteProfile(h)}  save -> {s.Save()}");
				}
				else
				{
					uint bias = uint.Parse(args[poti + 1]);
					// Transparency supersampling is switched on only when the optional argument
					// after the bias is exactly "1".
					bool trss = poti + 2 < args.Length && args[poti + 2] == "1";
					int npath = Array.IndexOf(args, "--nvpath");
					if (npath >= 0 && npath + 1 < args.Length)
					{
						// With --nvpath, the app's own profile is removed first, and then the
						// other executable's driver profile becomes the target.
						nint own = s.FindProfile("ROB RUN (ZeroDrag Potato)");
						if (own != IntPtr.Zero)
							Line($"removed ZeroDrag's own profile -> {s.DeleteProfile(own)}");
						h = s.FindProfileForApp(args[npath + 1], out pname);
						Line($"driver's profile for {args[npath + 1]}: {(h == IntPtr.Zero ? "none" : pname)}");
					}
					// When no profile was found, the app's own profile is created for the game's
					// executable, even if --nvpath named a different exe.
					if (h == IntPtr.Zero)
					{
						h = s.CreateProfileForApp("ROB RUN (ZeroDrag Potato)", "rob run.exe", "ROB RUN");
						pname = "ROB RUN (ZeroDrag Potato)";
					}
					Line("profile: " + pname);
					Line($"driver-controlled off -> {s.SetDword(h, NvDrs.AUTO_LODBIASADJUST_ID, 0)}");
					Line($"bias {bias} -> {s.SetDword(h, NvDrs.LODBIASADJUST_ID, bias)}");
					// Without "1" the setting is reset rather than written, so a replay-all value
					// from an earlier run is cleared.
					Line(trss ? $"transparency SS replay-all -> {s.SetDword(h, NvDrs.AA_MODE_REPLAY_ID, NvDrs.AA_MODE_REPLAY_MODE_ALL)}"
						: $"transparency SS reset -> {s.ResetSetting(h, NvDrs.AA_MODE_REPLAY_ID)}");
					// Driver-level filtering: aniso mode "user", aniso level
					// off, quality "high performance", power "prefer maximum
					// performance", vsync off.
					if (args.Contains("--nvfilter"))
					{
						Line($"aniso mode user -> {s.SetDword(h, NvDrs.ANISO_MODE_SELECTOR_ID, 1)}");
						Line($"aniso level off/linear -> {s.SetDword(h, NvDrs.ANISO_MODE_LEVEL_ID, 1)}");
						Line($"quality high performance -> {s.SetDword(h, NvDrs.QUALITY_ENHANCEMENTS_ID, 20)}");
						Line($"power max -> {s.SetDword(h, NvDrs.PREFERRED_PSTATE_ID, 1)}");
						Line($"vsync off -> {s.SetDword(h, NvDrs.VSYNCMODE_ID, 0x08416747)}");
					}
					// Driver's GPU frame-rate limiter (0 = remove the override).
					int nc = Array.IndexOf(args, "--nvcap");
					if (nc >= 0 && nc + 1 < args.Length)
					{
						uint cap = uint.Parse(args[nc + 1]);
						Line(cap == 0 ? $"fps cap removed -> {s.ResetSetting(h, 0x10835002)}"
							: $"fps cap {cap} -> {s.SetDword(h, 0x10835002, cap)}");
					}
					// Changes are kept only if Save runs; the probe branch below relies on
					// skipping it to discard its edits.
					Line($"save -> {s.Save()}");
				}
			}
			// A second session reads the profile back after the first was disposed, so the "now"
			// line shows what Save stored.
			using (NvDrs check = new NvDrs())
			{
				int pi = Array.IndexOf(args, "--nvpath");
				// Reads back the same executable the branch above targeted: the --nvpath exe if
				// given, else the game's exe.
				string cexe = pi >= 0 && pi + 1 < args.Length ? args[pi + 1] : "rob run.exe";
				nint cp = check.FindProfileForApp(cexe, out string cpn);
				Line(cp == IntPtr.Zero ? $"now: no profile for {cexe}"
					: $"now: {cpn}: bias={check.GetDword(cp, NvDrs.LODBIASADJUST_ID).Value} auto={check.GetDword(cp, NvDrs.AUTO_LODBIASADJUST_ID).Value} trss={check.GetDword(cp, NvDrs.AA_MODE_REPLAY_ID).Value}");
			}
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--potatoclean"))
		{
			// Reset every setting Potato may have set on the game's driver
			// profile and clear the saved backup in potato.json.
			using (NvDrs s = new NvDrs())
			{
				// ExePath can be null, in which case the bare executable name is used for the
				// lookup.
				nint h = s.FindProfileForApp(RobRun.ExePath ?? "rob run.exe", out string pn);
				Line("driver's profile: " + (h == IntPtr.Zero ? "none" : pn) + "  (path " + RobRun.ExePath + ")");
				if (h != IntPtr.Zero)
				{
					// These are the settings the --nvpotato branch can write, including the
					// frame-rate cap ID.
					foreach (uint id in new uint[] { NvDrs.AUTO_LODBIASADJUST_ID, NvDrs.LODBIASADJUST_ID, NvDrs.AA_MODE_REPLAY_ID, NvDrs.ANISO_MODE_SELECTOR_ID, NvDrs.ANISO_MODE_LEVEL_ID, NvDrs.QUALITY_ENHANCEMENTS_ID, NvDrs.PREFERRED_PSTATE_ID, NvDrs.VSYNCMODE_ID, 0x10835002 })
					{
						NvDrs.Dword v = s.GetDword(h, id);
						// Only values set on this profile itself are reset; anything not marked as
						// set here is left untouched.
						if (v.UserSetHere) Line($"  reset 0x{id:X8} -> {s.ResetSetting(h, id)}");
					}
					Line($"save -> {s.Save()}");
				}
			}
			// Overwrites the backup with an empty one. With no return here, "--potatoclean" alone
			// continues into the full run below, and the cleanup lines appear at the top of that
			// report.
			JsonFile.Save("potato.json", new PotatoBackup());
		}
		int seti = Array.IndexOf(args, "--potatoset");
		if (seti >= 0 && seti + 1 < args.Length)
		{
			// Apply a potato level on the real machine and log what the driver
			// reports before/after.
			PotatoLevel level = (PotatoLevel)int.Parse(args[seti + 1]);
			Line($"before: {Potato.Read().Level}");
			string err = Potato.Apply(level);
			var st = Potato.Read();
			Line($"Apply({level}) -> {err ?? "OK"}");
			Line($"after: {st.Level} detail={st.Detail}");
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--potatoprobe"))
		{
			// Read and change settings on the game's driver profile in a session
			// that is never saved, so the machine ends up exactly as before.
			Line($"nvidia={NvDrs.Available}");
			Potato.Status before = Potato.Read();
			Line($"current: {before.Level} detail={before.Detail}");
			Line("game mip=" + RobRun.ReadValue("global_texture_mipmap_limit") + " budget=" + RobRun.ReadValue("streaming_mipmaps_memory_budget"));
			// The driver-profile part runs only when the driver settings API is reported as
			// available; the level and game values above are logged either way.
			if (NvDrs.Available)
			{
				using (NvDrs drs = new NvDrs())
				{
					nint p = drs.FindProfileForApp("rob run.exe", out string pname);
					Line("profile for rob run.exe: " + (p == IntPtr.Zero ? "none" : pname));
					// If the game has no profile, a throwaway profile for a probe exe is made in
					// this unsaved session and then looked up again, to check that app lookup
					// works.
					if (p == IntPtr.Zero) { p = drs.CreateProfileForApp("ZeroDrag probe (not saved)", "zerodrag-probe-test.exe", "probe"); Line("created in-memory profile: " + drs.ProfileName(p)); nint back = drs.FindProfileForApp("zerodrag-probe-test.exe", out string bname); Line("find app again: " + (back == IntPtr.Zero ? "none" : bname)); }
					foreach (uint id in new uint[] { NvDrs.AUTO_LODBIASADJUST_ID, NvDrs.LODBIASADJUST_ID, NvDrs.AA_MODE_REPLAY_ID })
					{
						NvDrs.Dword v = drs.GetDword(p, id);
						Line($"  before 0x{id:X8}: found={v.Found} value={v.Value} (0x{v.Value:X}) location={v.Location} predefined={v.IsPredefined}");
					}
					// Do NOT call SaveSettings: this session is discarded.
					Line($"  set auto=0 -> {drs.SetDword(p, NvDrs.AUTO_LODBIASADJUST_ID, 0)}  set bias=24 -> {drs.SetDword(p, NvDrs.LODBIASADJUST_ID, 24)}");
					foreach (uint id in new uint[] { NvDrs.AUTO_LODBIASADJUST_ID, NvDrs.LODBIASADJUST_ID })
					{
						NvDrs.Dword v = drs.GetDword(p, id);
						Line($"  after  0x{id:X8}: found={v.Found} value={v.Value} location={v.Location} predefined={v.IsPredefined} userSetHere={v.UserSetHere}");
					}
					// Resets the bias and reads it again to show what a reset leaves on the
					// profile.
					Line($"  reset bias -> {drs.ResetSetting(p, NvDrs.LODBIASADJUST_ID)}; now {drs.GetDword(p, NvDrs.LODBIASADJUST_ID).Value}");
					Line("session closed without saving");
				}
				// Reading the level must not have changed anything.
				Line($"after probe: {Potato.Read().Level} (should match 'current')");
			}
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		if (args.Contains("--stretchprobe"))
		{
			// Dump every display path, then ask CCD to validate a few stretched
			// modes on the primary path without committing them.
			int q = Ccd.Query(out Ccd.PATH_INFO[] paths, out Ccd.MODE_INFO[] modes);
			Line($"query={q} paths={paths?.Length} modes={modes?.Length}");
			if (q == 0)
			{
				for (int i = 0; i < paths.Length; i++)
				{
					Ccd.PATH_INFO p = paths[i];
					// Each path holds indexes into the shared modes array, with separate entries
					// for its source and target mode.
					Ccd.SOURCE_MODE sm = modes[p.source.modeInfoIdx].sourceMode;
					Ccd.VIDEO_SIGNAL_INFO tg = modes[p.target.modeInfoIdx].targetMode;
					// The refresh rate is Num/Den, for example 60000/1000 gives 60.00 Hz; a zero
					// denominator prints 0 instead of dividing.
					Line($"path {i}: source {sm.width}x{sm.height} at {sm.x},{sm.y}  target {tg.activeSize.cx}x{tg.activeSize.cy} " +
						$"@ {(tg.vSyncFreq.Den == 0 ? 0 : (double)tg.vSyncFreq.Num / tg.vSyncFreq.Den):0.00} Hz  " +
						$"scaling={p.target.scaling} tech={p.target.outputTechnology} flags={p.flags}");
				}
				int pp = Ccd.PrimaryPath(paths, modes);
				foreach ((int w, int h) in new[] { (1920, 1080), (1440, 1080), (1280, 1080), (1280, 960), (1600, 1080) })
				{
					// Retarget the primary path's source to W x H at stretched
					// scaling and ask CCD to validate the supplied config without
					// applying it.
					Ccd.PATH_INFO[] clone = (Ccd.PATH_INFO[])paths.Clone();
					Ccd.MODE_INFO[] cm = (Ccd.MODE_INFO[])modes.Clone();
					uint mi = clone[pp].source.modeInfoIdx;
					cm[mi].sourceMode.width = (uint)w;
					cm[mi].sourceMode.height = (uint)h;
					clone[pp].target.scaling = Ccd.SCALING_STRETCHED;
					// With SDC_VALIDATE, SetDisplayConfig only checks the supplied configuration
					// without applying it; 0 means the mode would be accepted.
					int vr = Ccd.Set(clone, cm, Ccd.SDC_USE_SUPPLIED_DISPLAY_CONFIG | Ccd.SDC_VALIDATE);
					Line($"validate {w}x{h} stretched on current target: {vr}");
				}
			}
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		int keyi = Array.IndexOf(args, "--key");
		if (keyi >= 0 && keyi + 1 < args.Length)
		{
			// Activate a key the way the activation screen does and log the
			// result. A licence file that didn't exist before is removed again
			// unless --keep is given.
			string lfile = Path.Combine(Paths.Folder, "license.dat");
			// Records whether a licence file already existed, so only a file created by this run
			// is removed afterwards.
			bool existed = File.Exists(lfile);
			LicenseClient lc = new LicenseClient();
			string key = args[keyi + 1];
			// GetAwaiter().GetResult() rethrows the task's own exception rather than wrapping it
			// in an AggregateException.
			ActivationResult r = Task.Run(() => lc.ActivateAsync(key)).GetAwaiter().GetResult();
			// Masks all but the last four characters: a 9-character key ending in "1234" prints as
			// "*****1234"; keys of four or fewer characters print as "****".
			string shownKey = key.Length > 4 ? new string('*', key.Length - 4) + key.Substring(key.Length - 4) : "****";
			Line($"activate {shownKey} against {AppConfig.Website}: ok={r.Ok} error={r.Error} message={r.Message}");
			if (r.Ok) Line($"  products={string.Join(",", lc.Current.Products)} pack={lc.Current.IsPack} plan={lc.Current.PlanText} valid={lc.IsValid}");
			if (!existed && File.Exists(lfile) && !args.Contains("--keep")) File.Delete(lfile);
			File.WriteAllText(outFile, report.ToString());
			return;
		}
		// The full survey. Any exception stops the remaining sections, and the report records it
		// as FAILED.
		try
		{
			Line($"ZeroDrag {AppConfig.Version} self-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			Line($"Windows build {Win32.WindowsBuild}, admin={new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)}, laptop={Catalog.IsLaptop}");
			Line("Machine id " + MachineId.Compute());
			TweakEngine engine = new TweakEngine();
			Line($"\nTWEAKS ({engine.Tweaks.Count})");
			foreach (Tweak t in engine.Tweaks)
			{
				long t0 = sw.ElapsedMilliseconds;
				engine.Refresh(t);
				// Reading Available can throw; such an op is counted as unavailable instead of
				// stopping the tweak list.
				int avail = t.Ops.Count(o => { try { return o.Available; } catch { return false; } });
				Line($"  [{t.Tier,-8}] {t.Id,-24} {t.StateText,-10} ops {avail}/{t.Ops.Count}  oneclick={t.OneClick}  {t.BlockedReason ?? ""}  ({sw.ElapsedMilliseconds - t0} ms)");
			}
			Line($"One-click set now: {engine.OneClickSet().Count} -> {string.Join(", ", engine.OneClickSet().Select(t => t.Id))}");
			Line("\nDISPLAY");
			Line($"  current {Display.Current()}  saved {Display.Saved()}");
			List<DisplayMode> modes = Display.Modes();
			Line($"  {modes.Count} modes; 1440x1080 max {Display.MaxHz(1440, 1080)} Hz; 1280x1080 max {Display.MaxHz(1280, 1080)} Hz");
			Line("\nROB RUN");
			Line($"  installed={RobRun.IsInstalled} running={RobRun.IsRunning} file={RobRun.SettingsFile}");
			Line($"  resolution={RobRun.CurrentResolution()} competitive={RobRun.IsCompetitive()} backup={RobRun.HasBackup}");
			Line("\nCLEAN");
			foreach (JunkItem j in Cleaner.Items()) Line($"  {j.Id,-10} {Cleaner.Format(Cleaner.Measure(j))}");
			List<StartupItem> startup = Cleaner.StartupApps();
			Line($"  startup apps: {startup.Count}");
			foreach (StartupItem s in startup) Line("    " + (s.Enabled ? "on " : "off") + " " + s.Name + " (" + s.Publisher + ", " + s.Location + ")");
			Line("\nFPS ANALYZER");
			string csv = Path.Combine(Path.GetTempPath(), "zd-selftest.csv");
			StringBuilder sb = new StringBuilder("Application,ProcessID,FrameTime\n");
			// A fixed seed makes the synthetic frame times the same on every run.
			Random rng = new Random(1);
			// Frames 0, 100, 200 and so on take 20 ms, which is 10 spikes in 1000 frames, or 1%.
			// The rest take 5.0 to 5.2 ms. Invariant culture keeps the decimal point as "." on any
			// locale.
			for (int i = 0; i < 1000; i++) sb.Append("ROB RUN.exe,1," + (i % 100 == 0 ? 20.0 : 5.0 + rng.NextDouble() * 0.2).ToString(CultureInfo.InvariantCulture) + "\n");
			File.WriteAllText(csv, sb.ToString());
			FpsResult r = FpsTest.Analyze(csv);
			// The temporary CSV is removed once it has been analysed.
			File.Delete(csv);
			Line($"  synthetic: {r.AvgFps:0.0} avg, {r.Low1:0.0} 1% low, {r.Low01:0.0} 0.1% low, {r.Frames} frames");
			Line("\nAUTOSTART task set: " + Autostart.IsSet);
			Line($"\nDone in {sw.ElapsedMilliseconds} ms");
		}
		catch (Exception ex)
		{
			Line("FAILED: " + ex);
		}
		// Reached after the try/catch, so the report is written on success and on failure.
		File.WriteAllText(outFile, report.ToString());
	}
}
