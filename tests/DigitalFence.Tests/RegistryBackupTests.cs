using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// DFRegBackup run as a user runs it, on settings written through ConfigurationProvider.
    /// </summary>
    public class RegistryBackupTests
    {
        /// <summary>
        /// Mono writes a changed key to disk about 3 s later; another process sees it from then on.
        /// </summary>
        internal const int REGISTRY_FLUSH_MS = 4000;

        /// <summary>
        /// DFRegBackup writes and reads this file.
        /// </summary>
        private static readonly string BackupFile = Path.Combine(TestEnvironment.Root, "DigitalFenceBackup.reg");

        /// <summary>
        /// The service's own settings, which IntegrityMonitor watches and DFRegBackup backs up.
        /// </summary>
        internal static ConfigurationProvider ServiceSettings()
        {
            TestEnvironment.Init();
            return new ConfigurationProvider(new RegistryConfigurationSource("Intel", "Digital Fence"));
        }

        private static void ChangeSettings(ConfigurationProvider provider, int sleepSeconds, string ssid, string subnet)
        {
            provider.SetSleepDurationSeconds(sleepSeconds);
            provider.SetWorkWirelessNetworks(new List<WirelessData>
            {
                new WirelessData(ssid, ssid + " profile", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP)
            });
            provider.SetIPSubnetsList(true, new List<Subnet> { new Subnet(IPAddress.Parse(subnet), IPAddress.Parse("255.255.255.0")) });
            // Gives DFRegBackup, as another process, time to see the writes on disk.
            Thread.Sleep(REGISTRY_FLUSH_MS);
        }

        [Fact]
        public void BackupThenRestoreBringsBackTheSettings()
        {
            ConfigurationProvider provider = ServiceSettings();
            ChangeSettings(provider, 600, "Office", "10.1.2.0");

            string output;
            Assert.Equal(0, TestEnvironment.Run("DFRegBackup.exe", "B", out output));
            Assert.Equal("Backed up configuration on " + BackupFile, output.Trim());
            string[] backup = File.ReadAllLines(BackupFile);
            // 600 seconds is written as dword 0x258.
            Assert.Contains("\"S3SleepDurationSeconds\"=dword:00000258", backup);

            ChangeSettings(provider, 60, "Elsewhere", "192.168.7.0");
            Assert.Equal(0, TestEnvironment.Run("DFRegBackup.exe", "R", out output));
            Assert.Equal("Restored configuration from " + BackupFile, output.Trim());
            // A restore deletes the backup file.
            Assert.False(File.Exists(BackupFile));

            // This process still holds the keys it wrote; a new backup reads what is on disk now.
            Assert.Equal(0, TestEnvironment.Run("DFRegBackup.exe", "B", out output));
            ConfigurationProviderTests.AssertSameItems(backup, File.ReadAllLines(BackupFile));
        }

        [Fact]
        public void RestoreRefusesABackupOlderThanTwoMinutes()
        {
            ServiceSettings().SetPeriodicWakeEnabled(true);
            Thread.Sleep(REGISTRY_FLUSH_MS);
            string output;
            Assert.Equal(0, TestEnvironment.Run("DFRegBackup.exe", "B", out output));
            // Three minutes is past the two-minute limit. The restore still exits 0 and still
            // deletes the file.
            File.SetLastWriteTime(BackupFile, DateTime.Now.AddMinutes(-3));

            Assert.Equal(0, TestEnvironment.Run("DFRegBackup.exe", "R", out output));
            Assert.Equal("Restored rejected, see logs", output.Trim());
            Assert.False(File.Exists(BackupFile));
        }

        [Fact]
        public void AnyOtherArgumentIsAnError()
        {
            string output;
            // An empty argument and an unknown one both exit with 255.
            Assert.Equal(255, TestEnvironment.Run("DFRegBackup.exe", "", out output));
            Assert.Equal("Error: only B (Backup) or R (Restore) is supported", output.Trim());
            Assert.Equal(255, TestEnvironment.Run("DFRegBackup.exe", "X", out output));
            Assert.Equal("Error: only B (Backup) or R (Restore) is supported", output.Trim());
        }
    }
}
