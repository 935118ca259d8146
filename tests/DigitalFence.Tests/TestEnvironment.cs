using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// Points Mono's registry (with its WOW64 alias) and event log at folders of this test run, and
    /// SystemRoot at the stand-in programs, before any test touches them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dftests-" + Process.GetCurrentProcess().Id);
        public static readonly string EventLogDir = Path.Combine(Root, "eventlog");
        public static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string WlanStateFile = Path.Combine(Root, "wlan.state");
        public static readonly string PowerRequestsFile = Path.Combine(Root, "powrprof.log");
        public static readonly string PowercfgStateFile = Path.Combine(Root, "powercfg.state");

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Environment.SetEnvironmentVariable("TMPDIR", Root);
            Environment.SetEnvironmentVariable("WLAN_STATE_FILE", WlanStateFile);
            Environment.SetEnvironmentVariable("POWRPROF_LOG", PowerRequestsFile);
            Environment.SetEnvironmentVariable("POWERCFG_STATE_FILE", PowercfgStateFile);
            // Programs started by a Windows path (with backslashes) find their libraries beside them here too
            Environment.SetEnvironmentVariable("MONO_PATH", OutputDir);
            string dir = OutputDir;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }

            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(dir, "stubs", "bin"));
            Process.Start("sh", "\"" + Path.Combine(dir, "stubs", "wow64-registry.sh") + "\"").WaitForExit();
        }

        public static void Init()
        {
        }

        /// <summary>
        /// Writes the WLAN adapter's state: one "SSID|profile|secured|auth|cipher|connected" line a
        /// network in range. No line at all removes the adapter.
        /// </summary>
        public static void SetWlan(params string[] networks)
        {
            Init();
            if (networks.Length == 0)
            {
                File.Delete(WlanStateFile);
                return;
            }

            File.WriteAllLines(WlanStateFile, networks);
        }

        /// <summary>
        /// The suspend and hibernate requests the powrprof stand-in has received so far.
        /// </summary>
        public static string[] PowerRequests()
        {
            Init();
            return File.Exists(PowerRequestsFile) ? File.ReadAllLines(PowerRequestsFile) : new string[0];
        }

        /// <summary>
        /// Waits until the condition holds, at most the given time.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Runs a program of the build the way a user starts it, and returns its exit code and output.
        /// </summary>
        public static int Run(string exe, string args, out string output, string registryPath = null)
        {
            Init();
            ProcessStartInfo info = new ProcessStartInfo(exe.StartsWith("mono") ? exe : "mono", (exe.StartsWith("mono") ? "" : "\"" + Path.Combine(OutputDir, exe) + "\" ") + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = OutputDir
            };
            if (registryPath != null)
            {
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            }

            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
