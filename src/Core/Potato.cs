/*
 * Lowers the game's texture detail through a per-application driver profile, and puts back the
 * earlier values when set to Off. Read finds the profile bound to the game's executable and maps
 * the LOD bias set there to a level. Apply either creates a profile or first snapshots every
 * setting it will touch into a JSON backup. It then writes the extra settings and the level's
 * bias, and saves. Off uses that backup either to delete a profile this code created or to restore
 * or reset each setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZeroDrag.Core
{
    // What Potato mode wrote, so Off can put the driver profile back.
    public sealed class PotatoBackup
    {
        /// <summary>
        /// Zero means Off or not yet applied. Apply stores the level only after the driver save
        /// succeeds.
        /// </summary>
        public int Level { get; set; }
        public bool CreatedProfile { get; set; }
        public string ProfileName { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// Keys are setting IDs as eight uppercase hex digits. A value of -1 means the setting was
        /// not set in that profile, so Off resets it instead.
        /// </summary>
        public Dictionary<string, long> NvOriginal { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, string> GameOriginal { get; set; } = new Dictionary<string, string>();
    }

    // Potato mode: one dial that lowers the game's texture detail through the
    // NVIDIA driver's per-application profile (texture LOD bias plus a few related
    // driver settings), keeping the originals so Off puts them back.
    public static class Potato
    {
        public static bool UsesNvidia => Native.NvDrs.Available;
        // What the profile binds when the game's own path isn't known.
        public const string Exe = "rob run.exe";
        const string OurProfile = "ROB RUN (ZeroDrag Potato)";
        const string BackupName = "potato.json";
        const string DriverTip = "\n\nThis is usually an out-of-date NVIDIA driver. ZeroDrag's Optimize page shows if yours is old: press Update there (or use the NVIDIA app), restart your PC and try again.";
        const uint LodBias = Native.NvDrs.LODBIASADJUST_ID;
        /// <summary>
        /// Binds to the game's full path when it is known, and otherwise to the bare executable
        /// name.
        /// </summary>
        static string Target => RobRun.ExePath ?? Exe;

        /// <summary>
        /// Names and Bias are indexed by the level's integer value, from Off (0) to Full (3).
        /// </summary>
        public static readonly string[] Names = { "Off", "Light", "Medium", "Full potato" };
        // Texture LOD bias in eighths: +3, +6 and +15.
        static readonly uint[] Bias = { 0u, 24u, 48u, 120u };
        public static readonly double[] PreviewShrink = { 1, 8, 32, 128 };

        public sealed class Status
        {
            public PotatoLevel Level;
            public string Detail; // what the page says under the dial
        }

        // Driver settings written alongside the LOD bias. The originals are
        // captured before the first write and put back on Off.
        static readonly KeyValuePair<uint, uint>[] Extras =
        {
            new KeyValuePair<uint, uint>(Native.NvDrs.AUTO_LODBIASADJUST_ID, 0),
            new KeyValuePair<uint, uint>(Native.NvDrs.AA_MODE_REPLAY_ID, Native.NvDrs.AA_MODE_REPLAY_MODE_ALL),
            new KeyValuePair<uint, uint>(Native.NvDrs.ANISO_MODE_SELECTOR_ID, 1),
            new KeyValuePair<uint, uint>(Native.NvDrs.ANISO_MODE_LEVEL_ID, 1),
            new KeyValuePair<uint, uint>(Native.NvDrs.QUALITY_ENHANCEMENTS_ID, 20),
            new KeyValuePair<uint, uint>(Native.NvDrs.PREFERRED_PSTATE_ID, 1),
            new KeyValuePair<uint, uint>(Native.NvDrs.VSYNCMODE_ID, 0x08416747),
        };
        /// <summary>
        /// The eight settings captured before the first write and restored on Off: the seven
        /// extras, plus the LOD bias.
        /// </summary>
        static readonly uint[] AllIds = Extras.Select(e => e.Key).Concat(new[] { LodBias }).ToArray();

        public static Status Read()
        {
            try
            {
                // Without the driver API, or without a profile for the game, Read reports Off with
                // no detail.
                if (!UsesNvidia) return Off(null);
                using (Native.NvDrs d = new Native.NvDrs())
                {
                    string name;
                    IntPtr prof = d.FindProfileForApp(Target, out name);
                    if (prof == IntPtr.Zero) return Off(null);
                    // Only a bias set in this profile itself counts; an inherited or
                    // driver-default value reads as Off.
                    Native.NvDrs.Dword s = d.GetDword(prof, LodBias);
                    // Values with the top bit set also read as Off.
                    if (!s.UserSetHere || s.Value == 0 || s.Value > 0x7FFFFFFF)
                        return Off(null);
                    int i = Array.IndexOf(Bias, s.Value);
                    return new Status
                    {
                        Level = i > 0 ? (PotatoLevel)i : s.Value >= 96 ? PotatoLevel.Full : s.Value >= 40 ? PotatoLevel.Medium : PotatoLevel.Light,
                        Detail = "NVIDIA profile \"" + name + "\", texture LOD bias +" + (s.Value / 8.0).ToString("0.##", CultureInfo.InvariantCulture),
                    };
                }
            }
            catch (Exception e) { Log.Error("Potato read", e); }
            return Off(null);
        }
        static Status Off(string d) => new Status { Level = PotatoLevel.Off, Detail = d };

        public static string Apply(PotatoLevel level)
        {
            if (!UsesNvidia) return "Potato mode needs an NVIDIA graphics card (it works through the NVIDIA driver).";
            PotatoBackup b = JsonFile.Load<PotatoBackup>(BackupName);
            try
            {
                using (Native.NvDrs d = new Native.NvDrs())
                {
                    string profName;
                    IntPtr prof = d.FindProfileForApp(Target, out profName);

                    if (level == PotatoLevel.Off)
                    {
                        if (prof != IntPtr.Zero)
                        {
                            // A profile this tool created is deleted whole; otherwise each
                            // setting gets its recorded original back, and one with no
                            // original that is set here is reset to the driver default.
                            int rc;
                            // The profile is deleted only when the backup says it was created and
                            // its name is still this tool's own.
                            if (b.CreatedProfile && profName == OurProfile)
                            {
                                rc = d.DeleteProfile(prof);
                            }
                            else
                            {
                                rc = 0;
                                foreach (uint id in AllIds)
                                {
                                    long restore;
                                    long o = b.NvOriginal.TryGetValue(id.ToString("X8"), out restore) ? restore : -1;
                                    Native.NvDrs.Dword cur = d.GetDword(prof, id);
                                    // A recorded original is written back. With none recorded, a
                                    // setting set here is reset, and one not set here is left
                                    // alone.
                                    int r = o >= 0 ? d.SetDword(prof, id, (uint)o) : cur.UserSetHere ? d.ResetSetting(prof, id) : 0;
                                    // Keeps the last failure code but continues, so the other
                                    // settings are still restored.
                                    if (r != 0) rc = r;
                                }
                            }
                            if (rc != 0) return "The NVIDIA driver refused to undo it (" + rc + ")." + DriverTip;
                            rc = d.Save();
                            if (rc != 0) return "Couldn't save the NVIDIA settings (" + rc + ")." + DriverTip;
                        }
                        // The backup is cleared even when no profile was found.
                        JsonFile.Save(BackupName, new PotatoBackup()); // nothing of ours left in the driver
                        Log.Info("Potato mode off");
                        return null;
                    }

                    // With this profile already at a level, its originals were captured earlier.
                    // Capturing again would record Potato's own values as the originals.
                    bool mine = b.Level > 0 && b.ProfileName == profName && prof != IntPtr.Zero;
                    if (prof == IntPtr.Zero)
                    {
                        prof = d.CreateProfileForApp(OurProfile, Target, "ROB RUN");
                        profName = OurProfile;
                        // A new profile has nothing to restore; Off will delete it.
                        b = new PotatoBackup { CreatedProfile = true };
                    }
                    else if (!mine)
                    {
                        // A leftover profile with this tool's name is also marked as created, so
                        // Off deletes it.
                        b = new PotatoBackup { CreatedProfile = profName == OurProfile };
                        foreach (uint id in AllIds)
                        {
                            Native.NvDrs.Dword cur = d.GetDword(prof, id);
                            b.NvOriginal[id.ToString("X8")] = cur.UserSetHere ? cur.Value : -1L;
                        }
                    }
                    b.ProfileName = profName;

                    int rc2 = 0;
                    foreach (KeyValuePair<uint, uint> e in Extras)
                        if (rc2 == 0) rc2 = d.SetDword(prof, e.Key, e.Value);
                    // For example, Medium writes 48.
                    if (rc2 == 0) rc2 = d.SetDword(prof, LodBias, Bias[(int)level]);
                    if (rc2 != 0) return "The NVIDIA driver refused the setting (" + rc2 + ")." + DriverTip;
                    rc2 = d.Save();
                    if (rc2 != 0) return "Couldn't save the NVIDIA settings (" + rc2 + ")." + DriverTip;
                    // The level and backup are saved only after the driver save succeeds, so a
                    // failed Apply leaves the previous backup file as it was.
                    b.Level = (int)level;
                    JsonFile.Save(BackupName, b);
                    Log.Info("Potato " + Names[(int)level] + " in NVIDIA profile \"" + profName + "\" (LOD bias " + Bias[(int)level] + "/8)");
                    return null;
                }
            }
            catch (Exception e) { Log.Error("Potato", e); return "Couldn't change the NVIDIA settings: " + e.Message + (e is InvalidOperationException ? DriverTip : ""); }
        }
    }
}
