using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ZeroDrag.Core
{
    // A JSON file in the program's data folder.
    public static class JsonFile
    {
        // A new T when the file is missing or unreadable.
        public static T Load<T>(string name) where T : new()
        {
            try
            {
                string p = Path.Combine(Paths.Folder, name);
                if (File.Exists(p))
                {
                    T v = new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(p));
                    if (v != null) return v;
                }
            }
            catch (Exception ex) { Log.Error("Read " + name, ex); }
            return new T();
        }

        public static void Save(string name, object value)
        {
            File.WriteAllText(Path.Combine(Paths.Folder, name), new JavaScriptSerializer().Serialize(value));
        }
    }
}
