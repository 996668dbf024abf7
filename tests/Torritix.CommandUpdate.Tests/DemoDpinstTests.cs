/*
 * Integration tests that write a DemoConfig.xml beside a fresh copy of DemoDpinst.exe and run it
 * as a child process. They check the low byte of its exit code, the DDPI lines it logs and the
 * config it leaves behind. The constructor builds the folder, Run starts the program in it,
 * TakeLog reads and clears the log between runs, and Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torritix.CommandUpdate.Utilities;
using Xunit;
using static Torritix.CommandUpdate.Tests.DriverInstallConfigXMLTests;

namespace Torritix.CommandUpdate.Tests
{
    /// <summary>
    /// Runs a copy of the real DemoDpinst.exe in a temporary folder that is also its working
    /// folder, so under Mono (empty Windows folder) DPINST.LOG lands there too.
    /// </summary>
    public class DemoDpinstTests : IDisposable
    {
        /// <summary>
        /// A new random folder for each instance of the class, which xUnit creates per test, so
        /// tests do not share configs or logs.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string ConfigPath { get { return Path.Combine(_folder, "DemoConfig.xml"); } }
        string LogPath { get { return Path.Combine(_folder, "DPINST.LOG"); } }

        public DemoDpinstTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (string file in new[] { "DemoDpinst.exe", "Torritix.CommandUpdate.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Returns the exit code's low byte, all that the shell sees under Mono.
        /// </summary>
        int Run(string arg)
        {
            string exe = Path.Combine(_folder, "DemoDpinst.exe");
            // Under Mono the executable is started through the mono launcher, with its quoted path
            // as the first argument; elsewhere it is run directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arg);
            start.WorkingDirectory = _folder;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Masking keeps only the lowest byte: 0x80020103 gives 0x03 and 0x40000002 gives
                // 0x02, as the tests below expect.
                return process.ExitCode & 0xFF;
            }
        }

        /// <summary>
        /// The DDPI messages logged since the last call, without their date and time.
        /// </summary>
        string[] TakeLog()
        {
            if (!File.Exists(LogPath))
            {
                return new string[0];
            }
            string[] lines = File.ReadAllLines(LogPath).Where(l => l.Contains("DDPI"))
                                 .Select(l => l.Substring(l.IndexOf("DDPI"))).ToArray();
            // Deleting the log after reading it makes the next call return only lines written by
            // later runs; with no log yet, the result is empty.
            File.Delete(LogPath);
            return lines;
        }

        [Fact]
        public void QuietRunsPlayBackEachIterationThenReplayTheLast()
        {
            DriverInstallConfigXML config = new DriverInstallConfigXML();
            config.SetIterationResult(Result(0x80, 2, 1, 3));
            config.SetIterationResult(Result(0x40, 0, 0, 2));
            config.SaveToFile(ConfigPath);

            Assert.Equal(0x03, Run("/q"));
            // The unchecked cast turns 0x80020103, which is above int.MaxValue, into the negative
            // int that the log prints; as a constant conversion it would not compile without
            // unchecked.
            Assert.Equal(new[] {
                "DDPI1: Some drivers could not be installed. Exit Code:" + unchecked((int)0x80020103),
                "DDPI2: Number of packages Failed to install: 2",
                "DDPI3: Number of packages copied but not installed: 1",
                "DDPI4: Number of packages installed: 3" }, TakeLog());
            // Runs two and three both replay the second and last iteration, while LastIteration
            // keeps counting up to 3.
            for (int run = 2; run <= 3; run++)
            {
                Assert.Equal(0x02, Run("/q"));
                Assert.Equal(new[] {
                    "DDPI5: A computer restart is required to complete the installation. Exit Code:" + 0x40000002,
                    "DDPI8: Number of packages installed: 2" }, TakeLog());
            }
            Assert.Equal(3, XmlSerialized.LoadFromFile<DriverInstallConfigXML>(ConfigPath).State.LastIteration);
        }

        [Fact]
        public void ErrorPathsAreLoggedAndARunWithoutQuietDoesNothing()
        {
            Run("/q");
            Assert.Equal(new[] { "DDPI13: DemoConfig.xml not found" }, TakeLog());

            new DriverInstallConfigXML().SaveToFile(ConfigPath);
            // An upper-case switch with a dash prefix is accepted as the quiet switch too.
            Run("-Q");
            Assert.Equal(new[] { "DDPI14: Configuration data empty" }, TakeLog());

            File.WriteAllText(ConfigPath, "<DriverInstallConfiguration><Iterations>");
            Run("/q");
            // A truncated config makes the run log a fatal error with code int.MinValue, followed
            // by text that is not checked.
            Assert.StartsWith("DDPI16: Fatal error " + int.MinValue + ", ", TakeLog().Single());

            DriverInstallConfigXML config = new DriverInstallConfigXML();
            config.SetIterationResult(Result(0, 0, 0, 1));
            config.SaveToFile(ConfigPath);
            byte[] saved = File.ReadAllBytes(ConfigPath);
            // Without the quiet switch the run exits with 0, logs nothing and leaves the config
            // byte-for-byte unchanged.
            Assert.Equal(0, Run("install"));
            Assert.Empty(TakeLog());
            Assert.Equal(saved, File.ReadAllBytes(ConfigPath));
        }
    }
}
