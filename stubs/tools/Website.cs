// Stand-in for the program's website and licence server (AppConfig.Website, set by ZERODRAG_API),
// on 127.0.0.1 only: `Tools.exe Website <folder> <port>`.
//   GET  /zerodrag/version.json        the newest ZeroDrag-<version>.exe in the folder, its size and
//                                      SHA-256, the ZeroDrag-Setup-<version>.exe beside it, notes.txt
//   GET  /zerodrag/files/<name>        a file of the folder
//   GET  /zerodrag/nvidia-driver.json  the newest NVIDIA driver, from the folder's nvidia-driver.txt
//                                      (version=, released=yyyy-MM-dd, details= lines; a line
//                                      without "=", like its first comment line, is skipped)
//   POST /zerodrag/activate            every activation is refused (403)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs
{
    static class Website
    {
        static string dir;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static int Run(string[] args)
        {
            dir = Path.GetFullPath(args[0]);
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            http.Start();
            Console.WriteLine("website stand-in serving " + dir);
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                int code = 200;
                byte[] body;
                try { body = Answer(c.Request, ref code); }
                catch (Exception ex) { code = 500; body = Encoding.UTF8.GetBytes(ex.Message); }
                Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " -> " + code);
                c.Response.StatusCode = code;
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        static byte[] Answer(HttpListenerRequest q, ref int code)
        {
            string path = q.Url.AbsolutePath;
            if (q.HttpMethod == "POST" && path == "/zerodrag/activate")
            {
                string text = new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd();
                object product = null;
                try { Json.Deserialize<Dictionary<string, object>>(text).TryGetValue("product", out product); } catch { }
                code = 403;
                return Obj("ok", false, "error", "This licence key isn't valid for " + product + ".");
            }
            if (q.HttpMethod != "GET") { code = 405; return Obj("error", "method not allowed"); }
            if (path == "/zerodrag/version.json") return VersionJson();
            if (path == "/zerodrag/nvidia-driver.json")
            {
                var d = File.ReadAllLines(Path.Combine(dir, "nvidia-driver.txt")).Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => (object)l.Substring(l.IndexOf('=') + 1).Trim());
                return Encoding.UTF8.GetBytes(Json.Serialize(d));
            }
            string name = path.StartsWith("/zerodrag/files/") ? Uri.UnescapeDataString(path.Substring(16)) : null;
            if (name != null && name.Length > 0 && name == Path.GetFileName(name) && File.Exists(Path.Combine(dir, name)))
                return File.ReadAllBytes(Path.Combine(dir, name));
            code = 404;
            return Obj("error", "not found");
        }

        // The newest exe of the folder, with its Setup file of the same version when there is one.
        static byte[] VersionJson()
        {
            var exes = Directory.GetFiles(dir).Select(Path.GetFileName)
                .Select(f => Regex.Match(f, @"^ZeroDrag-(\d+(\.\d+){1,3})\.exe$")).Where(m => m.Success)
                .OrderByDescending(m => new Version(m.Groups[1].Value)).ToList();
            if (exes.Count == 0) throw new FileNotFoundException("no ZeroDrag-<version>.exe in " + dir);
            string v = exes[0].Groups[1].Value, setup = "ZeroDrag-Setup-" + v + ".exe";
            string notes = Path.Combine(dir, "notes.txt");
            var d = new Dictionary<string, object> { { "version", v }, { "notes", File.Exists(notes) ? File.ReadAllText(notes).Trim() : "" } };
            AddFile(d, "", exes[0].Value);
            if (File.Exists(Path.Combine(dir, setup))) AddFile(d, "installer", setup);
            return Encoding.UTF8.GetBytes(Json.Serialize(d));
        }

        // "url"/"sha256"/"size" for the exe, "installer"/"installer_sha256"/"installer_size" for Setup.
        static void AddFile(Dictionary<string, object> d, string kind, string file)
        {
            byte[] b = File.ReadAllBytes(Path.Combine(dir, file));
            using (var sha = SHA256.Create())
                d[kind == "" ? "sha256" : kind + "_sha256"] = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
            d[kind == "" ? "url" : kind] = "/zerodrag/files/" + file;
            d[kind == "" ? "size" : kind + "_size"] = b.LongLength;
        }

        static byte[] Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return Encoding.UTF8.GetBytes(Json.Serialize(d));
        }
    }
}
