/*
 * Starts the built updater as its own process, as the agent does: with arguments, a fresh
 * temporary working directory (where its log lands) and the repo's stubs/ first on PATH, with the
 * stand-in sc.exe keeping its service database in that directory. Disposing kills every process
 * the run started and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

// The update mutex and the agent's process name are machine-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The stand-ins in stubs/ are bash scripts and the agent is a copy of /bin/sleep.
[assembly: SupportedOSPlatform("linux")]

namespace SmartClass_Student_UPDATER.Tests
{
    internal sealed class UpdaterRun : IDisposable
    {
        internal static readonly string Updater = Path.Combine(AppContext.BaseDirectory, "SmartClass_Student_UPDATER");

        private readonly List<Process> started = new List<Process>();
        internal readonly string WorkDirectory = Directory.CreateTempSubdirectory("updater-").FullName;

        internal UpdaterRun()
        {
            Directory.CreateDirectory(PathOf("services"));
            RegisterService("RUNNING", "AUTO_START");
        }

        /// <summary>
        /// On Linux the updater's log folder, C:\ProgramData\..., is one folder of that literal name
        /// under its working directory.
        /// </summary>
        private string LogPath
        {
            get { return PathOf(@"C:\ProgramData\SmartClass-Student-Agent\Update/SmartClass_Student_UPDATER.log"); }
        }

        internal string Log
        {
            get { return File.ReadAllText(LogPath); }
        }

        /// <summary>
        /// The stand-in sc.exe's file for the agent's service, named after the service.
        /// </summary>
        private string ServicePath
        {
            get { return PathOf("services/SmartClass Student Agent"); }
        }

        internal string ServiceFile
        {
            get { return File.ReadAllText(ServicePath); }
        }

        internal string PathOf(string name)
        {
            return Path.Combine(WorkDirectory, name);
        }

        internal void RegisterService(string state, string startType)
        {
            File.WriteAllText(ServicePath, "STATE=" + state + "\nSTART_TYPE=" + startType
                + "\nBINARY_PATH_NAME=" + PathOf("agent") + "\nSERVICE_START_NAME=LocalSystem\n");
        }

        /// <summary>
        /// Writes an executable script that records the arguments it is run with in a file named
        /// after its own path plus ".args".
        /// </summary>
        internal string WriteAgent(string name, string version)
        {
            string path = PathOf(name);
            File.WriteAllText(path, "#!/bin/sh\n# " + version + "\necho \"$@\" > \"$0.args\"\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        /// <summary>
        /// Starts a process whose file is named like the agent, that runs for the given seconds.
        /// </summary>
        internal Process StartAgent(int seconds)
        {
            string agent = PathOf("SmartClass_Student_AGENT");
            File.Copy("/bin/sleep", agent);
            return Track(Process.Start(agent, seconds.ToString()));
        }

        internal Process Start(string program, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, args);
            psi.WorkingDirectory = WorkDirectory;
            psi.UseShellExecute = false;
            psi.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"))
                + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["SC_SERVICES"] = PathOf("services");
            return Track(Process.Start(psi));
        }

        internal void Run(params string[] args)
        {
            Assert.True(Start(Updater, args).WaitForExit(150000), "the updater did not exit");
        }

        /// <summary>
        /// Polls the condition every 100 ms for up to 10 seconds.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        internal void WaitForLog(string text)
        {
            WaitUntil(() => File.Exists(LogPath) && Log.Contains(text));
            Assert.Contains(text, Log);
        }

        private Process Track(Process process)
        {
            started.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit();
                }
            }

            Directory.Delete(WorkDirectory, true);
        }
    }
}
