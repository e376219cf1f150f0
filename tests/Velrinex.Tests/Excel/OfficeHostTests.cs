/*
 * Runs the OfficeHost executable under mono as a separate process. It opens a sample model,
 * selects B3:B7, loads the ribbon, clicks NumberFormatCycle and dumps the sheet, and the test then
 * checks the printed lines. The add-in starts unlicensed, so the button is listed as disabled and
 * the click is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Velrinex.Tests
{
    public class OfficeHostTests
    {
        [Fact]
        public void HostStartsTheAddInAndRefusesAFeatureClickWhileUnlicensed()
        {
            // The test assembly is built to tests/Velrinex.Tests/bin/<config>/net48 (CodeBase: it may run from a shadow copy);
            // the host to stubs/OfficeHost/bin/<config>/net48.
            var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(OfficeHostTests).Assembly.CodeBase).LocalPath));
            // dir is the net48 folder, so its parent's name is the build configuration, which is
            // reused for the host's path.
            string config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "Velrinex.sln"))) dir = dir.Parent;
            string host = Path.Combine(dir.FullName, "stubs", "OfficeHost");
            string exe = Path.Combine(host, "bin", config, "net48", "OfficeHost.exe");
            string sample = Path.Combine(host, "samples", "model.json");

            var start = new ProcessStartInfo("mono", $"\"{exe}\" excel --open \"{sample}\" --select B3:B7 --ribbon --click NumberFormatCycle --dump")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // Each run gets a new, empty config folder, so no saved state from earlier runs is
            // found.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string[] lines;
            using (var process = Process.Start(start))
            {
                // Both pipes are drained asynchronously, so a full buffer cannot block the child
                // before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // Waits up to 120 seconds, then kills the process.
                if (!process.WaitForExit(120000)) process.Kill();
                lines = output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(0, process.ExitCode);
            }

            Assert.Contains("add-in started: Velrinex.Excel.ThisAddIn", lines);
            Assert.Contains("    button NumberFormatCycle \"Number Format Cycle\" disabled", lines);
            Assert.Contains("click NumberFormatCycle: refused, the control is disabled", lines);
            Assert.Contains("  B3 1200", lines);
            Assert.Contains("  B4 9.5 [0.00]", lines);
            Assert.Contains("  B5 11400 =B3*B4 [#,##0]", lines);
            // B5 = 1200 × 9.5 = 11400, and 0.38596… = (11400 − 7000) / 11400, so B6 holds 7000.
            Assert.Contains("  B7 0.38596491228070173 =(B5-B6)/B5 [0.0%]", lines);
        }
    }
}
