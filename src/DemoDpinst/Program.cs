/*
 * Reads a saved driver-install result from an XML file beside the executable and turns it into the
 * process exit code and log entries, but only when a quiet switch is on the command line.
 * ParseCommandLine records the switch. Main then loads the configuration, picks the iteration
 * named by the stored counter and packs its counts and state into one int with GenerateExitCode.
 * It writes the matching messages through WriteToLog, then advances the counter and saves the file
 * before exiting, so each run reports the next stored iteration. Every failure path exits with
 * int.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Torritix.CommandUpdate.Utilities;
using System.Text.RegularExpressions;

namespace DemoDpinst
{
    class Program
    {
        /// <summary>
        /// Key stored in _cliOptions when the quiet switch is seen; only its presence is checked,
        /// and the stored value stays empty.
        /// </summary>
        const string OPTION_INSTALL = "Silent";
        /// <summary>
        /// Unanchored and used case-insensitively, so any argument containing "/q" or "-q" matches,
        /// including "-Q", "/quiet" or "x-q".
        /// </summary>
        const string REGEX_INSTALL = @"(?:/|-){1}q";
        /// <summary>
        /// Exit code for a missing configuration file, an empty iteration list or any exception;
        /// its bit pattern has only the highest bit set.
        /// </summary>
        const int EXITCODE_FAILED = int.MinValue;
        static Dictionary<string, string> _cliOptions = new Dictionary<string, string>();
        const string DEMO_DPCFG_FILENAME = "DemoConfig.xml";
        static int _exitCode = 0;
        

        /// <summary>
        /// Byte positions inside the four-byte exit code built by GenerateExitCode; DataSize is the
        /// array length, not a position.
        /// </summary>
        public static class DPInstReturnCodes
        { 
           public static readonly int DriverPkgInstalled                = 0;
           public static readonly int DriverPkgsCopied                  = 1;
           public static readonly int DriverPkgFailed                   = 2;
           public static readonly int DriverPkgFailedInstallOrRestart   = 3;
           public static readonly int DataSize                          = 4;
        }
        
        /// <summary>
        /// Values compared with DriverInstallResult.DriverInstallState in Main: 0x80 selects the
        /// failure branch, 0x40 and 0xC0 both select the restart branch, and any other value falls
        /// to the generic branch.
        /// </summary>
        public enum FailedOrRestart : byte
        { 
           DriverPkgSucceeded         = 0x00,
           DriverPkgFailedToInstall   = 0x80,
           SystemRestartRequired1     = 0x40,
           SystemRestartRequired2     = 0xC0
        }
        
        [STAThread]
        public static void Main(string[] args)
        {
            // Makes threads in this application domain carry a WindowsPrincipal for the current
            // Windows account.
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
            string windowsfolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string dpInstLog = Path.Combine(windowsfolder, "DPINST.LOG");
            try
            {
                ParseCommandLine(args);
                // Without the quiet switch Main falls through, and the process ends normally with
                // exit code 0 and nothing logged.
                if (_cliOptions.ContainsKey(OPTION_INSTALL))
                {
                    // The configuration is looked up only in the executable's own directory, not
                    // in the working directory.
                    string installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string[] config = Directory.GetFiles(installPath, DEMO_DPCFG_FILENAME, SearchOption.TopDirectoryOnly);
                    if (config.Length > 0)
                    {
                        string path = config[0];
                        DriverInstallConfigXML updateState = XmlSerialized.LoadFromFile<DriverInstallConfigXML>(path);
                        // The LastIteration setter clamps it to zero or more, so it can never be a
                        // negative index.
                        int iteration = updateState.State.LastIteration;
                        IterationInfo iter = null;
                        if (updateState.Iterations.Iteration.Count > 0)
                        {
                            // An index past the end reuses the last iteration: with 3 iterations
                            // and LastIteration 5, index 2 is reported and the counter is still
                            // saved as 6.
                            if (updateState.Iterations.Iteration.Count > iteration)
                            {
                                iter = updateState.Iterations.Iteration[iteration];
                            }
                            else
                            {
                                iter = updateState.Iterations.Iteration.Last();
                            }
                            // Computed before logging so the same code appears in the log messages
                            // and in Environment.Exit.
                            _exitCode = GenerateExitCode(iter.DriversInstallResult);

                            // Only an exact 0x80 reaches this branch; each count line below is
                            // written only when that count is above zero.
                            if (iter.DriversInstallResult.DriverInstallState == (byte)FailedOrRestart.DriverPkgFailedToInstall)
                            {
                                //Some drivers could not be installed.
                                WriteToLog(dpInstLog, string.Format("DDPI1: Some drivers could not be installed. Exit Code:{0}", _exitCode));
                                if (iter.DriversInstallResult.FailedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI2: Number of packages Failed to install: {0}", iter.DriversInstallResult.FailedPackages));
                                }
                                if (iter.DriversInstallResult.CopiedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI3: Number of packages copied but not installed: {0}", iter.DriversInstallResult.CopiedPackages));
                                }
                                if (iter.DriversInstallResult.InstalledPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI4: Number of packages installed: {0}", iter.DriversInstallResult.InstalledPackages));
                                }
                            }
                            else if (iter.DriversInstallResult.DriverInstallState == (byte)FailedOrRestart.SystemRestartRequired1 ||
                                    iter.DriversInstallResult.DriverInstallState == (byte)FailedOrRestart.SystemRestartRequired2)
                            {
                                // A system restart is required to complete installation of some drivers.
                                WriteToLog(dpInstLog, string.Format("DDPI5: A computer restart is required to complete the installation. Exit Code:{0}", _exitCode));
                                if (iter.DriversInstallResult.FailedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI6: Number of packages Failed to install: {0}", iter.DriversInstallResult.FailedPackages));
                                }
                                if (iter.DriversInstallResult.CopiedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI7: Number of packages copied but not installed: {0}", iter.DriversInstallResult.CopiedPackages));
                                }
                                if (iter.DriversInstallResult.InstalledPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI8: Number of packages installed: {0}", iter.DriversInstallResult.InstalledPackages));
                                }
                            }
                            else
                            {
                                // Covers state 0 and every value not listed in FailedOrRestart.
                                WriteToLog(dpInstLog, string.Format("DDPI9: Exit Code:{0}", _exitCode));
                                if (iter.DriversInstallResult.FailedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI10: Number of packages Failed to install: {0}", iter.DriversInstallResult.FailedPackages));
                                }
                                if (iter.DriversInstallResult.CopiedPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI11: Number of packages copied but not installed: {0}", iter.DriversInstallResult.CopiedPackages));
                                }
                                if (iter.DriversInstallResult.InstalledPackages > 0)
                                {
                                    WriteToLog(dpInstLog, string.Format("DDPI12: Number of packages installed: {0}", iter.DriversInstallResult.InstalledPackages));
                                }
                            }

                            // Advancing and saving before exit makes the next run report the
                            // following iteration; if saving throws, the catch below exits with
                            // EXITCODE_FAILED instead.
                            updateState.State.LastIteration += 1;
                            updateState.SaveToFile(path);
                            Environment.Exit(_exitCode);
                        }
                        else
                        {
                            WriteToLog(dpInstLog, "DDPI14: Configuration data empty");
                            Environment.Exit(EXITCODE_FAILED);
                        }
                    }
                    else
                    {
                        WriteToLog(dpInstLog, string.Format("DDPI13: {0} not found", DEMO_DPCFG_FILENAME));
                        Environment.Exit(EXITCODE_FAILED);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("DDPI15: Fatal error {0}, {1} ", EXITCODE_FAILED , ex.Message));
                WriteToLog(dpInstLog, string.Format("DDPI16: Fatal error {0}, {1} ", EXITCODE_FAILED, ex.Message));
                Environment.Exit(EXITCODE_FAILED);
            }            
        }


        private static void ParseCommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Repeated switches overwrite the same key, so duplicates have no extra effect.
                if (MatchOption(args[i], REGEX_INSTALL))
                {
                    _cliOptions[OPTION_INSTALL] = string.Empty;
                    
                }
            }
        }

        /// <summary>
        /// Matches the pattern anywhere in the argument text, ignoring case.
        /// </summary>
        private static bool MatchOption(string argText, string regexOption)
        {
            return Regex.IsMatch(argText, regexOption, RegexOptions.IgnoreCase | 
                                                       RegexOptions.Compiled |
                                                       RegexOptions.Singleline);
        }

        /// <summary>
        /// Appends one timestamped entry, creating the file if needed; any failure is only echoed
        /// to the console, so logging never stops the run.
        /// </summary>
        private static void WriteToLog(string logFilePath, string message)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(logFilePath))
                {
                    // The leading "\n" together with WriteLine leaves a blank line before each
                    // entry.
                    sw.WriteLine("\nINFO: {0} {1} {2}", 
                                    DateTime.Now.ToShortDateString(),
                                    DateTime.Now.ToShortTimeString(),
                                    message);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("DDPI17: Error {0}", ex.Message));
            }
        }

        /// <summary>
        /// Packs the four byte fields into one int through a byte array. BitConverter follows
        /// machine byte order; on little-endian Windows the installed count is the lowest byte and
        /// the state the highest. Example: installed 2, copied 1, failed 0 and state 0x40 give
        /// 0x40000102, which is 1073742082. A state of 0x80 sets the sign bit, so failure codes are
        /// negative.
        /// </summary>
        private static int GenerateExitCode(DriverInstallResult result)
        {
            byte[] temp = new byte[DPInstReturnCodes.DataSize];
            temp[DPInstReturnCodes.DriverPkgInstalled] = result.InstalledPackages;
            temp[DPInstReturnCodes.DriverPkgsCopied] = result.CopiedPackages;
            temp[DPInstReturnCodes.DriverPkgFailed] = result.FailedPackages;
            temp[DPInstReturnCodes.DriverPkgFailedInstallOrRestart] = result.DriverInstallState;
            return BitConverter.ToInt32(temp, 0);
        }
    }
}
