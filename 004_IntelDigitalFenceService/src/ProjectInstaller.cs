using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Management;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

namespace Intel.DigitalFenceService {
    /// <summary>
    /// With RunInstaller(true), InstallUtil and setup custom actions discover this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {

        /// <summary>
        /// One timeout shared by every wait for the service to start or stop.
        /// </summary>
        const int SERVICE_START_MAX_WAIT = 240; // seconds

        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller DFServiceProcessInstaller;
        private ServiceInstaller DFServiceInstaller;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.DFServiceProcessInstaller = new ServiceProcessInstaller();
            this.DFServiceInstaller        = new ServiceInstaller();

            this.DFServiceProcessInstaller.Account       = ServiceAccount.LocalSystem;
            this.DFServiceProcessInstaller.Password      = null;
            this.DFServiceProcessInstaller.Username      = null;
            this.DFServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);

            this.DFServiceInstaller.Description = Intel.DigitalFenceService.Properties.Resources.ServiceDescription;
            this.DFServiceInstaller.DisplayName = "Intel(R) Enterprise Digital Fence Service";
            this.DFServiceInstaller.ServiceName = "Digital Fence Service";
            this.DFServiceInstaller.StartType   = ServiceStartMode.Automatic;
            this.DFServiceInstaller.AfterInstall += new InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange( new Installer[] { this.DFServiceProcessInstaller,
                                                        this.DFServiceInstaller} );
        }
        #endregion

        public ProjectInstaller() {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e) {

        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e) {

        }

        /// <summary>
        /// Runs after all installers have committed, so the service is already registered. An
        /// unsigned installer assembly still makes the install fail here.
        /// </summary>
        protected override void OnCommitted(IDictionary savedState) {
            base.OnCommitted(savedState);

            /* Verify the assembly is signed - if it isn't, fail the install
             */
            var localCert = Assembly.GetExecutingAssembly().GetModules().First().GetSignerCertificate();
            if (localCert == null) {
                string error = string.Format(Intel.DigitalFenceService.Properties.Resources.CertificatesProblem, Intel.DigitalFenceService.Properties.Resources.CustomActionPlugin);
                DigitalFence.Logger.WriteInformationToEventViewer(error);
                throw new InstallException(error);
            }
             
            using ( ServiceController sc = new ServiceController( DFServiceInstaller.ServiceName )) {
                try {
                    if ( sc.Status != ServiceControllerStatus.Running ) {
                        sc.Start();
                        // If the service is not Running within 240 seconds, WaitForStatus throws,
                        // and the catch turns that into CantStartService.
                        sc.WaitForStatus( ServiceControllerStatus.Running, TimeSpan.FromSeconds( SERVICE_START_MAX_WAIT ) );
                        sc.Close();
                    }
                } catch (Exception) {
                    throw new InstallException( Intel.DigitalFenceService.Properties.Resources.CantStartService );
                }
            }
        }

        /// <summary>
        /// The UI processes are killed first. base.OnBeforeUninstall then runs only if the service
        /// was stopped or was not running. Any failure in that step is reported as CantStopService.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState) {
            //Stop the UI. When de UI is stopped, the itegration point with the service (App Workload Management)
            //can be ended.
            try {
                Process[] processes = Process.GetProcessesByName("DigitalFenceUI");
                foreach(Process p in processes) {
                    p.Kill();
                }

            } catch(InvalidOperationException) {
                //Process not found (process is terminated).
            } catch (Exception) {
                throw new InstallException(Intel.DigitalFenceService.Properties.Resources.CantCloseUI);
            }

            ServiceController sc = new ServiceController(DFServiceInstaller.ServiceName);
            try {
                // Stopping is skipped in every state other than Running, including StartPending
                // and Paused.
                if ( sc.Status == ServiceControllerStatus.Running ) {
                    sc.Stop();
                    sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( SERVICE_START_MAX_WAIT ) );
                    sc.Close();
                }

                base.OnBeforeUninstall(savedState);
            }
            catch ( Exception ) {
                throw new InstallException(Intel.DigitalFenceService.Properties.Resources.CantStopService);
            }
            finally {
                sc.Dispose();
            }
        }

        public override void Uninstall(IDictionary savedState) {
            try {
                base.Uninstall(savedState);
            } catch(Exception) {
                // It's possible that we enter a recursive loop in the base.Uninstall method (launching itself multiple
                // time, not very documented).
                // We don't want to block the uninstall procedure (eg. the user in unistalling the AW Manager service).
            }
        }

        /// <summary>
        /// The service is stopped before base.Rollback removes it. If the stop does not finish
        /// within 240 seconds, the rollback is aborted with CantStopService. A service that was
        /// never registered has nothing to stop.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState) {

            using (ServiceController sc = new ServiceController(DFServiceInstaller.ServiceName)) {
                try {
                    if (ServiceController.GetServices().Any(s => s.ServiceName == sc.ServiceName) && sc.Status == ServiceControllerStatus.Running) {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_START_MAX_WAIT));
                        sc.Close();
                    }

                    base.Rollback(savedState);
                }
                catch (Exception) {
                    throw new InstallException(Intel.DigitalFenceService.Properties.Resources.CantStopService);
                }

            }

        }

        //On uninstall You need to start the service again because ther service was stopped doing the uninstall
        //in order to avoid nasty messages when the plugin tries to connect to DFService
        protected override void OnAfterUninstall(IDictionary savedState) {
            // The base uninstall steps run first, and the start is attempted only after them. Any
            // failure to start, including the 240-second timeout, is reported as CantStartService.
            base.OnAfterUninstall(savedState);
            
            try {
                using (ServiceController sc = new ServiceController (DFServiceInstaller.ServiceName)) {
                    if ( sc.Status != ServiceControllerStatus.Running) {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_START_MAX_WAIT));
                        sc.Close();
                    }
                }
            }
            catch (Exception) {
                throw new InstallException(Intel.DigitalFenceService.Properties.Resources.CantStartService);
            }
        }

    }
}
