using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Mono makes the user's data-protection key on first use; tests racing for it would each get a different key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AccountTests {
    /// <summary>
    /// A fresh temp root per test, so account files never carry over between tests.
    /// </summary>
    internal static string NewRoot() {
        string root = Path.Combine(Path.GetTempPath(), "account-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root); return root;
    }
    /// <summary>
    /// Every request to the service at BACKEND_URL is expected to be refused, as the rejection
    /// tests assume.
    /// </summary>
    internal static string ServiceRoot() {
        string root = NewRoot(); File.WriteAllText(Path.Combine(root, "backend-url.txt"), Environment.GetEnvironmentVariable("BACKEND_URL")); return root;
    }
    /// <summary>
    /// Passes ValidateProfile; expiry one day ahead and verified now, so Status reads "Подписка
    /// активна".
    /// </summary>
    internal static Dictionary<string, object> Profile() {
        return new Dictionary<string, object> { { "uuid", Guid.NewGuid().ToString() }, { "port", 443 }, { "transport", "tcp" }, { "security", "reality" },
            { "host", "vpn.example.invalid" }, { "flow", "xtls-rprx-vision" }, { "server_name", "example.com" }, { "reality_public_key", "key" }, { "short_id", "ab" },
            { "subscription_expires_at", BetaAccount.Now + 86400 }, { "verified_at", BetaAccount.Now } };
    }
    /// <summary>
    /// Writes profile.bin as a standalone device has it: JSON, UTF-8, protected for the current
    /// user with no entropy.
    /// </summary>
    internal static void WriteProfileBin(string root, object proxy) {
        File.WriteAllBytes(Path.Combine(root, "data", "profile.bin"), ProtectedData.Protect(
            Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(proxy)), null, DataProtectionScope.CurrentUser));
    }

    [Fact]
    public void AccessStateChecksDeniedProfileExpiryThenFreshness() {
        // Active from 700 to 87400, which is 300 before and 86400 after verified_at 1000. Expiry
        // wins at 100000, and denied wins over everything.
        var p = new Dictionary<string, object> { { "subscription_expires_at", 100000L }, { "verified_at", 1000L } };
        Assert.Equal("Отозвано", BetaAccount.AccessState(p, 2000, true));
        Assert.Equal("Не активировано", BetaAccount.AccessState(null, 2000, false));
        Assert.Equal("Подписка закончилась", BetaAccount.AccessState(p, 100000, false));
        Assert.Equal("Нужна проверка подписки", BetaAccount.AccessState(p, 699, false));
        Assert.Equal("Нужна проверка подписки", BetaAccount.AccessState(p, 87401, false));
        Assert.Equal("Подписка активна", BetaAccount.AccessState(p, 700, false));
        Assert.Equal("Подписка активна", BetaAccount.AccessState(p, 87400, false));
    }

    [Theory]
    [InlineData("uuid", "not-a-uuid")]
    [InlineData("port", 0)]
    [InlineData("port", 65536)]
    [InlineData("transport", "ws")]
    [InlineData("security", "tls")]
    public void ValidateProfileRefusesUnsupported(string key, object value) {
        // The unchanged profile validates, so each throw comes from the one edited key: a bad
        // value gives IOException, a missing key gives KeyNotFoundException.
        var p = Profile(); BetaAccount.ValidateProfile(p);
        p[key] = value; Assert.Throws<IOException>(() => BetaAccount.ValidateProfile(p));
        p.Remove(key); Assert.Throws<KeyNotFoundException>(() => BetaAccount.ValidateProfile(p));
    }

    [Fact]
    public void SavedStateIsReadBackByTheSameUser() {
        string root = NewRoot(); var account = new BetaAccount(root);
        // Saving twice checks that a second save over existing files still reads back the same.
        account.State["profile"] = Profile(); account.State["denied"] = "false"; account.Save(); account.Save();
        var again = new BetaAccount(root);
        Assert.Equal(new JavaScriptSerializer().Serialize(account.State), new JavaScriptSerializer().Serialize(again.State));
        Assert.Equal("Подписка активна", again.Status);
        Assert.Null(again.RecoveryDirectory);
    }

    [Fact]
    public void UndecryptableAccountIsMovedToRecovery() {
        string root = NewRoot(), data = Path.Combine(root, "data"); Directory.CreateDirectory(data);
        string[] names = { "account.bin", "profile.bin", "device-id.txt" };
        // Plain text cannot be unprotected, so all three files land in one new folder under
        // data/recovery and the state starts empty.
        foreach (string name in names) File.WriteAllText(Path.Combine(data, name), "not protected");
        var account = new BetaAccount(root);
        Assert.False(account.Exists); Assert.Empty(account.State);
        Assert.Equal(Path.Combine(data, "recovery"), Path.GetDirectoryName(account.RecoveryDirectory));
        foreach (string name in names) Assert.True(File.Exists(Path.Combine(account.RecoveryDirectory, name)));
    }

    [Fact]
    public void LoadProxyUsesStandaloneProfileWithoutAccount() {
        string root = NewRoot(); var account = new BetaAccount(root);
        Assert.Null(account.LoadProxy());
        WriteProfileBin(root, new Dictionary<string, object> { { "type", "vless" }, { "server", "vpn.example.invalid" } });
        Assert.Equal("vpn.example.invalid", account.LoadProxy()["server"]);
        // After an earlier success, an unreadable profile.bin still yields null and is moved to
        // recovery.
        File.WriteAllText(Path.Combine(root, "data", "profile.bin"), "not protected");
        Assert.Null(account.LoadProxy());
        Assert.True(File.Exists(Path.Combine(account.RecoveryDirectory, "profile.bin")));
    }

    [Fact]
    public void RequestsAreRefusedBeforeAnyNetworkCall() {
        string root = NewRoot();
        // Both no backend-url.txt and this address give the same refusal with no connection
        // attempted.
        Assert.Equal("Сервис активации ещё не настроен владельцем Невы.", Assert.Throws<IOException>(() => new BetaAccount(root).Devices()).Message);
        File.WriteAllText(Path.Combine(root, "backend-url.txt"), "http://localhost:1");
        Assert.Equal("Сервис активации ещё не настроен владельцем Невы.", Assert.Throws<IOException>(() => new BetaAccount(root).Devices()).Message);
        // An id with path characters is refused before any request is built.
        Assert.Equal("Неверное устройство", Assert.Throws<IOException>(() => new BetaAccount(ServiceRoot()).Revoke("../activate")).Message);
    }

    [Fact]
    public void ActivateRefusedByServiceWritesNoAccount() {
        var account = new BetaAccount(ServiceRoot());
        // Surrounding spaces in the code do not change the result, and a refusal leaves no account
        // on disk.
        Assert.Equal(new AccountRejected(403).Message, Assert.Throws<AccountRejected>(() => account.Activate(" CODE-1234 ")).Message);
        Assert.False(account.Exists);
    }

    [Fact]
    public void VerifyRefusedByServiceMarksAccountDenied() {
        string root = ServiceRoot(); var account = new BetaAccount(root);
        account.State["profile"] = Profile(); account.Save();
        Assert.Throws<AccountRejected>(() => account.Verify());
        // A new instance reads "Отозвано", so the denial was saved, not only held in memory.
        Assert.Equal("Отозвано", new BetaAccount(root).Status);
    }

    [Fact]
    public void DevicesRefusedByService() {
        Assert.Throws<AccountRejected>(() => new BetaAccount(ServiceRoot()).Devices());
    }

    [Fact]
    public void DownloadUpdateSavesCheckedRelease() {
        string root = ServiceRoot(), releases = Environment.GetEnvironmentVariable("RELEASES");
        string current = Path.Combine(releases, "0.2.0b0.post5.zip"), next = Path.Combine(releases, "0.3.0.zip");
        byte[] bytes = Guid.NewGuid().ToByteArray();
        try {
            // Future write times keep these files ahead of others in the shared RELEASES folder.
            File.WriteAllBytes(current, bytes); File.SetLastWriteTimeUtc(current, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal("Установлена актуальная версия.", new BetaAccount(root).DownloadUpdate(root));
            File.WriteAllBytes(next, bytes); File.SetLastWriteTimeUtc(next, DateTime.UtcNow.AddMinutes(2));
            string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // Both zips hold the same bytes, and the saved name uses the first 12 hex digits of
            // their SHA-256.
            string saved = Path.Combine(root, "updates", "Neva-" + hash.Substring(0, 12) + ".zip");
            Assert.Equal("Обновление проверено и сохранено: " + saved + ". Закройте Неву перед установкой.", new BetaAccount(root).DownloadUpdate(root));
            Assert.Equal(bytes, File.ReadAllBytes(saved));
        } finally { File.Delete(current); File.Delete(next); }
    }
}
