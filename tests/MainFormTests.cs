using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class MainFormTests {
    // The form's awaits resume on its UI thread, as in the program, so the test pumps its messages.
    private static void Pump(Task task) {
        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        task.GetAwaiter().GetResult();
    }

    [Fact]
    public void ConnectWithStandaloneProfileThenDisconnect() {
        string root = AccountTests.NewRoot(), data = Path.Combine(root, "data"), uuid = Guid.NewGuid().ToString();
        CoreTests.WriteCore(root);
        using (var form = new MainForm(root)) {
            // Written after the form is built, so the profile is read at Connect, not at
            // construction.
            AccountTests.WriteProfileBin(root, new Dictionary<string, object> { { "type", "vless" }, { "tag", "proxy" }, { "server", "vpn.example.invalid" }, { "server_port", 443 }, { "uuid", uuid } });
            Pump(form.Connect());
            Assert.Equal("VPN подключён.", form.status.Text);
            Assert.Contains("\"outbounds\":[{\"type\":\"vless\",\"tag\":\"proxy\",\"server\":\"vpn.example.invalid\",\"server_port\":443,\"uuid\":\"" + uuid + "\"}]", File.ReadAllText(Path.Combine(data, "runtime.json")));
            Assert.Contains("started", File.ReadAllText(Path.Combine(data, "core.log")));
            Pump(form.Disconnect());
            Assert.True(form.core.HasExited);
            // After disconnect the status is the account's, and with no account that is "Не
            // активировано".
            Assert.Equal("Не активировано", form.status.Text);
        }
    }

    [Fact]
    public void ConnectWithRefusedAccountStartsNoCore() {
        // The saved profile makes an account exist, so the refused Verify stops Connect before
        // runtime.json or a core.
        string root = AccountTests.ServiceRoot(); var account = new BetaAccount(root);
        account.State["profile"] = AccountTests.Profile(); account.Save();
        CoreTests.WriteCore(root);
        using (var form = new MainForm(root)) {
            Pump(form.Connect());
            Assert.Equal(new AccountRejected(403).Message, form.status.Text);
            Assert.Null(form.core);
            Assert.False(File.Exists(Path.Combine(root, "data", "runtime.json")));
        }
    }
}
