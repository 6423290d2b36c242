using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZeroDrag.Licensing;

namespace ZeroDrag.Core
{
    // The graphics driver check: the display adapters Windows lists, and whether an NVIDIA card's
    // driver is older than the newest one the website names.
    public static class DriverCheck
    {
        // Windows' display-adapter device class; each adapter is a numbered subkey (0000, 0001, ...).
        const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static List<GpuDriver> Gpus()
        {
            var list = new List<GpuDriver>();
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(ClassKey))
                {
                    if (cls == null) return list;
                    // Only the numbered subkeys: "Properties" beside them is closed to users.
                    foreach (string sub in cls.GetSubKeyNames().Where(s => Regex.IsMatch(s, @"^\d{4}$")))
                        using (RegistryKey k = cls.OpenSubKey(sub))
                        {
                            string name = k?.GetValue("DriverDesc") as string;
                            if (string.IsNullOrEmpty(name)) continue;
                            string dev = (k.GetValue("MatchingDeviceId") as string ?? "").ToLowerInvariant();
                            string vendor = dev.Contains("ven_10de") ? "NVIDIA" : dev.Contains("ven_1002") ? "AMD" : dev.Contains("ven_8086") ? "Intel" : "Other";
                            string raw = k.GetValue("DriverVersion") as string;
                            // Windows writes DriverDate as month-day-year, e.g. "3-14-2025".
                            DateTime date;
                            bool dated = DateTime.TryParseExact(k.GetValue("DriverDate") as string, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                            bool nv = vendor == "NVIDIA";
                            list.Add(new GpuDriver
                            {
                                Vendor = vendor, Name = name, RawVersion = raw,
                                Version = nv ? NvidiaVersion(raw) : raw,
                                Date = dated ? date : (DateTime?)null,
                                Legacy = nv && !IsCurrentNvidia(name)
                            });
                        }
                }
            }
            catch (Exception ex) { Log.Error("Reading the display adapters", ex); }
            return list;
        }

        // NVIDIA's version from Windows' driver version: the last five digits of the last two
        // parts, "32.0.15.6614" -> "566.14". Null when it isn't in that form.
        public static string NvidiaVersion(string raw)
        {
            string[] p = (raw ?? "").Split('.');
            if (p.Length != 4 || !p.All(x => x.Length > 0 && x.All(char.IsDigit))) return null;
            string d = p[2] + p[3].PadLeft(4, '0');
            d = d.Substring(d.Length - 5);
            return d.Substring(0, 3) + "." + d.Substring(3);
        }

        // GeForce RTX and GeForce GTX 16 cards: the ones on NVIDIA's newest driver.
        public static bool IsCurrentNvidia(string name)
        {
            return name != null && Regex.IsMatch(name, @"\bGeForce\s+(RTX|GTX\s+16)", RegexOptions.IgnoreCase);
        }

        // The newest NVIDIA driver the website names; nulls when it can't be had.
        public static async Task<(string version, DateTime? released, string details)> NewestNvidiaAsync()
        {
            try
            {
                string json = await Http.GetStringAsync(AppConfig.Website + "/zerodrag/nvidia-driver.json");
                var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                string v = d.TryGetValue("version", out object vo) ? vo as string : null;
                DateTime rel;
                DateTime? released = d.TryGetValue("released", out object ro) && DateTime.TryParseExact(ro as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out rel) ? rel : (DateTime?)null;
                return (v, released, d.TryGetValue("details", out object det) ? det as string : null);
            }
            catch (Exception ex) { Log.Error("Newest NVIDIA driver", ex); return (null, null, null); }
        }

        // Null without a graphics card; else whether its driver is older than NVIDIA's newest.
        // A current NVIDIA card is checked first, then any NVIDIA card, then the others.
        public static async Task<DriverStatus> CheckAsync()
        {
            GpuDriver g = Gpus().OrderBy(x => x.Vendor == "NVIDIA" ? (x.Legacy ? 1 : 0) : 2).FirstOrDefault();
            if (g == null) return null;
            string have = $"{g.Name}: driver {g.Version ?? g.RawVersion ?? "unknown"}" + (g.Date.HasValue ? $" from {g.Date:d MMM yyyy}" : "");
            if (g.Vendor != "NVIDIA")
                return new DriverStatus { Title = "Driver check is for NVIDIA cards", Detail = have + ". Only NVIDIA RTX and GTX 16 cards are compared with the newest driver." };
            if (g.Legacy)
                return new DriverStatus { Title = "Driver check doesn't cover this card", Detail = have + ". NVIDIA's newest driver is for RTX and GTX 16 cards." };
            var newest = await NewestNvidiaAsync();
            Version mine, top;
            if (!Version.TryParse(g.Version, out mine) || !Version.TryParse(newest.version, out top))
                return new DriverStatus { Title = "Couldn't check for a newer driver", Detail = have + ". Check your internet connection and try again." };
            string latest = $"NVIDIA's newest is {newest.version}" + (newest.released.HasValue ? $" from {newest.released:d MMM yyyy}" : "");
            return mine < top
                ? new DriverStatus { Outdated = true, Title = "Graphics driver out of date", Detail = have + ". " + latest + ": press Update, then restart your PC." }
                : new DriverStatus { Title = "Graphics driver up to date", Detail = have + ". " + latest + "." };
        }
    }
}
