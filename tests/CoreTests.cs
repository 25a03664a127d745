using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class CoreTests {
    internal static void WriteCore(string root) {
        File.Copy(Environment.GetEnvironmentVariable("CORE_STUB"), Path.Combine(root, "sing-box.exe"));
    }

    [Fact]
    public async Task WaitReadyAsyncEndsOnExitReadinessTimeoutOrCancel() {
        string dir = AccountTests.NewRoot();
        // The exited process fails with its exit code in the message even though ready returns
        // true.
        using (Process exited = Process.Start(CoreLifecycle.StartInfo("sh", "-c \"exit 3\"", dir))) {
            exited.WaitForExit();
            Assert.Contains("(код 3)", (await Assert.ThrowsAsync<Exception>(() => CoreLifecycle.WaitReadyAsync(exited, () => true, CancellationToken.None, _ => { }, 1000))).Message);
        }
        using (Process running = Process.Start(CoreLifecycle.StartInfo("sleep", "10", dir))) {
            // The same process passes when ready, times out after 300 ms when not, and throws at
            // once on an already cancelled token.
            await CoreLifecycle.WaitReadyAsync(running, () => true, CancellationToken.None, _ => { }, 1000);
            await Assert.ThrowsAsync<TimeoutException>(() => CoreLifecycle.WaitReadyAsync(running, () => false, CancellationToken.None, _ => { }, 300));
            await Assert.ThrowsAsync<OperationCanceledException>(() => CoreLifecycle.WaitReadyAsync(running, () => false, new CancellationToken(true), _ => { }, 1000));
            running.Kill();
        }
    }

    [Fact]
    public async Task StopAsyncEndsCoreWithCtrlBreak() {
        string dir = AccountTests.NewRoot();
        File.WriteAllText(Path.Combine(dir, "runtime.json"), "{\"outbounds\":[{\"type\":\"vless\",\"tag\":\"proxy\",\"server\":\"vpn.example.invalid\",\"server_port\":443,\"uuid\":\"" + Guid.NewGuid() + "\"}]}");
        using (Process core = Process.Start(CoreLifecycle.StartInfo(Environment.GetEnvironmentVariable("CORE_STUB"), "run -c runtime.json", dir))) {
            // Waiting for "started" ensures StopAsync meets a running core. Exit code 0 and the
            // "stopped" line show it ran its own shutdown.
            Assert.Contains("started", core.StandardOutput.ReadLine());
            await CoreLifecycle.StopAsync(core);
            Assert.Equal(0, core.ExitCode);
            Assert.Contains("stopped", core.StandardOutput.ReadToEnd());
        }
    }
}
