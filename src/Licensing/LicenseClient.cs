using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZeroDrag.Core;

namespace ZeroDrag.Licensing
{
    /// <summary>
    /// Licence activation and the licence file. license.dat in Paths.Folder holds two lines, as
    /// the website sends them: the licence (base64url of UTF-8 JSON with LicenseInfo's fields Key,
    /// MachineId, Plan, Products, IssuedAt, ExpiresAt) and its signature (base64url of r||s,
    /// ECDSA P-256 with SHA-256 over that JSON). The signature is checked with
    /// AppConfig.PublicKeyX/Y every time the file is read.
    /// </summary>
    public sealed class LicenseClient
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static string FilePath { get { return Path.Combine(Paths.Folder, "license.dat"); } }

        // The licence in license.dat when its signature verifies; null otherwise.
        public LicenseInfo Current
        {
            get
            {
                try { string[] l = File.ReadAllLines(FilePath); return l.Length >= 2 ? Parse(l[0], l[1]) : null; }
                catch { return null; }
            }
        }

        // Signature, machine and product, checked on each call.
        public bool IsValid
        {
            get { LicenseInfo l = Current; return l != null && l.MachineId == MachineId.Compute() && l.Products.Contains(AppConfig.Product); }
        }

        // Sends the key with this PC's id and the product; a refusal or a network failure is a
        // result, never a throw. Only a licence that verifies and fits this PC is saved.
        public async Task<ActivationResult> ActivateAsync(string key)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                string body = ser.Serialize(new Dictionary<string, string> { { "key", key }, { "machineId", MachineId.Compute() }, { "product", AppConfig.Product } });
                using (HttpResponseMessage resp = await Http.PostAsync(AppConfig.Website + "/zerodrag/activate", new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    string text = await resp.Content.ReadAsStringAsync();
                    Dictionary<string, object> d = null;
                    try { d = ser.Deserialize<Dictionary<string, object>>(text); } catch { }
                    if (d == null) return new ActivationResult { Error = $"The licence server answered {(int)resp.StatusCode} {resp.ReasonPhrase}. Try again later." };
                    string Str(string n) { return d.TryGetValue(n, out object v) ? v as string : null; }
                    if (!(d.TryGetValue("ok", out object ok) && ok is bool yes && yes))
                        return new ActivationResult { Error = Str("error") ?? "The key wasn't accepted.", Message = Str("message"), Definitive = true };
                    LicenseInfo l = Parse(Str("license"), Str("signature"));
                    if (l == null) return new ActivationResult { Error = "The licence from the server didn't pass its signature check.", Definitive = true };
                    if (l.MachineId != MachineId.Compute() || !l.Products.Contains(AppConfig.Product))
                        return new ActivationResult { Error = "The licence from the server is for another PC or product.", Definitive = true };
                    File.WriteAllText(FilePath, Str("license") + "\n" + Str("signature") + "\n");
                    return new ActivationResult { Ok = true, Message = Str("message"), Definitive = true };
                }
            }
            catch (Exception ex)
            {
                Log.Error("Activation", ex);
                return new ActivationResult { Error = "Couldn't reach the licence server. Check your internet connection and try again." };
            }
        }

        // The licence when its signature verifies with the public key; null otherwise.
        static LicenseInfo Parse(string license, string signature)
        {
            try
            {
                byte[] json = B64u(license);
                if (!Verify(json, B64u(signature), B64u(AppConfig.PublicKeyX), B64u(AppConfig.PublicKeyY))) return null;
                return new JavaScriptSerializer().Deserialize<LicenseInfo>(Encoding.UTF8.GetString(json));
            }
            catch { return null; }
        }

        static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        static bool Verify(byte[] data, byte[] sig, byte[] qx, byte[] qy)
        {
            using (ECDsa e = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = qx, Y = qy } }))
                return e.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
    }
}
