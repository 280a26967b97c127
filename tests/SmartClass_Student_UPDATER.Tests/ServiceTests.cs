using System.IO;
using Xunit;

namespace SmartClass_Student_UPDATER.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Runs an update whose target is missing while its ".old" backup is there, with the
        /// service stopped, and returns the target's path.
        /// </summary>
        private static string RunWithOnlyBackup(UpdaterRun run, string startType)
        {
            // RegisterService overwrites the state that the constructor wrote, which was RUNNING.
            run.RegisterService("STOPPED", startType);
            string target = run.PathOf("agent");
            // The file is written as "agent" and then moved, so the target path is left empty and
            // only "agent.old" holds the "# backup" content.
            File.Move(run.WriteAgent("agent", "backup"), target + ".old");
            run.Run(run.WriteAgent("new", "new"), target);
            return target;
        }

        [Fact]
        public void UpdateReplacesTargetRunsFinishStepAndStartsService()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                run.RegisterService("STOPPED", "AUTO_START");
                string source = run.WriteAgent("new", "new");
                string target = run.WriteAgent("agent", "old");

                run.Run(source, target);

                Assert.Contains("# new", File.ReadAllText(target));
                Assert.Contains("# old", File.ReadAllText(target + ".old"));
                Assert.False(File.Exists(source));
                // Each agent script writes its arguments to its own path plus ".args", so this
                // file shows that the finish step started the new target with /finishupdate.
                Assert.Equal("/finishupdate\n", File.ReadAllText(target + ".args"));
                Assert.Contains("STATE=RUNNING", run.ServiceFile);
                Assert.Contains("UPDATE COMPLETE", run.Log);
                Assert.Contains("RECOVERY OK : service confirmed running", run.Log);

                // A third argument takes the place of /finishupdate as the argument that the new
                // target is started with.
                run.Run(run.WriteAgent("new", "newer"), target, "/custom");
                Assert.Contains("# newer", File.ReadAllText(target));
                Assert.Equal("/custom\n", File.ReadAllText(target + ".args"));
            }
        }

        [Fact]
        public void FailedUpdateRestoresBackupAndStartsService()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                string target = RunWithOnlyBackup(run, "AUTO_START");

                // Because the target was missing, the update fails, and the backup is put back as
                // the target.
                Assert.Matches("ERROR : .*Target not found", run.Log);
                Assert.Contains("# backup", File.ReadAllText(target));
                Assert.Contains("STATE=RUNNING", run.ServiceFile);
                Assert.Contains("RECOVERY OK", run.Log);

                // "missing" is never written, so the source check fails, and the target still
                // holds the backup restored by the previous run.
                run.Run(run.PathOf("missing"), target);
                Assert.Matches("ERROR : .*Source not found", run.Log);
                Assert.Contains("# backup", File.ReadAllText(target));
            }
        }

        [Fact]
        public void DisabledServiceIsRetriedAndItsConfigurationLogged()
        {
            using (UpdaterRun run = new UpdaterRun())
            {
                string target = RunWithOnlyBackup(run, "DISABLED");

                Assert.Contains("SERVICE START AFTER UPDATE RETRY", run.Log);
                // BINARY is the BINARY_PATH_NAME that RegisterService wrote, PathOf("agent"),
                // which is the same path as the target.
                Assert.Contains("SERVICE CONFIG AFTER START FAILURE | BINARY=" + target + " | START=4   DISABLED | USER=LocalSystem", run.Log);
                Assert.Contains("RECOVERY CRITICAL : service still not running", run.Log);
                Assert.Contains("STATE=STOPPED", run.ServiceFile);
            }
        }
    }
}
