/*
 * Derives a fixed-length id from the MachineGuid in the 64-bit registry view, falling back to the
 * computer name when the guid can't be read.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    public static class MachineId
    {
        // A stable id of this Windows install: its MachineGuid, hashed.
        public static string Compute()
        {
            string guid = null;
            try
            {
                // The 64-bit view reads the same key whether the process runs as 32-bit or 64-bit.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("zerodrag:" + (guid ?? Environment.MachineName)));
                // The tagged value is hashed with SHA-256 and the first 16 bytes are kept as 32
                // uppercase hex characters without dashes.
                return BitConverter.ToString(h, 0, 16).Replace("-", "");
            }
        }
    }
}
