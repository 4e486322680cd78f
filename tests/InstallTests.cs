using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace AgentService.Tests
{
    public class InstallTests
    {
        /// <summary>Runs the InstallUtil stand-in on the service with this folder first on PATH.</summary>
        private static (int exitCode, string output) Install(string scFolder)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "InstallUtil.exe")}\" \"{Path.Combine(folder, "AgentService.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Putting this folder ahead of the inherited PATH makes the service's sc lookup find
            // the script here before any system sc.
            start.EnvironmentVariables["PATH"] = scFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// CallerFilePath resolves at compile time to this source file, so stubs is found beside
        /// the source tree rather than the build output.
        /// </summary>
        private static string StubsFolder([CallerFilePath] string thisFile = "") => Path.Combine(Path.GetDirectoryName(thisFile), "..", "stubs");

        [Fact]
        public void Commit_SetsRecoveryThroughSc_AndFailsWhenScFails()
        {
            var done = Install(StubsFolder());
            // The combined output is the failure message, so a failed install shows its log.
            Assert.True(done.exitCode == 0, done.output);
            Assert.Contains("Committing: service Agent", done.output);
            Assert.Contains("[SC] ChangeServiceConfig2 SUCCESS", done.output);

            var failing = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "failing-sc")).FullName;
            File.WriteAllText(Path.Combine(failing, "sc"), "#!/bin/sh\nexit 1\n");
            // Without the execute bit, the script could not be run as sc from PATH.
            Process.Start("chmod", "+x " + Path.Combine(failing, "sc")).WaitForExit();
            var failed = Install(failing);
            Assert.NotEqual(0, failed.exitCode);
            Assert.Contains("System.InvalidOperationException", failed.output);
        }
    }
}
