using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Numerics;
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
            if (sig.Length != 64 || qx.Length != 32 || qy.Length != 32) return false;
            try
            {
                using (ECDsa e = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = qx, Y = qy } }))
                    return e.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch (NotImplementedException) { return VerifyP256(data, sig, qx, qy); } // Mono has no ECDsa
            catch (CryptographicException) { return false; }
        }

        // ECDSA P-256 verification in plain arithmetic, for runtimes without ECDsa (Mono).
        static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF"),
            N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551"),
            B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        static readonly BigInteger[] G = { Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"), Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5") };

        static bool VerifyP256(byte[] data, byte[] sig, byte[] qx, byte[] qy)
        {
            BigInteger r = Num(sig, 0), s = Num(sig, 32);
            BigInteger[] q = { Num(qx, 0), Num(qy, 0) };
            if (r.IsZero || s.IsZero || r >= N || s >= N || q[0] >= P || q[1] >= P) return false;
            if (Mod(q[1] * q[1] - (q[0] * q[0] * q[0] - 3 * q[0] + B), P) != 0) return false;
            BigInteger e, w = Inv(s, N);
            using (var sha = SHA256.Create()) e = Num(sha.ComputeHash(data), 0);
            BigInteger[] x = Add(Mul(Mod(e * w, N), G), Mul(Mod(r * w, N), q));
            return x != null && Mod(x[0], N) == r;
        }

        static BigInteger Hex(string h) { return BigInteger.Parse("0" + h, NumberStyles.HexNumber); }
        static BigInteger Num(byte[] b, int at)
        {
            var le = new byte[33];
            for (int i = 0; i < 32; i++) le[i] = b[at + 31 - i];
            return new BigInteger(le);
        }
        static BigInteger Mod(BigInteger v, BigInteger m) { v %= m; return v.Sign < 0 ? v + m : v; }
        static BigInteger Inv(BigInteger v, BigInteger m) { return BigInteger.ModPow(Mod(v, m), m - 2, m); }

        // Affine points; null is the point at infinity.
        static BigInteger[] Add(BigInteger[] a, BigInteger[] b)
        {
            if (a == null) return b;
            if (b == null) return a;
            BigInteger l;
            if (a[0] == b[0])
            {
                if (Mod(a[1] + b[1], P).IsZero) return null;
                l = (3 * a[0] * a[0] - 3) * Inv(2 * a[1], P);
            }
            else l = (b[1] - a[1]) * Inv(b[0] - a[0], P);
            BigInteger x = Mod(l * l - a[0] - b[0], P);
            return new[] { x, Mod(l * (a[0] - x) - a[1], P) };
        }
        static BigInteger[] Mul(BigInteger k, BigInteger[] pt)
        {
            BigInteger[] acc = null;
            for (int i = 255; i >= 0; i--)
            {
                acc = Add(acc, acc);
                if (!((k >> i) & 1).IsZero) acc = Add(acc, pt);
            }
            return acc;
        }
    }
}
