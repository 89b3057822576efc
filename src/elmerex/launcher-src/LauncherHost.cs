/*
 * Hosts a PowerShell launcher script and applies signed updates. Main wraps Run, logging any
 * failure. Run first checks that every file in BuildInfo.Files matches its SHA-256. It then starts
 * an UpdateMonitor background thread and runs PlayerLauncher.ps1 on the current STA thread. The
 * script and the monitor talk through files in a per-launch signal directory: "check-now" requests
 * a check, "ready" and "checked" report results, and "apply" asks for the update. Once the script
 * returns without error, Finish may start the downloaded setup. When ELMEREX_UPDATE_HEALTH holds a
 * 32-hex marker, the process exits with code 1 unless HostHealth is marked ready within 25
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Elmerex {
    /// <summary>
    /// Call Finish before Dispose, because Dispose deletes the signal directory that Finish reads
    /// "apply" from.
    /// </summary>
    sealed class UpdateMonitor : IDisposable {
        public readonly string Signal;
        readonly string cache;
        /// <summary>
        /// Checking and the re-verification in Finish use this same trust object.
        /// </summary>
        readonly UpdateTrust trust = BuildInfo.Trust();
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        readonly Thread worker;
        /// <summary>
        /// Only the worker thread writes this field, and Finish reads it only after Join, so no
        /// lock is needed.
        /// </summary>
        UpdateCandidate candidate;
        public UpdateMonitor(string home) {
            cache = Path.Combine(home, "updates");
            // The GUID in "N" format makes the directory name unique for each launch.
            Signal = Path.Combine(cache, "check-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Signal);
            worker = new Thread(Check) { IsBackground = true, Name = "ELMEREX signed update" };
            worker.Start();
        }
        void Check() {
            // MinValue makes the first pass of the loop check at once.
            DateTime nextAutomatic = DateTime.MinValue;
            while (!cancellation.IsCancellationRequested) {
                try {
                    string demand = Path.Combine(Signal, "check-now");
                    // The demand file is deleted before checking, so one request yields one
                    // immediate check.
                    if (File.Exists(demand)) { File.Delete(demand); nextAutomatic = DateTime.MinValue; }
                    if (DateTime.UtcNow >= nextAutomatic) {
                        string status;
                        try {
                            candidate = SignedUpdate.Check(trust, cache, cancellation.Token);
                            // After a candidate is found, the thread reports it and ends, so no
                            // later check can replace it.
                            if (candidate != null) { File.WriteAllText(Path.Combine(Signal, "ready"), candidate.Manifest.Version); File.WriteAllText(Path.Combine(Signal, "checked"), "update"); return; }
                            // When the build is current, the next check is five minutes away; a
                            // failed check retries after one minute.
                            status = "current"; nextAutomatic = DateTime.UtcNow.AddMinutes(5);
                        } catch { status = "unavailable"; nextAutomatic = DateTime.UtcNow.AddMinutes(1); }
                        File.WriteAllText(Path.Combine(Signal, "checked"), status);
                    }
                } catch { nextAutomatic = DateTime.UtcNow.AddMinutes(1); }
                // WaitOne returns true on cancellation, so Finish and Dispose stop the loop within
                // moments instead of waiting out the one-second poll.
                if (cancellation.Token.WaitHandle.WaitOne(1000)) return;
            }
        }
        public void Finish() {
            // After Join, candidate can no longer change.
            cancellation.Cancel(); worker.Join();
            // A launch needs both: the script must have created "apply", and the worker must have
            // found a candidate.
            if (!File.Exists(Path.Combine(Signal, "apply")) || candidate == null) return;
            // The envelope is verified again against the current time, so a release that expired
            // after download throws here. The file is hashed again in case it changed on disk.
            SignedUpdate.Verify(candidate.Envelope, trust, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            SignedUpdate.ValidateFile(candidate);
            // Passing this process's id lets the setup wait until the launcher has exited.
            ProcessStartInfo info = new ProcessStartInfo(candidate.Path, "--automatic --wait-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cache };
            Process.Start(info);
        }
        /// <summary>
        /// Calling Cancel and Join a second time after Finish does nothing harmful. A failure to
        /// delete the directory is ignored.
        /// </summary>
        public void Dispose() { cancellation.Cancel(); worker.Join(); cancellation.Dispose(); try { Directory.Delete(Signal, true); } catch { } }
    }
    static class LauncherHost {
        [STAThread]
        static int Main() {
            // Exit code 0 means the script finished; 1 means an exception was logged.
            try { Run(); return 0; }
            catch (Exception error) {
                try {
                    string logs = Path.Combine(Home(), "logs"); Directory.CreateDirectory(logs);
                    File.AppendAllText(Path.Combine(logs, "launcher-host.log"), DateTime.UtcNow.ToString("o") + " " + error.GetType().Name + ": " + error.Message + Environment.NewLine);
                } catch { }
                // Any non-empty health marker suppresses the dialog, so an unattended health run
                // never blocks on UI.
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELMEREX_UPDATE_HEALTH"))) MessageBox.Show("Не удалось открыть ELMEREX. Подробности сохранены в logs/launcher-host.log.", "ELMEREX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        /// <summary>
        /// Throws unless LOCALAPPDATA is a rooted path.
        /// </summary>
        static string Home() { string value = Environment.GetEnvironmentVariable("LOCALAPPDATA"); if (String.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new InvalidDataException("Windows profile unavailable"); return Path.Combine(value, "ELMEREX-Industrial"); }
        static void Run() {
            // TrimEnd drops the trailing separator so GetParent climbs one level. For example,
            // "C:\App\bin\" becomes "C:\App\bin", whose parent is "C:\App".
            string baseDir = AppDomain.CurrentDomain.BaseDirectory, root = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            foreach (KeyValuePair<string, string> expected in BuildInfo.Files) {
                string path = Path.Combine(root, expected.Key.Replace('/', Path.DirectorySeparatorChar));
                // Keys use '/' separators. Each listed file must exist, must not be a reparse
                // point, and must match its lowercase hex hash.
                if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || SignedUpdate.FileHash(path) != expected.Value) throw new InvalidDataException("Launcher integrity check failed: " + expected.Key);
            }
            string home = Home(); Directory.CreateDirectory(home); Environment.SetEnvironmentVariable("ELMEREX_NATIVE_LAUNCH", "1");
            // This confines module lookup for the hosted script to the system Windows PowerShell
            // module folder.
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "Modules"));
            using (UpdateMonitor monitor = new UpdateMonitor(home)) {
                Environment.SetEnvironmentVariable("ELMEREX_UPDATE_SIGNAL", monitor.Signal);
                System.Threading.Timer healthTimer = null;
                string marker = Environment.GetEnvironmentVariable("ELMEREX_UPDATE_HEALTH") ?? "";
                // Any other marker value, including the empty default, starts no timer.
                if (Regex.IsMatch(marker, "\\A[a-f0-9]{32}\\z")) {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(25);
                    // The timer fires every 100 ms. It stops itself once the script calls
                    // MarkReady, and ends the process with code 1 once 25 seconds pass.
                    healthTimer = new System.Threading.Timer(delegate {
                        if (HostHealth.IsReady) healthTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        else if (DateTime.UtcNow > deadline) Environment.Exit(1);
                    }, null, 100, 100);
                }
                try {
                    InitialSessionState session = InitialSessionState.CreateDefault();
                    session.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.RemoteSigned;
                    using (Runspace runspace = RunspaceFactory.CreateRunspace(session)) {
                        // UseCurrentThread runs the script on Main's STA thread, which WPF
                        // requires.
                        runspace.ApartmentState = ApartmentState.STA; runspace.ThreadOptions = PSThreadOptions.UseCurrentThread; runspace.Open();
                        using (PowerShell shell = PowerShell.Create()) {
                            shell.Runspace = runspace; shell.AddCommand(Path.Combine(baseDir, "PlayerLauncher.ps1")); shell.Invoke();
                            // The first error record becomes an exception, so Main logs it and
                            // Finish is skipped.
                            if (shell.HadErrors) throw new InvalidOperationException("WPF application failed: " + shell.Streams.Error[0].Exception.Message);
                        }
                    }
                } finally { if (healthTimer != null) healthTimer.Dispose(); }
                // This runs inside the using block, so the signal directory still exists when
                // Finish reads it.
                monitor.Finish();
            }
        }
    }
}
