/*
 * Keeps a licence grant bound to this device and user. The constructor loads or creates a per-user
 * RSA device key protected with DPAPI, builds its PEM public key, collects hashed hardware
 * fingerprints and decrypts the saved grant state. Connect runs a challenge and response with the
 * licence server: it fetches a nonce, signs a canonical JSON body with the device key, and keeps a
 * returned token only if it verifies against the embedded public key and echoes the nonce and key
 * hash. CachedValid re-checks the saved token offline against the clock, status, key and machine.
 * TakeExpiryReminder uses the same state to remind once per licence and expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace NumCube
{
    internal sealed class LicenseClient
    {
        internal const string Origin = "https://license.vendor.example";
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string directory;
        private readonly RSACryptoServiceProvider device;
        private readonly string pem;
        private readonly Dictionary<string, object> fingerprints;
        /// <summary>
        /// This is the decrypted grant, with keys token, machine, last_time and expiry_reminder;
        /// after construction it is never null.
        /// </summary>
        private Dictionary<string, object> state;
        internal bool TakeExpiryReminder(DateTime now)
        {
            // The key joins the licence id with the expiry ticks, so a renewal with a new expiry
            // reminds again; both values come from the last successful CachedValid.
            string key = LicenseId + ":" + ExpiresUtc.Ticks;
            string previous = state.ContainsKey("expiry_reminder")
                ? Convert.ToString(state["expiry_reminder"]) : "";
            if (!ExpiryNotice.ShouldRemind(ExpiresUtc, now, key, previous))
                return false;
            state["expiry_reminder"] = key;
            // A failed save is ignored; the reminder is still marked in memory, but it may appear
            // again after a restart.
            try { Save(); } catch { }
            return true;
        }

        internal string Message = "请输入激活码，首次激活后开始计算授权时间。";
        internal string Expiry = "";
        internal string LicenseId = "";
        internal DateTime ExpiresUtc;
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        internal LicenseClient()
        {
            // This adds TLS 1.2 for the whole process and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuperNumCube", "License");
            Directory.CreateDirectory(directory);
            device = new RSACryptoServiceProvider(2048, new CspParameters(24) { });
            // The key is not kept in a CSP container; device.dat is its only persistent store.
            device.PersistKeyInCsp = false;
            // 用户级 DPAPI 仅保护本机设备密钥，不会默认跨电脑解密。
            string deviceFile = Path.Combine(directory, "device.dat");
            // Reloading device.dat keeps the same key pair and so the same PEM and key hash across
            // runs; a file that cannot be decrypted makes the constructor throw.
            if (File.Exists(deviceFile))
                device.FromXmlString(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(deviceFile), null, DataProtectionScope.CurrentUser)));
            else
                File.WriteAllBytes(deviceFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(device.ToXmlString(true)), null, DataProtectionScope.CurrentUser));
            var p = device.ExportParameters(false);
            // This DER-encodes the public key as a SEQUENCE of two INTEGERs, modulus then
            // exponent.
            byte[] rsaKey = Der(0x30, Join(Der(2, Positive(p.Modulus)), Der(2, Positive(p.Exponent))));
            // The key is wrapped as SubjectPublicKeyInfo: a fixed algorithm identifier, then a BIT
            // STRING whose leading 0 byte means no unused bits.
            byte[] spki = Der(0x30, Join(new byte[][]{ new byte[]{0x30,0x0d,0x06,0x09,0x2a,0x86,0x48,0x86,0xf7,0x0d,0x01,0x01,0x01,0x05,0x00},
                Der(0x03, Join(new byte[]{0}, rsaKey)) }));
            string encoded = Convert.ToBase64String(spki);
            // Base64 is split into 64-character lines; a 294-character string gives (294+63)/64 =
            // 5 lines with 38 characters on the last. The PEM text is hashed and compared with
            // server claims, so its exact format must stay stable.
            pem = "-----BEGIN PUBLIC KEY-----\n" + string.Join("\n", Enumerable.Range(0, (encoded.Length + 63) / 64).Select(i => encoded.Substring(i * 64, Math.Min(64, encoded.Length - i * 64))).ToArray()) + "\n-----END PUBLIC KEY-----\n";
            fingerprints = Fingerprints();
            string grant = Path.Combine(directory, "grant.dat");
            try
            {
                // A missing or undecryptable grant leaves an empty state, and CachedValid then
                // fails for lack of a token.
                state = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(grant), null, DataProtectionScope.CurrentUser)));
            }
            catch { state = new Dictionary<string, object>(); }
        }

        private static byte[] Join(params byte[][] arrays) { return arrays.SelectMany(x => x).ToArray(); }
        /// <summary>
        /// DER integers are signed, so a first byte of 128 or more gets a 0 prefix; a 256-byte
        /// modulus with its high bit set becomes 257 bytes.
        /// </summary>
        private static byte[] Positive(byte[] n) { return n[0] < 128 ? n : Join(new byte[]{0}, n); }
        /// <summary>
        /// Lengths below 128 use the short form, up to 255 use 0x81 and one byte, and larger ones
        /// use 0x82 and two bytes, covering up to 65535; for example, 257 is encoded as 0x82 0x01
        /// 0x01.
        /// </summary>
        private static byte[] Der(byte tag, byte[] data)
        {
            var value = new List<byte> { tag };
            if (data.Length < 0x80) value.Add((byte)data.Length);
            else if (data.Length < 0x100) { value.Add(0x81); value.Add((byte)data.Length); }
            else { value.Add(0x82); value.Add((byte)(data.Length >> 8)); value.Add((byte)data.Length); }
            value.AddRange(data);
            return value.ToArray();
        }
        /// <summary>
        /// This reads the tag and length at p, throws on a tag mismatch, takes n big-endian length
        /// bytes for the long form, advances p past the value and returns the value bytes.
        /// </summary>
        private static byte[] ReadDer(byte[] data, ref int p, byte tag)
        {
            if (data[p++] != tag) throw new CryptographicException("公钥格式无效");
            int len = data[p++];
            if (len >= 0x80) { int n = len & 0x7f; len = 0; while (n-- > 0) len = (len << 8) | data[p++]; }
            var v = data.Skip(p).Take(len).ToArray();
            p += len;
            return v;
        }
        /// <summary>
        /// The result is the lowercase 64-character hex SHA-256 of the UTF-8 text.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// This returns the first value longer than three characters that contains no placeholder
        /// text, or an empty string when none matches or WMI fails.
        /// </summary>
        private static string Wmi(string table, string field)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + field + " FROM " + table))
                    foreach (ManagementObject o in s.Get())
                    {
                        string v = Convert.ToString(o[field]).Trim();
                        if (v.Length > 3 && !v.Contains("To be filled")) return v;
                    }
            }
            catch { }
            return "";
        }
        private static Dictionary<string, object> Fingerprints()
        {
            var d = new Dictionary<string, object>();
            string uuid = Wmi("Win32_ComputerSystemProduct", "UUID"), board = Wmi("Win32_BaseBoard", "SerialNumber");
            // A UUID made only of zeros and dashes is left out of the fingerprint.
            if (uuid.Length > 0 && uuid.Replace("0", "").Replace("-", "").Length > 0) d["smbios"] = Hash(uuid);
            if (board.Length > 0) d["board"] = Hash(board);
            string guid = "";
            RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            try
            {
                RegistryKey sub = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (sub != null) using (sub) guid = Convert.ToString(sub.GetValue("MachineGuid"));
            }
            finally
            {
                ((IDisposable)root).Dispose();
            }
            if (guid.Length > 0) d["os"] = Hash(guid);
            // The operating-system id and at least one hardware id are required; this throw makes
            // the constructor fail.
            if ((!d.ContainsKey("smbios") && !d.ContainsKey("board")) || !d.ContainsKey("os")) throw new InvalidOperationException("无法读取电脑设备信息，请联系客服。");
            return d;
        }
        private string Canonical(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map != null) return "{" + string.Join(",", map.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => Canonical(k) + ":" + Canonical(map[k])).ToArray()) + "}";
            var text = value as string;
            if (text == null) return json.Serialize(value);
            var sb = new StringBuilder("\"");
            foreach (char c in text) { if (c == '"') sb.Append("\\\""); else if (c == '\\') sb.Append("\\\\"); else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t"); else if (c < 32 || c > 126) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// This is base64url without padding; Un64 reverses it and pads to a multiple of four, for
        /// example from 6 characters to 8.
        /// </summary>
        private static string B64(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static byte[] Un64(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')); }
        /// <summary>
        /// Requests have 12-second timeouts and redirects turned off, and the body is canonical
        /// JSON; network or error-status failures surface as WebException to Connect.
        /// </summary>
        private Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            var req = (HttpWebRequest)WebRequest.Create(Origin + path);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 12000;
            req.ReadWriteTimeout = 12000;
            req.AllowAutoRedirect = false;
            byte[] data = Encoding.UTF8.GetBytes(Canonical(body));
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var res = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(res.GetResponseStream())) return json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }
        /// <summary>
        /// This checks a three-part dot-separated token: the header must name RS256 and the
        /// expected key id, the RSA signature over "header.payload" must verify against the
        /// embedded public key, and the issuer, audience, exp and iat claims must pass (iat no more
        /// than 300 seconds ahead of the local clock). Any failure throws.
        /// </summary>
        private Dictionary<string, object> VerifyToken(string token)
        {
            string[] part = token.Split('.');
            if (part.Length != 3) throw new CryptographicException();
            var header = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Un64(part[0])));
            if (Convert.ToString(header["alg"]) != "RS256" || Convert.ToString(header["kid"]) != "license-rsa-20260918") throw new CryptographicException();
            string publicKey;
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("NumCube.LicensePublic.pem"))) publicKey = reader.ReadToEnd();
            byte[] spki = Convert.FromBase64String(publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Trim());
            // This walks the SubjectPublicKeyInfo: the outer SEQUENCE, the algorithm SEQUENCE
            // (skipped), then the BIT STRING, where p = 1 skips its unused-bits byte, and finally
            // the modulus and exponent INTEGERs. The modulus's sign-padding zero is removed for
            // RSAParameters.
            int p = 0; byte[] outer = ReadDer(spki, ref p, 0x30); p = 0; ReadDer(outer, ref p, 0x30);
            byte[] bits = ReadDer(outer, ref p, 0x03); p = 1; byte[] seq = ReadDer(bits, ref p, 0x30); p = 0;
            byte[] n = ReadDer(seq, ref p, 0x02), e = ReadDer(seq, ref p, 0x02); if (n[0] == 0) n = n.Skip(1).ToArray();
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = e });
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(part[0] + "." + part[1]), CryptoConfig.MapNameToOID("SHA256"), Un64(part[2])))
                    throw new CryptographicException();
            }
            var claims = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Un64(part[1])));
            if (Convert.ToString(claims["iss"]) != Origin || Convert.ToString(claims["aud"]) != "supernumcube-desktop" || Convert.ToInt64(claims["exp"]) <= Now || Convert.ToInt64(claims["iat"]) > Now + 300) throw new CryptographicException("授权签名或系统时间无效");
            return claims;
        }
        private void Save()
        {
            // Every save stamps last_time, which CachedValid uses to detect clock rollback.
            state["last_time"] = Now;
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(state)), null, DataProtectionScope.CurrentUser);
            string file = Path.Combine(directory, "grant.dat"), temp = file + ".tmp";
            File.WriteAllBytes(temp, data);
            // Writing a temp file first and then replacing or moving it means grant.dat is swapped
            // whole.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        internal bool CachedValid()
        {
            try
            {
                // A last_time more than 300 seconds ahead of now means the clock went back; for
                // example, a save at 1,000,000 and a current time of 999,600 give 999,900 <
                // 1,000,000, so the check fails.
                if (state.ContainsKey("last_time") && Now + 300 < Convert.ToInt64(state["last_time"])) return false;
                var c = VerifyToken(Convert.ToString(state["token"]));
                // The token must be active and bound to this device key, and the fingerprint hash
                // stored at activation must match this machine's current one.
                if (Convert.ToString(c["status"]) != "active" || Convert.ToString(c["public_key_hash"]) != Hash(pem) || Convert.ToString(state["machine"]) != Hash(Canonical(fingerprints))) return false;
                // nbf gets 300 seconds of tolerance, while the offline window and the licence
                // expiry must both still lie ahead.
                if (Convert.ToInt64(c["nbf"]) > Now + 300 || Convert.ToInt64(c["offline_until"]) <= Now || Convert.ToInt64(c["expires_at"]) <= Now) return false;
                ExpiresUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(c["expires_at"]));
                // Each successful check also saves, which moves last_time forward to the latest
                // use.
                LicenseId = Convert.ToString(c["license_id"]); Expiry = ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"); Save();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// A non-empty activation code means first activation; otherwise the saved token is
        /// re-verified. The method returns true only when the resulting cached grant validates.
        /// </summary>
        internal bool Connect(string activationCode)
        {
            bool initialActivation = !string.IsNullOrEmpty(activationCode);
            try
            {
                Dictionary<string, object> claims = null;
                if (!initialActivation)
                {
                    // Re-verification needs a saved token that still passes VerifyToken; an
                    // expired one throws into the generic catch.
                    if (!state.ContainsKey("token")) return false;
                    claims = VerifyToken(Convert.ToString(state["token"]));
                }
                var challenge = Post("/api/v1/licenses/challenge", new Dictionary<string, object>());
                string nonce = Convert.ToString(challenge["nonce"]);
                var body = new Dictionary<string, object>{ {"nonce", nonce}, {"public_key", pem}, {"fingerprints", fingerprints},
                    {"app_version", Assembly.GetExecutingAssembly().GetName().Version.ToString()} };
                if (initialActivation)
                {
                    body["license_key"] = activationCode.Trim().ToUpperInvariant();
                }
                else
                {
                    body["license_id"] = claims["license_id"];
                    body["device_id"] = claims["device_id"];
                }
                // The signature is added last, so it covers every other field of the body in
                // canonical form.
                body["signature"] = B64(device.SignData(Encoding.UTF8.GetBytes(Canonical(body)), CryptoConfig.MapNameToOID("SHA256")));
                var res = Post(initialActivation ? "/api/v1/licenses/activate" : "/api/v1/licenses/verify", body);
                if (Convert.ToBoolean(res["success"]))
                {
                    string token = Convert.ToString(res["signed_license_token"]);
                    claims = VerifyToken(token);
                    // The token must echo this exchange's nonce and this device key's hash, so a
                    // token from another request or device is rejected.
                    if (Convert.ToString(claims["request_nonce"]) != nonce || Convert.ToString(claims["public_key_hash"]) != Hash(pem)) throw new CryptographicException();
                    state["token"] = token; state["machine"] = Hash(Canonical(fingerprints)); Save();
                    Message = "授权正常，有效期至 ";
                    return CachedValid();
                }
                // A refusal must carry a signed response that matches the nonce and the code; only
                // then is a saved token dropped, moving the device to the free tier.
                var signed = VerifyToken(Convert.ToString(res["signed_response"]));
                if (Convert.ToString(signed["nonce"]) != nonce || Convert.ToString(signed["code"]) != Convert.ToString(res["code"])) throw new CryptographicException();
                if (!initialActivation) { state.Remove("token"); Save(); }
                Message = Convert.ToString(res["message"]);
                return false;
            }
            catch (WebException) { Message = "暂时无法连接授权服务器，请检查网络后重试。"; return !initialActivation && CachedValid(); }
            catch { Message = "授权验证未通过，请确认系统时间准确后重新激活。"; return false; }
        }
    }
}
