using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static class CoreLifecycle {
    private delegate bool ConsoleHandler(uint type);
    /// <summary>
    /// Kept in a static field so the delegate is not collected while Windows holds it; returning
    /// true makes this process ignore the Ctrl event it sends to the shared console.
    /// </summary>
    private static readonly ConsoleHandler IgnoreSignal = _ => true;
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint evt, uint group);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(ConsoleHandler handler, bool add);
    internal static ProcessStartInfo StartInfo(string file, string arguments, string directory) {
        return new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory };
    }
    /// <summary>
    /// Polls every 100 ms. Exit is checked before readiness, so a dead core reports its exit code.
    /// The timeout is checked after readiness, so readiness found at the deadline still succeeds.
    /// </summary>
    internal static async Task WaitReadyAsync(Process process, Func<bool> ready, CancellationToken token, Action<int> progress, int timeoutMs = 60000) {
        var clock = Stopwatch.StartNew();
        while (true) {
            token.ThrowIfCancellationRequested();
            if (process.HasExited) throw new Exception("Ядро завершилось до запуска VPN (код " + process.ExitCode + "). Причина — в журнале.");
            if (ready()) return;
            if (clock.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("Windows не завершила открытие VPN-адаптера за " + (timeoutMs / 1000) + " секунд. Попытка остановлена; журнал сохранён.");
            progress((int)clock.Elapsed.TotalSeconds);
            await Task.Delay(100, token);
        }
    }
    internal static async Task StopAsync(Process process) {
        if (process == null || process.HasExited) return;
        // Attaching to the core's console lets it receive a Ctrl-Break. If attaching fails, the
        // process is killed instead.
        if (AttachConsole((uint)process.Id)) {
            try {
                SetConsoleCtrlHandler(IgnoreSignal, true);
                // Event 1 is CTRL_BREAK_EVENT. Group 0 reaches every process on the console,
                // including this one, which is why the ignore handler is added first.
                GenerateConsoleCtrlEvent(1, 0);
                await Task.Delay(200);
            } finally {
                // The console is freed before the ignore handler is removed, so a late event
                // cannot end this process.
                FreeConsole();
                SetConsoleCtrlHandler(IgnoreSignal, false);
            }
            // The core gets up to 8 s to exit on its own. The wait runs off the calling thread.
            if (await Task.Run(() => process.WaitForExit(8000))) return;
        }
        if (!process.HasExited) process.Kill();
        // Throws if the process is still alive 5 s after Kill.
        if (!await Task.Run(() => process.WaitForExit(5000))) throw new Exception("Предыдущий процесс VPN ещё не завершён. Повторное подключение заблокировано.");
    }
}
