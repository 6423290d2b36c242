using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Core
{
    public static class RobRun
    {
        public static string ExePath => throw new NotImplementedException();
        public static bool IsInstalled => throw new NotImplementedException();
        public static bool IsRunning => throw new NotImplementedException();
        public static string SettingsFile => throw new NotImplementedException();
        public static bool HasBackup => throw new NotImplementedException();
        public static string ReadValue(string key) => throw new NotImplementedException();
        public static string CurrentResolution() => throw new NotImplementedException();
        public static bool IsCompetitive() => throw new NotImplementedException();
        public static string ApplyCompetitive() => throw new NotImplementedException();
    }
}
