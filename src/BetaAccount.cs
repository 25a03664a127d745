using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class BetaAccount {
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly string folder, baseUrl;
    public Dictionary<string, object> State = new Dictionary<string, object>();
    public string RecoveryDirectory { get; private set; }
    public bool Exists { get { return File.Exists(Path.Combine(folder, "account.bin")); } }
    public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
    /// <summary>
    /// If account.bin cannot be decrypted, for example under another Windows user, the account
    /// files are moved to recovery. State then stays empty and Exists becomes false.
    /// </summary>
    public BetaAccount(string root) {
        folder = Path.Combine(root, "data");
        Directory.CreateDirectory(folder);
        string url = Path.Combine(root, "backend-url.txt");
        // The fallback host ends in ".invalid", so Request refuses every call until
        // backend-url.txt exists.
        baseUrl = File.Exists(url) ? File.ReadAllText(url).Trim() : "https://api.example.invalid";
        if (Exists) {
            try { State = LocalProtectedFiles.Read(Path.Combine(folder, "account.bin")); }
            catch (CryptographicException) {
                RecoveryDirectory = LocalProtectedFiles.Archive(folder, "profile.bin", "runtime.json", "device-id.txt", "account.bin");
            }
        }
    }
    /// <summary>
    /// The account profile wins. Otherwise a standalone profile.bin is used. Returns null when
    /// neither exists or the file cannot be decrypted.
    /// </summary>
    public Dictionary<string, object> LoadProxy() {
        if (Exists && Profile != null) return Proxy();
        string path = Path.Combine(folder, "profile.bin");
        if (!File.Exists(path)) return null;
        try { return LocalProtectedFiles.Read(path); }
        catch (CryptographicException) {
            RecoveryDirectory = LocalProtectedFiles.Archive(folder, "profile.bin", "runtime.json", "device-id.txt");
            return null;
        }
    }
    public string Text(string key) { return State.ContainsKey(key) ? Convert.ToString(State[key]) : ""; }
    public Dictionary<string, object> Profile { get { return State.ContainsKey("profile") ? (Dictionary<string, object>)State["profile"] : null; } }
    /// <summary>
    /// The checks run in order: denied, missing profile, expiry, then freshness. With verified_at =
    /// 1000, a now below 700 or above 87400 needs a recheck. The 300 s allowance covers clock skew,
    /// and 86400 s is one day.
    /// </summary>
    public static string AccessState(Dictionary<string, object> profile, long now, bool denied) {
        if (denied) return "Отозвано";
        if (profile == null) return "Не активировано";
        long exp = Convert.ToInt64(profile["subscription_expires_at"]), checkedAt = Convert.ToInt64(profile["verified_at"]);
        if (now >= exp) return "Подписка закончилась";
        if (now < checkedAt - 300 || now - checkedAt > 86400) return "Нужна проверка подписки";
        return "Подписка активна";
    }
    public string Status { get { return AccessState(Profile, Now, Text("denied") == "true"); } }
    public bool Allowed { get { return Status == "Подписка активна"; } }
    /// <summary>
    /// The new file is written beside the old one and then swapped in, so an interrupted write
    /// leaves the previous account.bin intact. CurrentUser scope means only the same Windows user
    /// can decrypt it.
    /// </summary>
    public void Save() {
        string path = Path.Combine(folder, "account.bin"), next = path + ".new";
        byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(State)), null,
            DataProtectionScope.CurrentUser);
        File.WriteAllBytes(next, protectedData);
        if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
    }
    /// <summary>
    /// Only https hosts are allowed. Redirects are off, so a 3xx response fails the status check.
    /// The TLS setting applies to the whole process.
    /// </summary>
    public object Request(string path, string method, object body, string token) {
        Uri uri;
        if (!Uri.TryCreate(baseUrl + path, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host.EndsWith(".invalid"))
            throw new IOException("Сервис активации ещё не настроен владельцем Невы.");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Proxy = null; request.Method = method; request.AllowAutoRedirect = false;
        request.Timeout = 12000; request.ReadWriteTimeout = 12000;
        if (token != "") request.Headers["Authorization"] = "Bearer " + token;
        try {
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body)); request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if ((int)response.StatusCode >= 300) throw new IOException("Недопустимый ответ сервиса");
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    string text = reader.ReadToEnd(); if (text.Length > 1000000) throw new IOException("Ответ слишком большой"); return json.DeserializeObject(text);
                }
            }
        } catch (WebException exception) {
            HttpWebResponse response = exception.Response as HttpWebResponse;
            if (response != null) {
                int code = (int)response.StatusCode; response.Close();
                // A 4xx other than 408 or 429 is treated as a definite rejection. A 5xx, a timeout
                // or no response becomes a retryable IOException.
                if (code >= 400 && code < 500 && code != 429 && code != 408) throw new AccountRejected(code);
            }
            throw new IOException("Сервис временно недоступен. Повторите позже.");
        }
    }
    public void Activate(string code) {
        string deviceFile = Path.Combine(folder, "device-id.txt");
        // The device id is created once and reused for every later activation.
        string device = File.Exists(deviceFile) ? File.ReadAllText(deviceFile) : Guid.NewGuid().ToString("N");
        File.WriteAllText(deviceFile, device);
        var body = new Dictionary<string, object> { { "activation_code", code.Trim() }, { "device_id", device }, { "device_name", Environment.MachineName }, { "platform", "windows" }, { "app_version", "0.2.0b0.post5" } };
        Dictionary<string, object> result = (Dictionary<string, object>)Request("/v1/activate", "POST", body, "");
        // The profile is validated before State is replaced, so a bad profile leaves the stored
        // account untouched.
        ValidateProfile((Dictionary<string, object>)result["profile"]);
        State = result; State["denied"] = "false"; Save();
    }
    public void Verify() {
        if (!Exists) return;
        try {
            var refresh = new Dictionary<string, object> { { "refresh_token", Text("refresh_token") } };
            Dictionary<string, object> auth = (Dictionary<string, object>)Request("/v1/auth/refresh", "POST", refresh, "");
            // Rotated tokens are saved right away, so a failing profile request cannot lose the
            // new refresh token.
            State["access_token"] = auth["access_token"]; State["refresh_token"] = auth["refresh_token"]; Save();
            Dictionary<string, object> profile = (Dictionary<string, object>)Request("/v1/vpn/profile", "GET", null, Text("access_token"));
            ValidateProfile(profile); State["profile"] = profile; State["denied"] = "false"; Save();
        } catch (AccountRejected) { State["denied"] = "true"; Save(); throw; }
        catch (IOException) { if (!Allowed) throw; }
    }
    /// <summary>
    /// Missing keys throw KeyNotFoundException, not IOException.
    /// </summary>
    public static void ValidateProfile(Dictionary<string, object> p) {
        Guid uuid; int port = Convert.ToInt32(p["port"]);
        if (!Guid.TryParse(Convert.ToString(p["uuid"]), out uuid) || port < 1 || port > 65535 ||
            Convert.ToString(p["transport"]) != "tcp" || Convert.ToString(p["security"]) != "reality") throw new IOException("Неподдерживаемый профиль сервиса");
    }
    public Dictionary<string, object> Proxy() { Dictionary<string, object> p = Profile; ValidateProfile(p); return new Dictionary<string, object> { { "type", "vless" }, { "tag", "proxy" }, { "server", p["host"] }, { "server_port", p["port"] }, { "uuid", p["uuid"] }, { "flow", p["flow"] }, { "packet_encoding", "xudp" }, { "tls", new Dictionary<string, object> { { "enabled", true }, { "server_name", p["server_name"] }, { "utls", new Dictionary<string, object> { { "enabled", true }, { "fingerprint", "chrome" } } }, { "reality", new Dictionary<string, object> { { "enabled", true }, { "public_key", p["reality_public_key"] }, { "short_id", p["short_id"] } } } } } }; }
    public object Devices() { return Request("/v1/devices", "GET", null, Text("access_token")); }
    /// <summary>
    /// The id must parse as a GUID before it is used as a URL path segment.
    /// </summary>
    public void Revoke(string id) { Guid parsed; if (!Guid.TryParse(id, out parsed)) throw new IOException("Неверное устройство"); Request("/v1/devices/" + id, "DELETE", null, Text("access_token")); }
    public string DownloadUpdate(string root) {
        Dictionary<string, object> r = (Dictionary<string, object>)Request("/v1/releases/latest?platform=windows&current_version=0.2.0b0.post5", "GET", null, "");
        if (r["download_url"] == null || (r.ContainsKey("update_available") && !Convert.ToBoolean(r["update_available"]))) return "Установлена актуальная версия.";
        Uri uri = new Uri(Convert.ToString(r["download_url"])); if (uri.Scheme != "https") throw new IOException("Обновление требует HTTPS");
        // Exactly 64 hex characters are required, compared case-insensitively below.
        string expected = Convert.ToString(r["sha256"]); if (expected.Length != 64 || expected.Any(c => !Uri.IsHexDigit(c))) throw new IOException("Нет контрольной суммы");
        string dir = Path.Combine(root, "updates"); Directory.CreateDirectory(dir);
        string temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".part");
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Ошибка загрузки");
                using (Stream input = response.GetResponseStream(), output = File.Create(temp)) {
                    byte[] buffer = new byte[65536]; long total = 0; int n;
                    // The cap is 524288000 bytes (500 × 1024 × 1024).
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { total += n; if (total > 524288000) throw new IOException("Файл слишком большой"); output.Write(buffer, 0, n); }
                }
            }
            string actual; using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(temp)) actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("SHA-256 обновления не совпадает");
            // The first 12 hex characters of the verified hash name the file, so the same build
            // always maps to the same path.
            string final = Path.Combine(dir, "Neva-" + actual.Substring(0, 12) + ".zip");
            if (File.Exists(final)) File.Delete(final);
            File.Move(temp, final);
            return "Обновление проверено и сохранено: " + final + ". Закройте Неву перед установкой.";
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public static class LocalProtectedFiles {
    public static Dictionary<string, object> Read(string path) {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(
            ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)));
    }
    public static string Archive(string folder, params string[] names) {
        // The timestamp plus a GUID keeps each recovery folder unique.
        string destination = Path.Combine(folder, "recovery", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(destination);
        var moved = new List<string>();
        try {
            // Listed files that are absent are skipped.
            foreach (string name in names) { string source = Path.Combine(folder, name); if (File.Exists(source)) { File.Move(source, Path.Combine(destination, name)); moved.Add(name); } }
        } catch { foreach (string name in Enumerable.Reverse(moved)) File.Move(Path.Combine(destination, name), Path.Combine(folder, name)); throw; }
        return destination;
    }
}

public sealed class AccountRejected : Exception {
    public AccountRejected(int code) : base("Сервис отклонил запрос (код " + code + ").") { }
}
