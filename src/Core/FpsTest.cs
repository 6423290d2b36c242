using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZeroDrag.Core
{
    public static class FpsTest
    {
        // A frame-time CSV (a FrameTime column in ms). The average is the mean of each frame's fps;
        // the 1% and 0.1% lows are the fps of the slowest 1% and 0.1% of frames (at least one), from
        // their mean frame time. A file without a FrameTime column or without frames gives all zeros,
        // which the caller shows as is.
        public static FpsResult Analyze(string csvPath)
        {
            List<double> ms = new List<double>();
            int col = -1;
            foreach (string line in File.ReadLines(csvPath))
            {
                string[] c = line.Split(',');
                if (col < 0) { col = Array.FindIndex(c, h => h.Trim().Trim('"').Equals("FrameTime", StringComparison.OrdinalIgnoreCase)); if (col < 0) break; continue; }
                double v;
                if (col < c.Length && double.TryParse(c[col].Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) ms.Add(v);
            }
            if (ms.Count == 0) return new FpsResult();
            ms.Sort((a, b) => b.CompareTo(a));
            return new FpsResult
            {
                Frames = ms.Count,
                AvgFps = ms.Average(t => 1000 / t),
                Low1 = 1000 / ms.Take(Math.Max(1, ms.Count / 100)).Average(),
                Low01 = 1000 / ms.Take(Math.Max(1, ms.Count / 1000)).Average(),
            };
        }
    }
}
