using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Owns the core process: Connect starts it, and Disconnect and closing stop it. status and core
/// are internal so tests can read them.
/// </summary>
public sealed class MainForm : Form {
    private readonly string root, data;
    private readonly BetaAccount account;
    internal readonly Label status = new Label { Dock = DockStyle.Top, Height = 60 };
    private readonly TextBox code = new TextBox { Width = 200 };
    private readonly ListBox devices = new ListBox { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds ids by the same index as devices.Items; ShowDevices clears and fills both together so
    /// a selected index maps to its id.
    /// </summary>
    private readonly List<string> deviceIds = new List<string>();
    internal Process core;
    private CancellationTokenSource waiting;
    /// <summary>
    /// Volatile because the output-reader threads set it while the WaitReadyAsync poll reads it.
    /// </summary>
    private volatile bool ready;
    public MainForm(string root) {
        // The core is started with data as its working directory, so "runtime.json" in its
        // arguments resolves there.
        this.root = root; data = Path.Combine(root, "data"); account = new BetaAccount(root);
        Text = "Нева"; Width = 720; Height = 420;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.Add(code);
        Add(buttons, "Активировать", (s, e) => Call(() => { account.Activate(code.Text); return null; }, _ => ShowStatus()));
        Add(buttons, "Проверить подписку", (s, e) => Call(() => { account.Verify(); return null; }, _ => ShowStatus()));
        Add(buttons, "Подключить", async (s, e) => await Connect());
        Add(buttons, "Отключить", async (s, e) => await Disconnect());
        Add(buttons, "Устройства", (s, e) => Call(account.Devices, ShowDevices));
        Add(buttons, "Отключить устройство", (s, e) => {
            string id = devices.SelectedIndex < 0 ? "" : deviceIds[devices.SelectedIndex];
            Call(() => { account.Revoke(id); return account.Devices(); }, ShowDevices);
        });
        Add(buttons, "Обновление", (s, e) => Call(() => account.DownloadUpdate(root), r => status.Text = (string)r));
        Controls.Add(devices); Controls.Add(status); Controls.Add(buttons);
        ShowStatus();
    }
    private static void Add(Control panel, string text, EventHandler click) {
        var button = new Button { Text = text, AutoSize = true }; button.Click += click; panel.Controls.Add(button);
    }
    /// <summary>
    /// Task.Run keeps account calls off the UI thread, and done resumes on it. Any exception from
    /// work or done ends up as the status text.
    /// </summary>
    private async void Call(Func<object> work, Action<object> done) {
        try { done(await Task.Run(work)); } catch (Exception exception) { status.Text = exception.Message; }
    }
    private void ShowStatus() {
        status.Text = account.Status + (account.RecoveryDirectory == null ? "" :
            "\nФайлы аккаунта не удалось прочитать под этим пользователем Windows, они перенесены в " + account.RecoveryDirectory);
    }
    private void ShowDevices(object list) {
        devices.Items.Clear(); deviceIds.Clear();
        // Expects an object array of dictionaries with device_id and device_name. Any other shape
        // throws, and Call shows the message.
        foreach (Dictionary<string, object> device in (object[])list) {
            deviceIds.Add(Convert.ToString(device["device_id"])); devices.Items.Add(device["device_name"] + " — " + device["device_id"]);
        }
    }
    internal async Task Connect() {
        try {
            // Stops a previous core first so two never run. With no earlier connect, core is null
            // here, and the standalone test shows that passes.
            await CoreLifecycle.StopAsync(core);
            // With no account this does not throw. A refusal throws before runtime.json is
            // written, so no core starts.
            await Task.Run(() => account.Verify());
            // The subscription check stays in force; only a device with no account uses a standalone profile.bin.
            if (account.Exists && !account.Allowed) { ShowStatus(); return; }
            Dictionary<string, object> proxy = account.LoadProxy();
            if (proxy == null) { status.Text = "Нет VPN-профиля. Активируйте Неву кодом."; return; }
            // A tun inbound with a /30 address and auto_route. The loaded proxy dictionary goes in
            // unchanged as the only outbound.
            var config = new Dictionary<string, object> { { "log", new Dictionary<string, object> { { "level", "info" } } },
                { "inbounds", new object[] { new Dictionary<string, object> { { "type", "tun" }, { "tag", "tun-in" }, { "address", new[] { "172.19.0.1/30" } }, { "auto_route", true } } } },
                { "outbounds", new object[] { proxy } } };
            File.WriteAllText(Path.Combine(data, "runtime.json"), new JavaScriptSerializer().Serialize(config));
            // Reset before start so a flag left from an earlier run cannot end this wait at once.
            ready = false;
            core = Process.Start(CoreLifecycle.StartInfo(Path.Combine(root, "sing-box.exe"), "run -c runtime.json", data));
            string log = Path.Combine(data, "core.log");
            // One handler serves stdout and stderr on separate threads, so the lock keeps log
            // lines whole. Null Data marks the end of a stream.
            DataReceivedEventHandler line = (s, e) => {
                if (e.Data == null) return;
                lock (log) File.AppendAllText(log, e.Data + Environment.NewLine);
                // Any line containing "started" counts as ready.
                if (e.Data.Contains("started")) ready = true;
            };
            core.OutputDataReceived += line; core.ErrorDataReceived += line; core.BeginOutputReadLine(); core.BeginErrorReadLine();
            waiting = new CancellationTokenSource();
            try {
                // Throws if the core exits, times out with TimeoutException, or is cancelled. The
                // callback shows elapsed seconds meanwhile.
                await CoreLifecycle.WaitReadyAsync(core, () => ready, waiting.Token, seconds => status.Text = "Подключение… " + seconds + " с");
                status.Text = "VPN подключён.";
            } catch (OperationCanceledException) {
                // Disconnect cancelled the wait and stops the core itself.
            } catch (Exception exception) { await CoreLifecycle.StopAsync(core); status.Text = exception.Message; }
        } catch (Exception exception) { status.Text = exception.Message; }
    }
    internal async Task Disconnect() {
        // Cancel first so Connect's pending wait ends quietly before the core is stopped here.
        if (waiting != null) waiting.Cancel();
        try { await CoreLifecycle.StopAsync(core); ShowStatus(); } catch (Exception exception) { status.Text = exception.Message; }
    }
    /// <summary>
    /// If stopping fails, closing is cancelled and the error is shown, so the form does not close
    /// over a running core.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (waiting != null) waiting.Cancel();
        // Run off the UI thread's synchronization context, which would deadlock StopAsync's awaits.
        try { Task.Run(() => CoreLifecycle.StopAsync(core)).Wait(); }
        catch (AggregateException exception) { status.Text = exception.InnerException.Message; e.Cancel = true; }
        base.OnFormClosing(e);
    }
}
