/*
 * Holds the app's fixed settings (version, release notes, product id, key coordinates, links) and
 * the plain data types for license details and activation outcomes. Website and BuyUrl are
 * recomputed on each read, so changing the environment variable takes effect without a restart.
 */
using System;
using System.Collections.Generic;

namespace ZeroDrag.Licensing
{
    public static class AppConfig
    {
        /// <summary>Public website — override with the ZERODRAG_API environment variable.</summary>
        public const string DefaultWebsite = "https://solbenor.app";

        public const string Version = "1.3.0";
        public const string ReleaseNotes = "• Driver check: the Optimize page shows if your graphics driver is out of date, with a one-click Update (NVIDIA RTX and GTX 16 cards are compared with NVIDIA's newest driver)\n• An orange dot on Optimize when a new driver is out\n• Potato mode errors now point you to the driver check";
        public const string Product = "zerodrag";
        public const string PublicKeyX = "H7sCKSHsyb0ydC0bvK9wgW5tXmsVlR1Gnb2kIaB1nB0";
        public const string PublicKeyY = "VGWzjIZSQUWgoy3ecpwv1O4F74cd3zL2oh649Hhk-YE";
        public const string DiscordUrl = "https://discord.gg/example";
        public static string Website
        {
            // A blank or whitespace-only variable falls back to the default; either way, trailing
            // slashes are cut. For example, "  host/ " becomes "host", so BuyUrl never ends up
            // with a double slash before its path.
            get { var v = Environment.GetEnvironmentVariable("ZERODRAG_API"); return (string.IsNullOrWhiteSpace(v) ? DefaultWebsite : v.Trim()).TrimEnd('/'); }
        }
        public static string BuyUrl { get { return Website + "/zerodrag#pricing"; } }
    }

    public sealed class LicenseInfo
    {
        public string Key, MachineId, Plan;
        public List<string> Products = new List<string>();
        public long ExpiresAt, IssuedAt;
        /// <summary>
        /// Both product ids must be listed; either one alone counts as a single-product license.
        /// </summary>
        public bool IsPack { get { return Products.Contains("colortuner") && Products.Contains("zerodrag"); } }
        public string PlanText { get { return IsPack ? "Solbenor Pack (Lifetime)" : "Lifetime"; } }
        /// <summary>
        /// Only keys of seven or more characters are masked, keeping the last five after a fixed
        /// prefix. A 20-character key shows its final five characters; null or shorter keys come
        /// back unchanged.
        /// </summary>
        public string MaskedKey { get { return Key != null && Key.Length > 6 ? "CT-•••••-•••••-•••••-" + Key.Substring(Key.Length - 5) : Key; } }
    }

    public sealed class ActivationResult
    {
        public bool Ok;
        public string Error, Message;
        public bool Definitive;
    }
}
