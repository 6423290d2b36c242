// Stand-in for Windows' powershell.exe, Checkpoint-Computer only: -Command "Checkpoint-Computer
// -Description '…' -RestorePointType MODIFY_SETTINGS" records a System Restore point in
// $ZD_STUBS_STATE/restorepoints.txt (UTC time, type, description a line). As on Windows, none is made
// within 1440 minutes (its default creation frequency) of the last one: a warning, and exit code 0.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs
{
    static class PowerShell
    {
        static int Error(string text) { Console.Error.WriteLine("Checkpoint-Computer : " + text); return 1; }

        public static int Run(string[] a)
        {
            int c = Array.FindIndex(a, x => x.Equals("-Command", StringComparison.OrdinalIgnoreCase));
            string cmd = c < 0 ? "" : string.Join(" ", a.Skip(c + 1)).Trim();
            string verb = cmd.Split(' ')[0];
            if (!verb.Equals("Checkpoint-Computer", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(verb + " : The term '" + verb + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                return 1;
            }
            Match d = Regex.Match(cmd, @"-Description\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            Match t = Regex.Match(cmd, @"-RestorePointType\s+(\S+)", RegexOptions.IgnoreCase);
            if (!d.Success) return Error("Cannot process command because of one or more missing mandatory parameters: Description.");
            string type = t.Groups[1].Value.ToUpperInvariant();
            // Any type but MODIFY_SETTINGS is refused here, and so is a missing -RestorePointType.
            // Checkpoint-Computer on Windows also accepts APPLICATION_INSTALL, which is its
            // default, as well as APPLICATION_UNINSTALL, DEVICE_DRIVER_INSTALL and
            // CANCELLED_OPERATION.
            if (type != "MODIFY_SETTINGS") return Error("Cannot bind parameter 'RestorePointType'. Cannot convert value \"" + t.Groups[1].Value + "\" to type \"System.String\".");

            string file = Path.Combine(State.Dir, "restorepoints.txt");
            string last = File.Exists(file) ? File.ReadLines(file).LastOrDefault() : null;
            // The 1440-minute gap is fixed in this stub. Windows reads it from
            // SystemRestorePointCreationFrequency when that registry value is set.
            if (last != null && DateTime.UtcNow - DateTime.Parse(last.Split('\t')[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) < TimeSpan.FromMinutes(1440))
            {
                Console.WriteLine("WARNING: A new system restore point cannot be created because one has already been created within the past "
                    + "1440 minutes. The frequency of restore point creation can be changed by creating the DWORD value "
                    + "'SystemRestorePointCreationFrequency' under the registry key 'HKLM\\Software\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore'. "
                    + "The value of this registry key indicates the necessary time interval (in minutes) between two restore point creation. "
                    + "The default value is 1440 minutes (24 hours).");
                return 0;
            }
            File.AppendAllText(file, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\t" + type + "\t" + d.Groups[1].Value.Replace("''", "'") + "\n");
            return 0;
        }
    }
}
