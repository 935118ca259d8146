using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Intel.DigitalFenceService {
    /// <summary>
    /// Checks the code signatures of loaded assemblies, of the fixed plugin DLLs and of the
    /// configured custom action libraries. It reports failures and registry changes only through
    /// events and does not stop anything itself.
    /// </summary>
    public class IntegrityMonitor : IDisposable {

        private const string MICROSOFT_COMPANY_NAME = "Microsoft Corporation";

        #region delegates
        public event InvalidCertificateOrSignatureHandler InvalidCertificateOrSignature;
        public event SSDProDiskNotPresentHandler SSDProDiskNotPresent;
        public event SuspendFeatureNotPresentHandler SuspendFeatureNotPresent;
        public event GlobalConfigurationChangedHandler GlobalConfigurationChanged;
        public event ActionsConfigurationChangedHandler ActionsConfigurationChanged;
        public event InvalidActionsConfigurationChangedHandler InvalidActionsConfigurationChanged;
        public event PowerOptionsChangedHandler PowerOptionsChanged;
        #endregion

        #region event handling
        private void OnGlobalConfigurationChanged(object sender, EventArgs e) {
            if (GlobalConfigurationChanged != null) {
                GlobalConfigurationChanged(this, new EventArgs());
            }
        }

        private void OnActionsConfigurationChanged(object sender, EventArgs e) {
            // An empty location means the configured paths are used exactly as given. Exactly one
            // of the two events fires: any invalid library selects
            // InvalidActionsConfigurationChanged.
            List<string> invalidLibs = GetInvalidLibraries(configurationProvider.GetCustomActionLibrariesPath(), string.Empty);
            if (invalidLibs.Count == 0) {
                if (ActionsConfigurationChanged != null) {
                    ActionsConfigurationChanged(this, new EventArgs());
                }
            } else {
                if (InvalidActionsConfigurationChanged != null) {
                    InvalidActionsConfigurationChanged(this, new EventArgs());
                }
            }
        }

        void OnPowerOptionsChanged(object sender, EventArgs e) {
            if (PowerOptionsChanged != null) {
                PowerOptionsChanged(this, new EventArgs());
            }
        }
        #endregion

        private bool started          = false;
        private Intel.DigitalFence.ConfigurationProvider configurationProvider = null;

        private List<string> pendingInvalidCertificateOrSignatureQueue  = new List<string> ();
        private List<string> dynamicDelayedAssembliesToCheck            = null;

        private string localNamespace    = null;
        private string executableName    = null;
        private X509Certificate localCert = null;

        private List<string> forzedAssembliesToCheck = new List<string> {
                                                              "DigitalFencePlugin.dll",
                                                              "ssdpro.dll",
                                                              "PowerMonitor.dll"
                                                            };

        private List<string> fixedDelayedAssembliesToCheck = new List<string> {
                                                                    "ActionComposition",
                                                                    "CustomActionContract"
                                                               };

        private RegistryChangeWatcher monitorDFConfiguration = null;
        private RegistryChangeWatcher monitorCustomActions   = null;
        private RegistryChangeWatcher monitorPowerOption     = null;

        /// <summary>
        /// The watchers start here, so their change events can fire before Start has been called.
        /// </summary>
        public IntegrityMonitor(Intel.DigitalFence.ConfigurationProvider configurationProvider) {
            this.configurationProvider  = configurationProvider;
            localNamespace              = GetType().Namespace;

            var executingAssembly       = Assembly.GetExecutingAssembly();
            executableName              = executingAssembly.GetName().Name;
            // Null when the executable's main module carries no Authenticode signature. Later
            // checks compare other assemblies against this certificate.
            localCert                   = executingAssembly.GetModules().First().GetSignerCertificate();


            UpdateDynamicAssembliesToCheck();
            // Subscribed before Start. Unsigned delayed libraries that load earlier are queued in
            // pendingInvalidCertificateOrSignatureQueue, and Start reports them.
            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CheckDelayedLibrariesAreSigned); 

            string dfRegistryKey = @"SOFTWARE";

            // On a 64-bit OS the 32-bit view of HKLM\SOFTWARE is under Wow6432Node, so the path
            // becomes "SOFTWARE\Wow6432Node\Intel\Digital Fence".
            if (Environment.Is64BitOperatingSystem) {
                dfRegistryKey += @"\Wow6432Node";
            }

            dfRegistryKey += @"\Intel\Digital Fence";

            monitorDFConfiguration = new RegistryChangeWatcher(RegistryHive.LocalMachine, dfRegistryKey);
            monitorDFConfiguration.RegistryChanged += this.OnGlobalConfigurationChanged;
            monitorDFConfiguration.Start();

            // The custom action subkey has its own watcher because its changes must rerun the
            // library signature check, not just report a configuration change.
            dfRegistryKey += @"\CustomAction";
            monitorCustomActions = new RegistryChangeWatcher(RegistryHive.LocalMachine, dfRegistryKey);
            monitorCustomActions.RegistryChanged += this.OnActionsConfigurationChanged;
            monitorCustomActions.Start();

            string monitorPowerOptionKey = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
            monitorPowerOption = new RegistryChangeWatcher(RegistryHive.LocalMachine, monitorPowerOptionKey);
            monitorPowerOption.RegistryChanged += this.OnPowerOptionsChanged;
            monitorPowerOption.Start();

        }


        #region IDisposable methods
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (monitorDFConfiguration != null)
                    monitorDFConfiguration.Dispose();

                if (monitorCustomActions != null)
                    monitorCustomActions.Dispose();

                if (monitorPowerOption != null)
                    monitorPowerOption.Dispose();

                AppDomain.CurrentDomain.AssemblyLoad -= CheckDelayedLibrariesAreSigned;
            }
        }
        #endregion

        /// <summary>
        /// Only file names without extension are kept, because AssemblyLoad compares against
        /// assembly simple names. For example, "C:\x\Foo.Actions.dll" becomes "Foo.Actions".
        /// </summary>
        private void UpdateDynamicAssembliesToCheck() {

            List<string> paths = configurationProvider.GetCustomActionLibrariesPath();

            this.dynamicDelayedAssembliesToCheck = paths.Select(t => {
                                                        return Path.GetFileNameWithoutExtension(t);
                                                    }).ToList();
        }

        private void CheckedInvalidCertificateOrSignature(string details) {

            if (InvalidCertificateOrSignature != null) {
                InvalidCertificateOrSignature(this, details);
            }

        }

        /// <summary>
        /// Each failing group raises its own InvalidCertificateOrSignature event, carrying a
        /// comma-joined list of names. The queue is flushed before `started` is set, and only loads
        /// after that point are reported directly.
        /// </summary>
        public void Start() {
            if (!ExecutingAssemblySignatureIsValid()) {
                CheckedInvalidCertificateOrSignature(executableName);
            }

            var invalidDlls = GetInvalidAssembliesSignature();
            if (invalidDlls.Count > 0) {
                CheckedInvalidCertificateOrSignature(string.Join(", ", invalidDlls));
            }

            var invalidPredefinedLibraries = GetInvalidPredefinedLibraries();
            if ( invalidPredefinedLibraries.Count > 0 ) {
               CheckedInvalidCertificateOrSignature(string.Join(", ", invalidPredefinedLibraries ));
            }

            if ( pendingInvalidCertificateOrSignatureQueue.Count > 0 ) {
                CheckedInvalidCertificateOrSignature(string.Join(", ", pendingInvalidCertificateOrSignatureQueue));
                // Cleared so the same queued names are not reported twice.
                pendingInvalidCertificateOrSignatureQueue.Clear();
            }

            OnActionsConfigurationChanged(this, new EventArgs());

            if ( !Drive.IsIntelProSSD ) {
                
                if (SSDProDiskNotPresent != null) {
                    SSDProDiskNotPresent(this, new EventArgs());
                }
            }


            if (!Intel.DigitalFence.Power.IsSuspendStateEnabled()) {
                
                if (SuspendFeatureNotPresent != null) {
                    SuspendFeatureNotPresent(this, new EventArgs());
                }
            }

            started = true;
        }

        #region signatures
        /// <summary>
        /// This tests only that a signer certificate exists. It does not check chain trust or the
        /// integrity of the file.
        /// </summary>
        private bool ExecutingAssemblySignatureIsValid() {
            return !(localCert == null);
        }

        private List<string> GetInvalidPredefinedLibraries() {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return GetInvalidLibraries(forzedAssembliesToCheck, path);
        }

        /// <summary>
        /// Files that do not exist are skipped and not reported. An unsigned file makes
        /// CreateFromSignedFile throw, and the catch turns that into an invalid entry. A null
        /// location also throws inside the try, which marks every library invalid.
        /// </summary>
        private static List<string> GetInvalidLibraries(List<string> libraries, string location) {
            var invalidLibs = new List<string>();
            foreach (var lib in libraries) {
                try {
                    string path = (location.Length == 0) ? lib : location + "\\" + lib;

                    if (File.Exists(path)) {
                        X509Certificate signerCert = X509Certificate.CreateFromSignedFile(path);
                        if (signerCert == null) {
                            invalidLibs.Add(lib);
                        } else {
                            // A certificate can be read from a tampered file, so WinTrust also has
                            // to accept the embedded signature.
                            if (WinTrust.VerifyEmbeddedSignature(path) == false) {
                                invalidLibs.Add(lib);
                            }
                        }
                    }
                } catch (Exception) {
                    invalidLibs.Add(lib);
                }
            }

            return invalidLibs;
        }

        /// <summary>
        /// An unsigned assembly passes only when it sits in the GAC and its company attribute is
        /// exactly "Microsoft Corporation". A signed assembly must carry this executable's
        /// certificate if it holds local types.
        /// </summary>
        private List<string> GetInvalidAssembliesSignature() {
            var invalidDlls = new List<string> ();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in assemblies) {
                X509Certificate signerCert = a.GetModules().First().GetSignerCertificate();
                var company = string.Empty;
                var companyAttr = (AssemblyCompanyAttribute) Attribute.GetCustomAttribute(a, typeof(AssemblyCompanyAttribute), false);

                if (companyAttr != null) {
                    company = companyAttr.Company;
                }

                if (signerCert == null && !(company.Equals(MICROSOFT_COMPANY_NAME) && a.GlobalAssemblyCache)) {
                    invalidDlls.Add(a.GetName().Name);
                }
                else {
                    //Validate that the assembly and this assembly have the same signer certificate
                    var types = a.GetTypes();
                    // This is a substring match, so any type whose full name contains the
                    // namespace text counts as local.
                    var localTypesFullName = types.Where(type => type.FullName.Contains(localNamespace))
                                             .Select(type => type.FullName);

                    // X509Certificate.Equals compares issuer and serial number. If localCert is
                    // null, every signed assembly with local types is reported.
                    if (localTypesFullName != null && localTypesFullName.Any() &&
                        signerCert != null && !signerCert.Equals(localCert)) {
                            invalidDlls.Add(a.GetName().Name);
                    }
                }
            }

            return invalidDlls;
        }

        /// <summary>
        /// Runs on the loading thread for every assembly loaded into the domain. Names are matched
        /// case-sensitively. As for the libraries, WinTrust also has to accept the embedded
        /// signature.
        /// </summary>
        private void CheckDelayedLibrariesAreSigned(object sender, AssemblyLoadEventArgs args) {
            Assembly loaded = args.LoadedAssembly; 
            string assemblyName = loaded.GetName().Name;
            List<string> delayedAssemblies = fixedDelayedAssembliesToCheck.Concat(dynamicDelayedAssembliesToCheck).ToList();
            if (delayedAssemblies.Contains(assemblyName)) {
                bool isSigned = (loaded.GetModules().First().GetSignerCertificate() != null) && WinTrust.VerifyEmbeddedSignature(loaded.Location);

                if (!isSigned) {
                    if (started) {
                        CheckedInvalidCertificateOrSignature(assemblyName);
                    }
                    else {
                        pendingInvalidCertificateOrSignatureQueue.Add(assemblyName);
                    }
                }
            }
        }
        #endregion

    }
}
