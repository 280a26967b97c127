/*
 * Checks that a renamed copy of the built updater, started with no arguments, logs that it will
 * delete itself and then disappears while the original build output stays.
 */
using System;
using System.IO;
using Xunit;

namespace SmartClass_Student_UPDATER.Tests
{
    public class RunnerSelfDeleteTests
    {
        [Fact]
        public void RunnerCopyDeletesItselfAfterExit()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own copy
            // next to the built updater.
            string runner = UpdaterRun.Updater + "_RUN_" + Guid.NewGuid().ToString("N");
            File.Copy(UpdaterRun.Updater, runner);
            try
            {
                using (UpdaterRun run = new UpdaterRun())
                {
                    run.Run();
                    Assert.True(run.Start(runner).WaitForExit(60000));
                    Assert.Contains("RUNNER SELF DELETE SCHEDULE : " + runner, run.Log);

                    // This polls for up to 10 seconds, since the copy is removed after its process
                    // exits.
                    UpdaterRun.WaitUntil(() => !File.Exists(runner));
                    Assert.False(File.Exists(runner));
                    Assert.True(File.Exists(UpdaterRun.Updater));
                }
            }
            finally
            {
                // The copy is normally gone by now, and File.Delete does not throw for a missing
                // file.
                File.Delete(runner);
            }
        }
    }
}
