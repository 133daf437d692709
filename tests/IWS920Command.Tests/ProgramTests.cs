/*
 * Runs the built program as a child process and checks its printed output and exit code. Start
 * launches any executable with all three standard streams redirected, and StartProgram runs
 * iws920dsp.dll from the test output folder through dotnet. LastLineOnDevice starts a Python
 * script from the nearest "stubs" folder up the tree and reads the port name it prints. It runs
 * the program on that port, waits for the script to end, then sends a newline and collects the
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IWS920Command.Tests
{
    public class ProgramTests
    {
        static Process Start(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        static Process StartProgram(params string[] args) =>
            Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "iws920dsp.dll"), .. args]);

        /// <summary>Runs the program on the stand-in board for the given seconds, then presses Enter; returns its last line.</summary>
        static string LastLineOnDevice(int heartRate, int seconds, params string[] options)
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            using Process device = Start("python3", Path.Combine(root, "stubs", "iws920_device.py"), heartRate.ToString(), seconds.ToString());
            // The script's first output line is the port name, appended after any options as
            // "/port <name>".
            string port = device.StandardOutput.ReadLine();
            using Process program = StartProgram([.. options, "/port", port]);
            // Allows ten seconds beyond the run time, so a 10-second run waits at most 20000 ms
            // before the assertion fails.
            Assert.True(device.WaitForExit((seconds + 10) * 1000));
            Thread.Sleep(500);
            // The program must exit on this newline, because the WaitForExit below has no timeout.
            program.StandardInput.WriteLine();
            // Trim drops the trailing newline, so the last split element is the final printed line
            // rather than an empty string.
            string[] lines = program.StandardOutput.ReadToEnd().Trim().Split('\n');
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
            return lines[^1];
        }

        [Fact]
        public void UsagePrintsVersionAndUsage()
        {
            using Process program = StartProgram("/?");
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
            Assert.Matches(@"^iws920dsp version \d+\.\d+ build \d+\nCopyright .+\nhttp://vendor-a.example/ http://vendor-b.example/\nUsage: iws920dsp /port \[PortName\]\n$", output);
        }

        [Fact]
        public void MonitoringReachesTheSteadyHeartRate()
        {
            // The steady line must have six tab-separated fields, with the second echoing the rate
            // the script was given.
            string[] fields = LastLineOnDevice(96, 10).Split('\t');
            Assert.Equal(6, fields.Length);
            Assert.Equal("96", fields[1]);
            Assert.Equal("0", fields[2]);
        }

        [Fact]
        public void RawModeSettlesToTheDcLevels()
        {
            // double.Parse uses the current culture, and any field that is not a number throws and
            // fails the test.
            double[] values = Array.ConvertAll(LastLineOnDevice(0, 2, "/raw").Split('\t'), double.Parse);
            Assert.Equal(1000 / 2048.0 + 0.1, values[0], 0.02);
            Assert.Equal(1200 / 2048.0, values[1], 0.02);
            Assert.InRange(values[2], -0.05, 0.05);
            Assert.InRange(values[3], -0.05, 0.05);
        }

        [Theory]
        [InlineData(255, "/port must be set. Use /? for usage.")]
        [InlineData(255, "PortName is not specified.", "/port")]
        [InlineData(255, "Invalid port", "/port", "")]
        [InlineData(0, "Unknown option: /bogus", "/bogus")]
        [InlineData(255, "Cannot start to recieve: ", "/port", "/nonexistent/tty")]
        public void ErrorsArePrinted(int exitCode, string message, params string[] args)
        {
            using Process program = StartProgram(args);
            string error = program.StandardError.ReadToEnd();
            program.WaitForExit();
            // StartsWith checks only a prefix, so the last case passes whatever text follows the
            // colon.
            Assert.StartsWith(message, error);
            Assert.Equal(exitCode, program.ExitCode);
        }
    }
}
