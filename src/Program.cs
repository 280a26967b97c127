/*
 * Updates an agent executable in place, with a machine-wide named mutex that stops two updates
 * from running at once. Main reads the source and target paths from the arguments. RunUpdate then
 * checks that both files exist, waits out or kills the running agent processes, and swaps the
 * files with File.Replace, keeping a ".old" backup. After a size check it runs the new binary's
 * finishing step and starts the service through sc.exe. Whatever happens, Main's finally block
 * calls EnsureAgentRecovered, releases the mutex and, for a runner copy, schedules deletion of its
 * own file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SmartClass_Student_UPDATER
{
    internal static class Program
    {
        private const string LOG_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Update";
        private const string LOG_FILE = "SmartClass_Student_UPDATER.log";
        /// <summary>
        /// GetProcessesByName matches process names without the .exe extension, so this name must
        /// equal the agent's file name minus the extension.
        /// </summary>
        private const string AGENT_PROCESS_NAME = "SmartClass_Student_AGENT";
        /// <summary>
        /// Only an updater whose own file name starts with this prefix deletes itself on exit; see
        /// ScheduleRunnerSelfDelete.
        /// </summary>
        private const string RUNNER_FILE_PREFIX = "SmartClass_Student_UPDATER_RUN_";
        private const string SERVICE_NAME = "SmartClass Student Agent";
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so updaters started in
        /// different user sessions still exclude each other.
        /// </summary>
        private const string UPDATE_MUTEX_NAME = @"Global\SmartClass_Student_Agent_Update_Lock";

        private static void Main(string[] args)
        {
            // The mutex is created without initial ownership; ownership comes only from the
            // zero-timeout WaitOne below, and the using block disposes the handle after the
            // finally block has released it.
            using (Mutex updateMutex = new Mutex(false, UPDATE_MUTEX_NAME))
            {
                bool mutexAcquired = false;
                string targetForRecovery = null;
                string backupForRecovery = null;
                try
                {
                    Log("UPDATER START");
                    Log("UPDATER CONTEXT | UserInteractive=" + Environment.UserInteractive
                        + " | User=" + Environment.UserDomainName + @"\" + Environment.UserName
                        + " | BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory);

                    // A zero timeout makes this a non-blocking attempt: a second updater logs and
                    // exits at once instead of queuing behind the first.
                    mutexAcquired = updateMutex.WaitOne(TimeSpan.Zero);
                    if (!mutexAcquired)
                    {
                        Log("ANOTHER UPDATE ALREADY IN PROGRESS - ABORTING");
                        return;
                    }

                    // This return sits inside the try, so the finally block still runs;
                    // targetForRecovery is still null, so no recovery is attempted, but the mutex
                    // is released and self-deletion is scheduled.
                    if (args == null || args.Length < 2)
                    {
                        Log("DIRECT START BLOCKED | SmartClass Student Updater was started manually without update arguments");
                        return;
                    }

                    string source = args[0];
                    string target = args[1];
                    // The third argument is optional, and a missing, empty or whitespace value
                    // falls back to "/finishupdate". For example, args {"C:\t\new.exe",
                    // "C:\a\agent.exe"} give the finish argument "/finishupdate" and the backup
                    // "C:\a\agent.exe.old".
                    string finishUpdateArgument = args.Length >= 3 && !string.IsNullOrWhiteSpace(args[2]) ?
                        args[2] : "/finishupdate";

                    // These are set before RunUpdate so the finally block can still attempt
                    // recovery when RunUpdate throws partway through.
                    targetForRecovery = target;
                    backupForRecovery = target + ".old";

                    RunUpdate(source, target, backupForRecovery, finishUpdateArgument);
                }
                catch (Exception ex)
                {
                    Log("ERROR : " + ex);
                }
                finally
                {
                    // Recovery runs after success as well as failure; after a successful update
                    // the service is normally already running, so this step only confirms it.
                    if (mutexAcquired && targetForRecovery != null)
                    {
                        try
                        {
                            EnsureAgentRecovered(targetForRecovery, backupForRecovery);
                        }
                        catch (Exception recoveryEx)
                        {
                            Log("RECOVERY FAILED : " + recoveryEx);
                        }
                    }

                    // Only a mutex this process owns is released, because ReleaseMutex on an
                    // unowned mutex throws; the "already in progress" path therefore skips it.
                    if (mutexAcquired)
                    {
                        try
                        {
                            updateMutex.ReleaseMutex();
                        }
                        catch (Exception mutexEx)
                        {
                            Log("MUTEX RELEASE FAILED : " + mutexEx.Message);
                        }
                    }

                    // Runs on every exit path, including the aborted and blocked starts, so a
                    // runner copy is removed even when it did no work.
                    ScheduleRunnerSelfDelete();
                }
            }
        }

        /// <summary>
        /// Nothing touches the target until both files exist and the old agent has exited. Any
        /// exception thrown here ends the update and leaves restoration to EnsureAgentRecovered in
        /// Main.
        /// </summary>
        private static void RunUpdate(string source, string target, string backup, string finishUpdateArgument)
        {
            Log("SOURCE : " + source);
            Log("TARGET : " + target);
            Log("FINISH UPDATE ARGUMENT : " + finishUpdateArgument);

            if (!File.Exists(source))
            {
                throw new Exception("Source not found");
            }

            Log("SOURCE EXISTS");
            // The size is read now because File.Replace moves the source onto the target, so the
            // source file no longer exists by the time of verification.
            long sourceSize = new FileInfo(source).Length;
            Log("SOURCE SIZE : " + sourceSize);

            if (!File.Exists(target))
            {
                throw new Exception("Target not found");
            }

            Log("TARGET EXISTS");
            Log("TARGET SIZE BEFORE : " + new FileInfo(target).Length);

            Log("WAIT PROCESS START");
            // Throws if the agent cannot be stopped; that happens before the file swap, so the
            // target is still the old executable.
            WaitForAgentExit();
            Log("WAIT PROCESS OK");

            Log("REPLACE START");

            // A leftover backup from an earlier run is removed first; if that fails, the failure
            // is only logged and the replace still proceeds.
            if (File.Exists(backup))
            {
                try
                {
                    File.Delete(backup);
                }
                catch (Exception deleteEx)
                {
                    Log("OLD BACKUP DELETE WARNING : " + deleteEx.Message);
                }
            }

            // Puts the source's content at the target path and keeps the previous target as the
            // backup, which both the size-mismatch restore and EnsureAgentRecovered fall back to.
            File.Replace(source, target, backup);
            Log("REPLACE OK");

            Log("TARGET SIZE AFTER : " + new FileInfo(target).Length);

            Log("VERIFY START");

            if (!File.Exists(target))
            {
                throw new Exception("Verify failed");
            }

            long targetSize = new FileInfo(target).Length;
            Log("VERIFY SOURCE SIZE : " + sourceSize);
            Log("VERIFY TARGET SIZE : " + targetSize);

            // A size difference is treated as a failed copy, and the old executable is copied back
            // over the target before throwing. For example, a 2,048,000-byte source against a
            // 1,900,000-byte target triggers the restore.
            if (sourceSize != targetSize)
            {
                Log("VERIFY MISMATCH - attempting restore from backup");

                if (File.Exists(backup))
                {
                    try
                    {
                        File.Copy(backup, target, true);
                        Log("VERIFY MISMATCH - RESTORED FROM BACKUP");
                    }
                    catch (Exception restoreEx)
                    {
                        Log("VERIFY MISMATCH - RESTORE FROM BACKUP FAILED : " + restoreEx.Message);
                    }
                }
                else
                {
                    Log("VERIFY MISMATCH - NO BACKUP AVAILABLE TO RESTORE");
                }

                // Thrown even after a successful restore, so that Main logs the failure and runs
                // recovery on the previous version.
                throw new Exception("Verify size mismatch");
            }

            Log("VERIFY OK");

            LogServiceQuery("SERVICE BEFORE FINISHUPDATE");
            // Runs the newly placed executable with the finishing argument and waits up to 60
            // seconds; a finishing run still going after that is left alone and the update
            // continues.
            StartNewAgentFinishUpdate(target, finishUpdateArgument);
            LogServiceQuery("SERVICE AFTER FINISHUPDATE");
            StartServiceAfterUpdate();
            LogServiceQuery("SERVICE AFTER UPDATE START ATTEMPT");

            Log("UPDATE COMPLETE");
            // Reached only after a complete update; because File.Replace already moved the source
            // away, this usually finds no file to delete.
            DeleteSourceFile(source);
        }

        /// <summary>
        /// Makes sure a target executable exists, restoring it from the backup when it is missing,
        /// then tries to start the service and logs whether it ended up running. Restore and start
        /// failures are logged and returned from rather than thrown.
        /// </summary>
        private static void EnsureAgentRecovered(string target, string backup)
        {
            // Si el ejecutable destino falta, lo restauramos desde el backup.
            if (!File.Exists(target))
            {
                Log("RECOVERY : target missing, attempting restore from backup");
                if (!string.IsNullOrEmpty(backup) && File.Exists(backup))
                {
                    try
                    {
                        File.Copy(backup, target, true);
                        Log("RECOVERY : restore from backup OK");
                    }
                    catch (Exception restoreEx)
                    {
                        Log("RECOVERY CRITICAL : restore from backup FAILED : " + restoreEx.Message);
                        Log("RECOVERY CRITICAL : no valid agent executable available, manual intervention required");
                        return;
                    }
                }
                else
                {
                    Log("RECOVERY CRITICAL : target missing and no backup available, manual intervention required");
                    return;
                }
            }

            // StartServiceAfterUpdate does nothing beyond a query when the service already runs,
            // so this call costs little after a successful update.
            try
            {
                StartServiceAfterUpdate();
            }
            catch (Exception startEx)
            {
                Log("RECOVERY : service start attempt FAILED : " + startEx);
            }

            // A separate query confirms the final state, because StartServiceAfterUpdate reports
            // its outcome only through the log.
            if (!IsServiceRunning())
            {
                Log("RECOVERY CRITICAL : service still not running after recovery attempt - manual intervention required");
                return;
            }

            Log("RECOVERY OK : service confirmed running");
        }

        /// <summary>
        /// Starts the target directly without the shell, with its own folder as the working
        /// directory, then blocks in MonitorFinishUpdateProcess until that run ends or times out.
        /// </summary>
        private static void StartNewAgentFinishUpdate(string target, string finishUpdateArgument)
        {
            Log("NEW AGENT START");
            Log("NEW AGENT COMMAND : \"" + target + "\" " + finishUpdateArgument);

            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = target,
                Arguments = finishUpdateArgument,
                WorkingDirectory = Path.GetDirectoryName(target),
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process == null)
            {
                Log("NEW AGENT START FAILED : Process is null");
                return;
            }

            Log("NEW AGENT PID : " + process.Id);

            MonitorFinishUpdateProcess(process);

            Log("NEW AGENT STARTED");
        }

        /// <summary>
        /// Waits for agent processes to end, kills those that outlive a 30-second grace period, and
        /// throws if any remain after the kill pass.
        /// </summary>
        private static void WaitForAgentExit()
        {
            // The PID list is a snapshot, so agent processes that start after this point are not
            // waited for.
            Process[] procesos = Process.GetProcessesByName(AGENT_PROCESS_NAME);

            int[] initialPids = new int[procesos.Length];
            for (int i = 0; i < procesos.Length; i++)
            {
                initialPids[i] = procesos[i].Id;
            }

            Log("WAIT PROCESS PIDS : " + (initialPids.Length == 0
                ? "(none)"
                : String.Join(",", initialPids)));

            if (initialPids.Length == 0)
            {
                return;
            }

            DateTime timeout = DateTime.Now.AddSeconds(30);

            // Polls once a second, giving up to about 30 checks before falling back to killing the
            // processes.
            while (DateTime.Now < timeout)
            {
                if (!AnyPidRunning(initialPids))
                {
                    return;
                }

                Thread.Sleep(1000);
            }

            Log("WAIT TIMEOUT - attempting force kill");

            // Each PID is killed separately, so one failure does not stop the others; an
            // ArgumentException means the process ended between the last poll and the kill.
            foreach (int pid in initialPids)
            {
                try
                {
                    using (Process victim = Process.GetProcessById(pid))
                    {
                        victim.Kill();
                        Log("FORCE KILLED PID : " + pid);
                    }
                }
                catch (ArgumentException)
                {
                    // Ya no existe.
                }
                catch (Exception killEx)
                {
                    Log("FORCE KILL FAILED : PID " + pid + " : " + killEx.Message);
                }
            }

            // Esperamos brevemente a que el SO libere el handle.
            Thread.Sleep(3000);

            // Any PID still alive after the kill pass aborts the update before the file swap.
            if (AnyPidRunning(initialPids))
            {
                throw new Exception("Agent process could not be killed");
            }

            Log("FORCE KILL SUCCESS");
        }

        /// <summary>
        /// Returns true as soon as one PID from the snapshot still belongs to a live process.
        /// GetProcessById throws ArgumentException for a PID with no process, and that PID counts
        /// as exited.
        /// </summary>
        private static bool AnyPidRunning(int[] pids)
        {
            foreach (int pid in pids)
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        if (!p.HasExited)
                        {
                            return true;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Proceso muerto: seguimos con el siguiente PID.
                }
            }

            return false;
        }

        /// <summary>
        /// Polls the finishing process once a second for at most 60 seconds and returns either way;
        /// it never kills the process.
        /// </summary>
        private static void MonitorFinishUpdateProcess(Process process)
        {
            DateTime timeout = DateTime.Now.AddSeconds(60);
            int iteration = 0;

            while (DateTime.Now < timeout)
            {
                if (process.HasExited)
                {
                    Log("NEW AGENT EXITED : " + process.ExitCode);
                    LogServiceQuery("SERVICE AFTER NEW AGENT EXIT");
                    return;
                }

                iteration++;
                // Logs on the first pass and then on every fifth, so with the one-second sleep a
                // long run is reported at about 1, 5, 10 and 15 seconds rather than every second.
                if (iteration == 1 || iteration % 5 == 0)
                {
                    Log("NEW AGENT STILL RUNNING");
                    LogServiceQuery("SERVICE WHILE FINISHUPDATE RUNNING");
                }

                Thread.Sleep(1000);
            }

            Log("NEW AGENT STILL RUNNING AFTER TIMEOUT");
            LogServiceQuery("SERVICE AFTER FINISHUPDATE TIMEOUT");
        }

        /// <summary>
        /// Query failures are logged and swallowed, so this diagnostic logging never ends the
        /// update.
        /// </summary>
        private static void LogServiceQuery(string prefix)
        {
            try
            {
                string output = RunScCommand(prefix, "query \"" + SERVICE_NAME + "\"");
                Log(prefix + " | STATE : " + GetServiceState(output));
            }
            catch (Exception ex)
            {
                Log(prefix + " | query failed: " + ex);
            }
        }

        /// <summary>
        /// Starts the service unless it is already running, waits up to 30 seconds for RUNNING, and
        /// retries the start once after a 3-second pause. If the retry also times out, or anything
        /// throws, the service configuration is logged. The caller gets no result back and must use
        /// IsServiceRunning to learn the outcome.
        /// </summary>
        private static void StartServiceAfterUpdate()
        {
            Log("SERVICE START AFTER UPDATE START");

            try
            {
                if (IsServiceRunning())
                {
                    Log("SERVICE START AFTER UPDATE SKIPPED : already RUNNING");
                    return;
                }

                string output = RunScCommand("SERVICE START AFTER UPDATE", "start \"" + SERVICE_NAME + "\"");
                Log("SERVICE START AFTER UPDATE RESULT : " + GetServiceState(output));

                if (WaitForServiceRunningAfterStart())
                {
                    return;
                }

                Log("SERVICE START AFTER UPDATE RETRY");
                Thread.Sleep(3000);

                output = RunScCommand("SERVICE START AFTER UPDATE RETRY", "start \"" + SERVICE_NAME + "\"");
                Log("SERVICE START AFTER UPDATE RETRY RESULT : " + GetServiceState(output));

                if (!WaitForServiceRunningAfterStart())
                {
                    LogServiceConfiguration("SERVICE CONFIG AFTER START FAILURE");
                }
            }
            catch (Exception ex)
            {
                Log("SERVICE START AFTER UPDATE FAILED : " + ex);
                LogServiceConfiguration("SERVICE CONFIG AFTER START EXCEPTION");
            }
        }

        /// <summary>
        /// Queries the service every second for up to 30 seconds. Only RUNNING ends the wait early;
        /// STOPPED, START_PENDING and other states are logged and polled again.
        /// </summary>
        private static bool WaitForServiceRunningAfterStart()
        {
            DateTime timeout = DateTime.Now.AddSeconds(30);

            while (DateTime.Now < timeout)
            {
                string serviceState = GetServiceState(RunScCommand("SERVICE START WAIT QUERY", "query \"" + SERVICE_NAME + "\""));

                if (serviceState == "RUNNING")
                {
                    Log("SERVICE START WAIT RESULT : RUNNING");
                    return true;
                }

                if (serviceState == "STOPPED")
                {
                    Log("SERVICE START WAIT RESULT : STILL STOPPED");
                }
                else if (serviceState == "START_PENDING")
                {
                    Log("SERVICE START WAIT RESULT : START_PENDING");
                }
                else
                {
                    Log("SERVICE START WAIT RESULT : " + serviceState);
                }

                Thread.Sleep(1000);
            }

            Log("SERVICE START WAIT TIMEOUT");
            return false;
        }

        /// <summary>
        /// Any state other than RUNNING counts as not running, including START_PENDING and UNKNOWN.
        /// An exception while starting sc.exe propagates to the caller.
        /// </summary>
        private static bool IsServiceRunning()
        {
            return GetServiceState(RunScCommand("SERVICE RUNNING CHECK", "query \"" + SERVICE_NAME + "\"")) == "RUNNING";
        }

        /// <summary>
        /// Runs sc qc so that a failed start leaves the service's binary path, start type and
        /// account in the log.
        /// </summary>
        private static void LogServiceConfiguration(string prefix)
        {
            try
            {
                string output = RunScCommand(prefix, "qc \"" + SERVICE_NAME + "\"");
                Log(prefix + " | " + GetServiceConfigSummary(output));
            }
            catch (Exception ex)
            {
                Log(prefix + " | qc failed: " + ex);
            }
        }

        /// <summary>
        /// Runs sc.exe hidden and returns standard output and standard error joined by a space, so
        /// text matching by the callers also sees error messages. Both streams are read to the end
        /// before WaitForExit.
        /// </summary>
        private static string RunScCommand(string prefix, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();

                // Omitimos los "query" repetitivos del esperador para no inundar el log,
                // que ya contiene su propia traza de estados en líneas separadas.
                if (!arguments.StartsWith("query ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only non-query commands, such as start and qc, get a line with their exit
                    // code.
                    Log(prefix + " | sc.exe " + arguments + " | exit=" + p.ExitCode);
                }

                if (!String.IsNullOrEmpty(error))
                {
                    Log(prefix + " | ERR: " + OneLine(error));
                }

                // Because of the joining space, the result is never an empty string; output with
                // no known state word maps to UNKNOWN in GetServiceState.
                return output + " " + error;
            }
        }

        /// <summary>
        /// Maps sc output to a state by case-insensitive substring search, checking RUNNING,
        /// START_PENDING, STOP_PENDING and STOPPED in that order and returning the first found. For
        /// example, text whose STATE line reads STOP_PENDING yields STOP_PENDING because neither
        /// earlier word appears, while an sc error message naming no state yields UNKNOWN.
        /// </summary>
        private static string GetServiceState(string scOutput)
        {
            if (String.IsNullOrEmpty(scOutput))
            {
                return "UNKNOWN";
            }

            if (scOutput.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "RUNNING";
            }

            if (scOutput.IndexOf("START_PENDING", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "START_PENDING";
            }

            if (scOutput.IndexOf("STOP_PENDING", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "STOP_PENDING";
            }

            if (scOutput.IndexOf("STOPPED", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "STOPPED";
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Builds one log line from sc qc output; a key that is not found shows as an empty value,
        /// as in "BINARY= | START=...".
        /// </summary>
        private static string GetServiceConfigSummary(string scOutput)
        {
            if (String.IsNullOrEmpty(scOutput))
            {
                return "CONFIG UNKNOWN";
            }

            return "BINARY=" + GetScValue(scOutput, "BINARY_PATH_NAME")
                + " | START=" + GetScValue(scOutput, "START_TYPE")
                + " | USER=" + GetScValue(scOutput, "SERVICE_START_NAME");
        }

        /// <summary>
        /// Returns the text after the first colon on the first line whose trimmed form starts with
        /// the key. For example, "BINARY_PATH_NAME   : C:\x\agent.exe" yields "C:\x\agent.exe",
        /// with the drive colon kept. It returns an empty string when no line matches or nothing
        /// follows the colon.
        /// </summary>
        private static string GetScValue(string scOutput, string key)
        {
            string[] lines = scOutput.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                string trimmed = line.Trim();

                if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    int index = trimmed.IndexOf(':');
                    if (index < 0 || index + 1 >= trimmed.Length)
                    {
                        return "";
                    }

                    return trimmed.Substring(index + 1).Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Flattens text for a single log line: each CR and LF becomes a space before trimming, so
        /// "a\r\nb" becomes "a  b", and null gives an empty string.
        /// </summary>
        private static string OneLine(string text)
        {
            if (text == null)
            {
                return "";
            }

            return text.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Failures are only logged, because the update has already completed when this runs.
        /// </summary>
        private static void DeleteSourceFile(string source)
        {
            try
            {
                Log("SOURCE DELETE START");

                if (File.Exists(source))
                {
                    File.Delete(source);
                }

                Log("SOURCE DELETE OK");
            }
            catch (Exception ex)
            {
                Log("SOURCE DELETE FAILED : " + ex);
            }
        }

        /// <summary>
        /// A running executable's file cannot be deleted while the process runs, so a detached
        /// cmd.exe deletes it after this process has exited. Files without the runner prefix are
        /// left in place.
        /// </summary>
        private static void ScheduleRunnerSelfDelete()
        {
            try
            {
                string currentPath = Process.GetCurrentProcess().MainModule.FileName;

                if (!Path.GetFileName(currentPath).StartsWith(RUNNER_FILE_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Log("RUNNER SELF DELETE SCHEDULE : " + currentPath);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // The loopback ping with -n 3 serves as a delay of a few seconds so this process
                // can exit first. attrib -h then clears the hidden attribute, and del /f /q
                // removes the file; commands joined by & run in sequence whatever the earlier ones
                // return.
                psi.Arguments =
                    "/C ping 127.0.0.1 -n 3 > nul & attrib -h \"" + currentPath + "\" & del /f /q \"" + currentPath + "\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log("RUNNER SELF DELETE SCHEDULE FAILED : " + ex);
            }
        }

        /// <summary>
        /// Appends one timestamped line per call and creates the directory first if needed. There
        /// is no try/catch here, so an I/O error propagates to the caller.
        /// </summary>
        private static void Log(string text)
        {
            Directory.CreateDirectory(LOG_DIRECTORY);

            // A dashed separator goes before the first line of each run, so consecutive runs can
            // be told apart in the shared log file.
            string separator = text == "UPDATER START"
                ? "----------------------" + Environment.NewLine
                : String.Empty;

            File.AppendAllText(
                Path.Combine(LOG_DIRECTORY, LOG_FILE),
                separator +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                " | " +
                text +
                Environment.NewLine);
        }
    }
}
