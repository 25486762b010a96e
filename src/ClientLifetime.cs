/*
 * Tracks whether a launched game client is still alive. It checks the launched process handle and
 * also scans for other processes running the same executable path. Poll keeps two pieces of state
 * between calls: a sticky detached flag and a count of consecutive empty polls. Callers therefore
 * poll repeatedly on one instance and dispose it when done.
 */
namespace LanvaVan {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    public sealed class ClientLifecycleSnapshot {
        public string State;
        public int StartedPid;
        public int? StartedExitCode;
        public int[] RunningPids;
        public bool Detached;
    }

    public sealed class ClientLifetime: IDisposable {
        private readonly Process started;
        private readonly string expectedPath;
        private readonly string processName;
        private readonly DateTime startedUtc;
        private int missingPolls;
        private bool detached;
        public int StartedPid { get; private set; }
        public ClientLifetime(Process process, string executablePath) {
            if (process == null) throw new ArgumentNullException("process");
            started = process; expectedPath = Path.GetFullPath(executablePath);
            processName = Path.GetFileNameWithoutExtension(expectedPath); StartedPid = process.Id; startedUtc = DateTime.UtcNow;
        }
        public ClientLifecycleSnapshot Poll() {
            bool wrapperRunning = false; int? wrapperCode = null;
            // Refresh drops cached state so HasExited is current; an InvalidOperationException
            // leaves the process counted as not running, with no exit code.
            try { started.Refresh(); wrapperRunning = !started.HasExited; if (!wrapperRunning) wrapperCode = started.ExitCode; } catch (InvalidOperationException) { }
            var pids = new List<int>();
            foreach (Process candidate in Process.GetProcessesByName(processName)) using (candidate) {
                try { if (candidate.HasExited) continue; if (Path.GetFullPath(candidate.MainModule.FileName).Equals(expectedPath, StringComparison.OrdinalIgnoreCase)) pids.Add(candidate.Id); }
                catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { } catch (ArgumentException) { }
            }
            if (wrapperRunning && !pids.Contains(StartedPid)) pids.Add(StartedPid);
            // Once the launched process has exited while a match still runs, detached stays true
            // and rules out CLIENT_EXITED_NORMALLY.
            if (!wrapperRunning && pids.Count > 0) detached = true;
            string state;
            // With nothing running, the first 5 seconds always report a transition; after that
            // ++missingPolls is evaluated, so the third consecutive empty poll reports an exit,
            // and any poll that finds a process resets the count.
            if (pids.Count > 0) { missingPolls = 0; state = "CLIENT_RUNNING"; }
            else if (DateTime.UtcNow - startedUtc < TimeSpan.FromSeconds(5) || ++missingPolls < 3) state = "CLIENT_STARTING_TRANSITION";
            else state = wrapperCode.HasValue && wrapperCode.Value == 0 && !detached ? "CLIENT_EXITED_NORMALLY" : "CLIENT_EXITED";
            return new ClientLifecycleSnapshot { State = state, StartedPid = StartedPid, StartedExitCode = wrapperCode, RunningPids = pids.ToArray(), Detached = detached };
        }
        public void Dispose() { started.Dispose(); }
    }
}
