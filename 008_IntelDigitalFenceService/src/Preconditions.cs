/*
 * Runs as an installer custom action that checks and prepares the machine around install, rollback
 * and uninstall. Install first requires a usable suspend state (unless the platform reports
 * connected standby) and the drive check that Drive reports, throwing InstallException to abort
 * otherwise. It then writes default settings to a registry-backed configuration, runs an external
 * backup tool, enables hibernation and wake timers, and reinstalls a monitor driver through
 * devcon. Rollback only removes the driver, while Uninstall kills the UI processes, removes the
 * driver, runs the backup tool in restore mode and clears the stored settings. Driver steps are
 * skipped on connected-standby platforms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Windows.Forms;
using Intel.DigitalFence;

namespace Intel.DigitalFenceService
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling discover this class and call its Install, Commit,
    /// Rollback and Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class Preconditions : Installer
    {
        #region Members
        /// <summary>
        /// Together with PRODUCT_NAME this keys the registry configuration source, and Install and
        /// Uninstall must use the same pair so that ClearAll removes what AddInitialSettings wrote.
        /// </summary>
        private const string COMPANY_NAME = "Intel";
        private const string PRODUCT_NAME = "Digital Fence";
        /// <summary>
        /// Resolved against this assembly's directory and run with "B" to back up or "R" to
        /// restore.
        /// </summary>
        private const string BACKUP_COMMAND = "DFRegBackup.exe";

        /// <summary>
        /// Instance used for the state-changing calls (hibernate, wake timers); the read-only
        /// checks go through static Power members.
        /// </summary>
        private Power power;

        private IContainer components;

        /// <summary>
        /// Chosen by InstallDriver or UnInstallDriver and mapped to a devcon verb by
        /// GetInstallAction.
        /// </summary>
        private enum SetupAction
        {
            Install,
            Remove
        }
        #endregion

        #region Installation & Rollback
        public Preconditions()
        {
            InitializeComponent();

            power = new Power();
        }

        /// <summary>
        /// Compare the expected version against the actual version.
        /// If the method return TRUE, the actual version equals or higher.
        /// If the method return FALSE, the actual version is lower.
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="actual"></param>
        /// <returns></returns>
        private bool IsVersionEqualOrHigher(string expected, string actual)
        {
            // Compares dot-separated parts left to right, and the first part that differs decides.
            // For example expected "1.2" and actual "1.10" gives 10 > 2, so true. Expected "1.2.3"
            // and actual "1.2" runs out of actual parts, so false. A non-numeric actual part gives
            // false, and a non-numeric expected part throws from int.Parse.
            var expectedArray = expected.Split(new[] { '.' });
            var actualArray = actual.Split(new[] { '.' });
            for (int idx = 0; idx < expectedArray.Length; idx++)
            {
                if (idx >= actualArray.Length)
                {
                    return false;
                }

                int actualVersion;
                bool canParseToInt = int.TryParse(actualArray[idx], out actualVersion);

                if (canParseToInt == false)
                {
                    return false;
                }

                int result = actualVersion.CompareTo(int.Parse(expectedArray[idx]));

                if (result < 0)
                {
                    return false;
                }

                if (result > 0)
                {
                    return true;
                }
            }

            // Every expected part matched, so equal versions, or an actual version with extra
            // trailing parts, count as equal or higher.
            return true;
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        #region Install
        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Both checks run before anything is written, so a failing machine aborts the install
            // with no settings, backup or driver changes.
            VerifySuspendStateEnabled();
            CheckValidDrive();

            AddInitialSettings();
            
            // Backup failures are swallowed; BackUpRestoreReg rethrows any execution error as a
            // plain Exception, which lands here.
            try
            {
              BackupReg();
            }
            catch (Exception)
            {
              // Don't break installation in case the backup didn't succeed
            }
                       
            // Hibernation failure is only logged, whereas a wake-timer failure throws and aborts
            // the install.
            EnableHibernation();
            EnableWaitTimers();
            // Removing first clears any driver left by an earlier install before adding it again;
            // both calls do nothing on connected-standby platforms.
            UnInstallDriver();
            InstallDriver();
        }

        private void VerifySuspendStateEnabled()
        {
            // Connected-standby platforms skip the suspend check and only log an information
            // event.
            if (!Power.IsConnectedStandbyPlatform())
            {
                if (!Power.IsSuspendStateEnabled())
                {
                    string errorMessage = Properties.Resources.SuspendDisabled;
                    // The InstallException carries the resource message and stops the install.
                    throw new InstallException(errorMessage);
                }
            }
            else
            {
                Logger.WriteInformationToEventViewer(Properties.Resources.ConnectedStandbyDetected);
            }
        }

        private void EnableHibernation()
        {
            // Hibernation is only enabled when it is currently off, and that state is logged first
            // so the event log shows why a change was made.
            if (!Power.IsHibernateStateEnabled())
            {
                Logger.WriteInformationToEventViewer(Properties.Resources.HibernationDisabled);
                try
                {
                    power.EnableHibernateState();
                }
                catch (Exception)
                {
                    Logger.WriteErrorToEventViewer(Properties.Resources.HibernationCantActivate);
                }
            }
        }

        private void CheckValidDrive()
        {
            // Returns quietly when the drive qualifies; any other drive aborts the install.
            if (Drive.IsIntelProSSD)
            {
                return;
            }

            throw new InstallException(Properties.Resources.SSDNotDetected);
        }

        private bool InSilentMode()
        {
            // Int32.Parse throws when the UILevel parameter is missing or not numeric.
            string uiLevelString = this.Context.Parameters["UILevel"];
            int uiLevel = Int32.Parse(uiLevelString);
            // UI levels of 3 or below count as silent, so no message box is shown.
            if (uiLevel <= 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parents the message box to the msiexec window whose title equals the prodName parameter;
        /// if none matches, the handle stays zero and the box has no owner.
        /// </summary>
        private void ShowMessage(string message, MessageBoxIcon iconType)
        {
            if (InSilentMode())
            {
                return;
            }

            IntPtr windowHandle = IntPtr.Zero;
            string title = this.Context.Parameters["prodName"];
            foreach (var process in Process.GetProcessesByName("msiexec"))
            {
                if (process.MainWindowTitle == title)
                {
                    windowHandle = process.MainWindowHandle;
                    break;
                }
            }

            // Create an IWin32Window object.
            NativeWindow win32Win = new NativeWindow();

            win32Win.AssignHandle(windowHandle);
            try
            {
                DialogResult result = MessageBox.Show(win32Win, message, title, MessageBoxButtons.OK, iconType);
            }
            finally
            {
                // Releasing in finally detaches the borrowed window handle even when
                // MessageBox.Show throws.
                win32Win.ReleaseHandle();
            }
        }

        /// <summary>
        /// Shares one timeout budget between stopping and starting. For example, with 30000 ms and
        /// a stop that takes 12000 ms, the start gets 18000 ms.
        /// </summary>
        public void RestartService(string serviceName, int timeoutMilliseconds)
        {
            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    int millisec1 = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    
                    // A service in any state other than Running skips the stop, and only a Stopped
                    // service is started afterwards.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    
                    // count the rest of the timeout
                    int millisec2 = Environment.TickCount;
                    // TickCount differences give the time already spent on the stop, which is
                    // subtracted from the original budget.
                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                catch (Exception)
                {
                    //Service installation possibly not completed,
                    //Fail silently and ignore this.
                }
            }
        }

        /// <summary>
        /// Writes default settings through a ConfigurationProvider over the registry source;
        /// Uninstall later wipes the same source with ClearAll.
        /// </summary>
        private void AddInitialSettings()
        {
            IConfigurationSource confSource = new RegistryConfigurationSource(COMPANY_NAME, PRODUCT_NAME);
            ConfigurationProvider confProvider = new ConfigurationProvider(confSource);

            // Periodic wake is turned on with a 900-second sleep duration set below.
            confProvider.SetPeriodicWakeEnabled(true, false);

            //setting periodic sleep duration on 900sec/15minutes
            confProvider.SetSleepDurationSeconds(900, false);

            // Network rules start permissive at the zone level, while the DNS, domain-suffix and
            // subnet checks start off.
            confProvider.SetOnlySecureNetworksAllowed(true, false);
            confProvider.SetWiredNetworkAllowed(true, false);
            confProvider.SetDomainControllerEnabled(true, false);
            confProvider.SetHomeZoneDetectionEnabled(true, false);
            confProvider.SetWorkZoneDetectionEnabled(true, false);

            confProvider.SetIsCheckDNSServersEnabled(false, false);
            confProvider.SetIsCheckDomainSuffixEnabled(false, false);
            confProvider.SetIsCheckIPSubnetsEnabled(false, false);

            // Enum values are stored as ints, so the provider receives numeric algorithm IDs, not
            // names.
            List<int> allowedAuthAlgorithms = new List<int>
         {
             (int) Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2,
             (int) Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK
         };
            confProvider.SetAllowedAuthenticationAlgorithms(allowedAuthAlgorithms);

            List<int> allowedCipherAlgorithms = new List<int>
         {
             (int) Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_TKIP,
             (int) Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP
         };
            confProvider.SetAllowedCipherAlgorithms(allowedCipherAlgorithms);

            // An empty list is written explicitly rather than leaving the value unset.
            confProvider.SetCustomActionLibrariesPath(new List<string>());
        }

        /// <summary>
        /// Conditional("DEBUG") removes every call to this method from builds where DEBUG is not
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void AddIntelITInitialSettings()
        {
            // Each entry pairs a network name and a description with a flag and the required WPA2
            // authentication and CCMP cipher.
            WirelessData intelOffice = new WirelessData(
                 "TSNOfficeWLAN",
                 "On Connect v2.1",
                 true,
                 Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2,
                 Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP);

            WirelessData primaryWLANVoiceData = new WirelessData(
                "RSN2OfficeWLAN",
                "Primary WLAN Voice-Data v2",
                true,
                Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2,
                Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP);

            List<WirelessData> wirelessNetworksList = new List<WirelessData>();
            wirelessNetworksList.Add(intelOffice);
            wirelessNetworksList.Add(primaryWLANVoiceData);

            IConfigurationSource confSource = new RegistryConfigurationSource(COMPANY_NAME, PRODUCT_NAME);
            ConfigurationProvider confProvider = new ConfigurationProvider(confSource);

            // Writes through a provider over the same company and product registry source that
            // AddInitialSettings uses.
            confProvider.SetWorkWirelessNetworks(wirelessNetworksList);

            List<string> SSIDBlackList = new List<string>
            {
                "linksys",
                "NETGEAR",
                "dlink",
                "default",
                "hpsetup",
                "wireless"
            };

            confProvider.SetSSIDBlacklist(SSIDBlackList);

            List<string> domainNamesList = new List<string> { "amr.corp.example" };

            confProvider.SetDomainSuffixList(domainNamesList);

            List<string> dnsServersList = new List<string>
            {
               "10.248.2.1", 
               "10.3.86.116", 
               "10.19.1.4"
            };

            confProvider.SetDNSServersList(dnsServersList);

            // Each subnet is a network address plus mask, both parsed with IPAddress.Parse, which
            // throws on malformed text.
            List<Subnet> subnetsList = new List<Subnet>
            {
                new Subnet(
                    IPAddress.Parse("10.218.76.0"),
                    IPAddress.Parse("255.255.252.0"))
            };
            confProvider.SetIPSubnetsList(false, subnetsList);
        }
        #endregion

        #region Commit
        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }
        #endregion

        #region Rollback
        [SecurityPermission(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            // Only the driver is removed; registry settings and the backup made during Install are
            // left as they are.
            base.Rollback(savedState);

            UnInstallDriver();
        }
        #endregion

        #region Uninstall
        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            try
            {
                // UI processes are killed before the driver goes away, and a failure to kill them
                // aborts the uninstall with InstallException.
                foreach (var process in Process.GetProcessesByName("DigitalFenceUI"))
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                throw new InstallException(Properties.Resources.CantCloseUI);
            }

            UnInstallDriver();
      
            try
            {
              // The restore runs before ClearAll, and its failure is swallowed so removal
              // continues.
              restoreReg();
            }
            catch (Exception)
            {
              // Don't break un-installation in case the restore didn't succeed
            }
      
            IConfigurationSource confSource = new RegistryConfigurationSource(COMPANY_NAME, PRODUCT_NAME);
            // Deletes all stored settings under the company and product key as the last uninstall
            // step.
            confSource.ClearAll();
        }
        #endregion

        #region Wake Timer

        /// <summary>
        /// Unlike hibernation, a wake-timer failure is both logged and thrown, which aborts the
        /// install.
        /// </summary>
        private void EnableWaitTimers()
        {
            try
            {
                power.EnableWakeTimers();
            }
            catch (Exception)
            {
                string errorMessage = Properties.Resources.EnableWakeTimerFailed;
                Logger.WriteErrorToEventViewer(errorMessage);
                throw new InstallException(errorMessage);
            }
        }
        #endregion

        #region Driver Installation
        private void InstallDriver()
        {
            // Connected-standby platforms never get the driver, so install and removal are both
            // skipped there.
            if (!Power.IsConnectedStandbyPlatform())
            {
                DriverSetup(SetupAction.Install);
            }
        }

        private void UnInstallDriver()
        {
            if (!Power.IsConnectedStandbyPlatform())
            {
                DriverSetup(SetupAction.Remove);
            }
        }

        /// <summary>
        /// Builds the driver folder from this assembly's directory and the OS bitness, then runs
        /// devcon from that folder with the verb, the quoted INF path and the root hardware ID.
        /// </summary>
        private void DriverSetup(SetupAction action)
        {
            try
            {
                var executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string platform = GetPlatform();
                // For a 64-bit OS this becomes the assembly directory plus "\x64", and the INF is
                // expected under its "win7" subfolder.
                var driverPath = executingDir + "\\" + platform;
                string os = "win7";
                string arguments = string.Format(
                    "\"{0}\\{1}\\DigitalFenceMonitor.inf\"",
                    driverPath,
                    os);
                IShell shell = new Shell();
                shell.Execute(
                    driverPath + "\\devcon.exe",
                    string.Format(
                        @"{0}{1} Root\DigitalFenceMonitor",
                        GetInstallAction(action),
                        arguments), 
                        driverPath);

                // Removal also runs the INF's DefaultUninstall section; its relative path resolves
                // against driverPath, passed as the working directory.
                if (action == SetupAction.Remove)
                {
                    shell = new Shell();
                    shell.Execute("RUNDLL32.EXE", string.Format(@"SETUPAPI.DLL,InstallHinfSection DefaultUninstall 132 .\{0}\DigitalFenceMonitor.inf", os), driverPath);
                }

            }
            catch (Exception ex)
            {
                // Any failure is logged with the full exception text and rethrown as
                // InstallException, which aborts the running install, rollback or uninstall.
                var errorMessage = "Driver installation fail:" + ex.ToString();
                Logger.WriteErrorToEventViewer(errorMessage);
                throw new InstallException(errorMessage);
            }
        }

        private string GetInstallAction(SetupAction action)
        {
            string mode = string.Empty;
            switch (action)
            {
                case SetupAction.Install:
                    // The trailing space separates the verb from the quoted INF path that follows
                    // it.
                    mode = "install ";
                    break;

                case SetupAction.Remove:
                    mode = "remove ";
                    break;
            }

            // An unmapped action yields an empty string, so devcon would get no verb.
            return mode;
        }

        private string GetPlatform()
        {
            bool is64BitOperatingSystem = true;

            // The OS bitness is used, not the process bitness, so a 32-bit installer process on
            // 64-bit Windows still picks the x64 folder.
            is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
            string platform;
            if (is64BitOperatingSystem)
            {
                platform = "x64";
            }
            else
            {
                platform = "x86";
            }

            return platform;
        }

        private void BackupReg()
        {
          BackUpRestoreReg(true);
        }

        private void restoreReg()
        {
          BackUpRestoreReg(false);
        }

        /// <summary>
        /// True selects backup ("B") and false selects restore ("R"); the tool runs from this
        /// assembly's directory.
        /// </summary>
        private void BackUpRestoreReg(bool backRes)
        {
          var executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          string param = backRes? "B":"R";
          try
          {	  
            IShell shell = new Shell();
            shell.Execute(executingDir + "\\" + BACKUP_COMMAND, param);
          }
          catch (Exception)
          {
            // Failures are rethrown as a plain Exception naming the mode, which both callers catch
            // and ignore.
            throw new System.Exception("Could not execute Backup Command "+(backRes?"BACKUP":"RESTORE"));
          }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container only on explicit disposal, not during finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
    #endregion
}
