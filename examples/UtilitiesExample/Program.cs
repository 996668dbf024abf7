/*
 * Turns each command-line iteration into a driver-install result, saves the configuration to the
 * given path, loads it back and prints its XML. It then exercises the registry wrapper on the
 * given key. It writes a string value through a single path whose last segment is the value name,
 * and a DWord through a key plus a name. It reads both back with their types, lists the values and
 * the parent's subkeys, then deletes the value and the whole key, printing whether the key exists.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Torritix.CommandUpdate.Utilities;

namespace UtilitiesExample
{
    /// <summary>
    /// Usage: UtilitiesExample.exe configPath registryKeyPath state,failed,copied,installed [...]
    /// Writes a DemoConfig-style file from the iterations, then stores and reads back values under
    /// the registry key and removes it again.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: UtilitiesExample.exe configPath registryKeyPath state,failed,copied,installed [...]");
                return;
            }
            string configPath = args[0];
            string keyPath = args[1];

            DriverInstallConfigXML config = new DriverInstallConfigXML();
            foreach (string iteration in args.Skip(2))
            {
                // Each argument must hold at least four comma-separated numbers from 0 to 255,
                // such as "128,2,1,3". byte.Parse throws on larger values or non-numbers, fewer
                // parts fail at the indexing below, and extra parts are ignored.
                byte[] parts = iteration.Split(',').Select(byte.Parse).ToArray();
                DriverInstallResult result = new DriverInstallResult();
                result.DriverInstallState = parts[0];
                result.FailedPackages = parts[1];
                result.CopiedPackages = parts[2];
                result.InstalledPackages = parts[3];
                config.SetIterationResult(result);
            }
            config.SaveToFile(configPath);
            DriverInstallConfigXML loaded = XmlSerialized.LoadFromFile<DriverInstallConfigXML>(configPath);
            Console.WriteLine(loaded.ToXml());

            SystemRegistry registry = new SystemRegistry(RegistryView.Default);
            // Parent of the key, whose subkeys are listed below: "HKCU\Software\Demo\" trims to
            // "HKCU\Software\Demo" and is cut at the last backslash to "HKCU\Software". A path
            // without any backslash makes Substring throw.
            string parentPath = keyPath.Substring(0, keyPath.TrimEnd('\\').LastIndexOf('\\'));
            registry.SetRegValue(keyPath + @"\ConfigPath", configPath);
            registry.SetRegValue(keyPath, "IterationCount", loaded.Iterations.Iteration.Count, RegistryValueKind.DWord);
            Console.WriteLine("ConfigPath = {0} ({1})", registry.GetRegValue(keyPath + @"\ConfigPath"),
                              registry.GetRegValueType(keyPath + @"\ConfigPath"));
            Console.WriteLine("IterationCount = {0} ({1})", registry.GetRegValue(keyPath, "IterationCount", 0),
                              registry.GetRegValueType(keyPath, "IterationCount"));
            Console.WriteLine("Values: {0}", string.Join(", ", registry.GetRegKeyValues(keyPath)));
            Console.WriteLine("Subkeys of {0}: {1}", parentPath, string.Join(", ", registry.GetRegSubKeys(parentPath)));
            Console.WriteLine("RegKeyExists = {0}", registry.RegKeyExists(keyPath));
            registry.DeleteRegValue(keyPath + @"\ConfigPath");
            Console.WriteLine("Values after deleting ConfigPath: {0}", string.Join(", ", registry.GetRegKeyValues(keyPath)));
            registry.DeleteRegKey(keyPath);
            Console.WriteLine("RegKeyExists after deleting the key = {0}", registry.RegKeyExists(keyPath));
        }
    }
}
