/*
 * Each test runs the built program as a child process with a fresh temporary HOME whose path is
 * also passed in BLE_SCENARIO, then checks its standard output and the files it leaves. run sets
 * up the directory, starts the process, drains its output and returns the exit state with the home
 * path for later file checks. Both tests build their scenarios from the same hm10 text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleApplication1.Tests
{
    // Each test starts the built program as a child process, since it ends itself with Environment.Exit.
    public class ProgramTests
    {
        private static readonly string hm10 = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hm10.txt"));

        // Runs the program on a scenario with a new HOME that holds Desktop and standard input held
        // open; closes standard input (ending Main's ReadLine) if it has not exited within waitMs.
        private static (bool exitedByItself, int exitCode, string output, string home) run(string scenario, int waitMs)
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            File.WriteAllText(Path.Combine(home, "scenario.txt"), scenario);
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApplication1.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = home,
            };
            info.Environment["HOME"] = home;
            info.Environment["BLE_SCENARIO"] = Path.Combine(home, "scenario.txt");
            using Process process = Process.Start(info);
            // Reading output starts before waiting, so a full output pipe cannot stall the child
            // while WaitForExit blocks.
            var output = process.StandardOutput.ReadToEndAsync();
            bool exited = process.WaitForExit(waitMs);
            process.StandardInput.Close();
            // The second wait makes ExitCode readable once closing standard input has let the
            // process finish.
            process.WaitForExit();
            return (exited, process.ExitCode, output.Result, home);
        }

        [Fact]
        public void WholeRunConnectsOnceAndRecordsEveryReadingIntoDesktopDataCdz()
        {
            (bool exited, int exitCode, string output, string home) = run(hm10, 30000);

            Assert.True(exited, output);
            Assert.Equal(0, exitCode);
            Assert.Contains("Wrong device.", output);
            // Single fails if the message appears twice, which would mean a second connection.
            Assert.Single(output.Split('\n'), line => line == "Device found! (1/2)");
            string path = Path.Combine(home, "Desktop", "data.cdz");
            Assert.Contains("PATH: " + path + "\n", output);
            string[] readings = hm10.Split('\n').Where(line => line.StartsWith("notify ")).Select(line => line.Substring(7)).ToArray();
            // With 110 distinct readings, the exact file comparison below catches any reading that
            // is lost, repeated or out of order.
            Assert.Equal(110, readings.Distinct().Count());
            // Chunk(10) turns the 110 readings into 11 lines of ten comma-joined values, each
            // ending in a newline.
            string lines = string.Concat(readings.Chunk(10).Select(line => string.Join(",", line) + "\n"));
            Assert.Equal("<CDZ_header>\n0.3\nXXXX\nStirling?\n00/00/0000\nNone\n<CDZ_data>\n" + lines + "<CDZ_end>\n", File.ReadAllText(path));
        }

        [Fact]
        public void RxCharacteristicWithoutReadFlagIsNotSubscribedTo()
        {
            string output = run(hm10.Replace("CCA9E Read,Notify", "CCA9E Notify"), 3000).output;

            Assert.Contains("Checking 'Read' flag....", output);
            // The "Subscrib" prefix matches any form of the word.
            Assert.DoesNotContain("Subscrib", output);
        }
    }
}
