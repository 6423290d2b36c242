/*
 * Gives the folder that JsonFile, Log and RobRun's backup write into; each read builds the path
 * again and calls CreateDirectory, which does nothing when the folder exists.
 */
using System;
using System.IO;

namespace ZeroDrag.Core
{
    public static class Paths
    {
        // The program's data folder, %APPDATA%\ZeroDrag, created when missing.
        public static string Folder
        {
            get
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZeroDrag");
                Directory.CreateDirectory(f);
                return f;
            }
        }
    }
}
