/*
 * Starts VelriFen.exe through a fresh Sandbox per test with different command-line switches, then
 * checks exit codes, the task XML files written into the sandbox's task folder, and registry
 * values. No test calls Online, so every run uses the sandbox's default proxy.
 */
using System;
using System.IO;
using Xunit;

namespace VelriFen.Tests
{
    /// <summary>
    /// VelriFen.exe started as the scheduler or a user starts it.
    /// </summary>
    public class ProgramTests
    {
        private const string TaskFolder = "MellaDor/IXVEVO Support Assistant/";

        [Theory]
        [InlineData("")]        // no mode at all
        [InlineData("/m /c")]   // a manual run cannot be check-only
        [InlineData("-T -M")]   // /t refuses a manual run; hyphens and case are normalised
        public void RefusedCommandLinesExitMinusOne(string args)
        {
            using (var sandbox = new Sandbox())
            {
                // A Unix exit code is one byte, so -1 comes back as 255, and the sbyte cast turns
                // 255 back into -1. Splitting with RemoveEmptyEntries makes the empty case a run
                // with no arguments at all.
                Assert.Equal(-1, (int)(sbyte)sandbox.Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
                Assert.Empty(Directory.GetFileSystemEntries(sandbox.Tasks));
            }
        }

        [Fact]
        public void TaskModeRegistersFrameworkTaskOnlyWhenOptedIn()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Equal(0, sandbox.Run("/t"));
                Assert.Empty(Directory.GetFileSystemEntries(sandbox.Tasks));

                // UpdatesOptin set to 1 under the HPSSF key turns the same /t run from registering
                // nothing into writing the weekly /f task.
                sandbox.SetValue(@"Software\MellaDor\HPSSF", "UpdatesOptin", "1");
                Assert.Equal(0, sandbox.Run("/t"));
                string task = File.ReadAllText(Path.Combine(sandbox.Tasks, TaskFolder + "IXVEVO Support Solutions Framework Updater.xml"));
                Assert.Contains("<Arguments>/f</Arguments>", task);
                Assert.Contains("<Weekly>", task);
            }
        }

        [Fact]
        public void TaskModeOnVersion8RegistersFullUpdateAndInstallTask()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.InstallHPSA("8.1.0.0");
                sandbox.SetValue(@"Software\MellaDor\HPSSF", "InstallHPSA", "1");
                Assert.Equal(0, sandbox.Run("/t"));
                string task = File.ReadAllText(Path.Combine(sandbox.Tasks, TaskFolder + "IXVEVO Support Solutions Framework Updater.xml"));
                Assert.Contains("<Arguments>/u</Arguments>", task);
                string install = File.ReadAllText(Path.Combine(sandbox.Tasks, TaskFolder + "IXVEVO Support Solutions Framework Updater – Install HPSA.xml"));
                Assert.Contains("<Arguments>/l</Arguments>", install);
                // The InstallHPSA flag is expected to be removed once the install task is
                // registered.
                Assert.Null(sandbox.GetValue(@"Software\MellaDor\HPSSF", "InstallHPSA"));
            }
        }

        [Fact]
        public void UpdateModesWithoutServerEndCleanly()
        {
            using (var sandbox = new Sandbox())
            {
                // Without Online, the proxy is a loopback port with no listener, so no server is
                // reachable. /s still ends with Success, while /f ends with ConfigFileError.
                Assert.Equal((int)StatusCodeEnum.Success, sandbox.Run("/s"));
                Assert.Equal((int)StatusCodeEnum.ConfigFileError, sandbox.Run("/f"));
            }
        }
    }
}
