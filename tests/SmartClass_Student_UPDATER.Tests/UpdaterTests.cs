/*
 * Covers how the updater guards its entry point. It refuses to start without both paths, lets only
 * one update run at a time, and force-kills an agent process that outlasts its wait.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SmartClass_Student_UPDATER.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void StartWithoutUpdateArgumentsIsBlocked()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                run.Run();
                // Only the last log line is checked, after trailing newlines are trimmed, so this
                // assertion is about this run alone.
                Assert.Contains("DIRECT START BLOCKED", run.Log.TrimEnd().Split('\n').Last());

                string agent = run.WriteAgent("agent", "old");
                // A single path is still not enough, and the file it names is left unchanged.
                run.Run(agent);
                Assert.Contains("DIRECT START BLOCKED", run.Log.TrimEnd().Split('\n').Last());
                Assert.Contains("# old", File.ReadAllText(agent));
            }
        }

        [Fact]
        public void SecondUpdateAbortsWhileFirstIsRunning()
        {
            using (UpdaterRun first = new UpdaterRun())
            using (UpdaterRun second = new UpdaterRun())
            {
                // This six-second process named like the agent keeps the first updater waiting on
                // it.
                first.StartAgent(6);
                Process firstUpdater = first.Start(UpdaterRun.Updater, first.WriteAgent("new", "first new"), first.WriteAgent("agent", "first old"));
                // Once this line is logged, the first updater is in the middle of its update, and
                // that update continues while the second one starts.
                first.WaitForLog("WAIT PROCESS PIDS");

                // The second run has its own directory, but the check that finds another update in
                // progress spans the whole machine, so this run aborts without touching its files.
                second.Run(second.WriteAgent("new", "second new"), second.WriteAgent("agent", "second old"));
                Assert.Contains("ANOTHER UPDATE ALREADY IN PROGRESS - ABORTING", second.Log);
                Assert.Contains("# second new", File.ReadAllText(second.PathOf("new")));
                Assert.Contains("# second old", File.ReadAllText(second.PathOf("agent")));

                Assert.True(firstUpdater.WaitForExit(60000));
                Assert.Contains("# first new", File.ReadAllText(first.PathOf("agent")));
            }
        }

        [Fact]
        public void AgentOutlivingGracePeriodIsKilled()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                // The process sleeps for 300 seconds, which is longer than Run's 150-second wait,
                // so Run can only return in time if the updater kills it.
                Process agentProcess = run.StartAgent(300);
                run.Run(run.WriteAgent("new", "new"), run.WriteAgent("agent", "old"));

                Assert.Contains("WAIT PROCESS PIDS : " + agentProcess.Id, run.Log);
                Assert.Contains("FORCE KILLED PID : " + agentProcess.Id, run.Log);
                Assert.True(agentProcess.HasExited);
                Assert.Contains("# new", File.ReadAllText(run.PathOf("agent")));
            }
        }
    }
}
