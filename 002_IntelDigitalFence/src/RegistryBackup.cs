/*
 * Backs up and restores an HKEY_LOCAL_MACHINE key by running regedit through Shell: export writes
 * the key to a .reg file, and import reads it back. Backup must run first so the file exists.
 * Restore checks the file's age, imports it, and then deletes the file whether or not it imported.
 * Interop structures and advapi32 declarations support a helper that enables or disables a named
 * privilege on the current process token. Failures from the shell call are rethrown as plain
 * exceptions with a fixed message.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.IO;

namespace Intel.DigitalFence
{
    public class RegistryBackup
    {
        // --- Structures and enumerations
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct LUID_AND_ATTRIBUTES
        {
            public LUID pLuid;
            public int Attributes;
        }


        /// <summary>
        /// Holds exactly one LUID_AND_ATTRIBUTES inline, so it matches the native layout only while
        /// PrivilegeCount is 1; with Pack = 1 it is 4 + (8 + 4) = 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        [Flags]
        public enum RegOption
        {
            NonVolatile = 0x0,
            Volatile = 0x1,
            CreateLink = 0x2,
            BackupRestore = 0x4,
            OpenLink = 0x8
        }


        [Flags]
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            /// <summary>
            /// Read and Execute share the same value, so the two names are interchangeable.
            /// </summary>
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }


        public enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }


        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }


        private const uint ERROR_SUCCESS = 0x0;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;
        private const int KEY_READ = 0x20019;
        private const int ANYSIZE_ARRAY = 1;
        // --- Constant

        private const string SE_RESTORE_NAME = "SeRestorePrivilege";
        private const string SE_BACKUP_NAME = "SeBackupPrivilege";
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string REGEDIT_COMMAND = "regedit.exe";
        /// <summary>
        /// Predefined handle value for HKEY_LOCAL_MACHINE, usable as the hKey argument of the Reg*
        /// imports.
        /// </summary>
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        private const uint REG_NO_LAZY_FLUSH = 0x00000004;
        // --- API
        /// <summary>
        /// Opens the specified key using the specified options.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 RegOpenKeyEx(UIntPtr hKey, String subKey, Int32 ulOptions, Int32 samDesired, out UIntPtr hkResult);


        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern UInt32 RegCreateKeyEx(UIntPtr hKey, String subKey, Int32 Reserved, String lpClass, Int32 dwOptions, Int32 samDesired, ref SECURITY_ATTRIBUTES lpSecurityAttributes, out UIntPtr hkResult, ref Int32 lpdwDisposition);


        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UInt32 RegCloseKey(UIntPtr hKey);


        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern UInt32 RegSaveKey(UIntPtr hKey, string lpFile, IntPtr lpSecurityAttributes);


        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern UInt32 RegRestoreKey(UIntPtr hKey, string lpFile, uint dwFlags);
        

        [DllImport("advapi32.dll", CharSet = CharSet.Ansi)]
        static extern Int32 OpenProcessToken(IntPtr ProcessHandle, Int32 DesiredAccess, ref IntPtr TokenHandle);


        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern Int32 AdjustTokenPrivileges(IntPtr TokenHandle, Int32 DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, Int32 BufferLength, ref TOKEN_PRIVILEGES PreviousState, ref Int32 ReturnLength);


        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueA", CharSet = CharSet.Ansi)]
        static extern Int32 LookupPrivilegeValue(String lpSystemName, String lpName, ref LUID lpLuid);



        // --- API Wrapper
        /// <summary>
        /// Backups up the registry key to a .reg file
        /// 
        /// Watch out there is a side effect - no access, UAC and Admin issues
        /// 
        /// We should never use APIs to import registry entries
        /// 
        /// </summary>
        /// <param name="registryKeyString">base path of the registry</param>
        /// <param name="registryBackupFile">.reg file</param>
        /// <returns>true if backup is successful</returns>
        public static bool BackupConfiguration(String registryKeyString, String registryBackupFile)
        {
            bool result = false;
            // An existing file is removed first so the File.Exists check after export reflects
            // only this run; a leftover file would otherwise report success.
            if (File.Exists(registryBackupFile))
            {
                File.Delete(registryBackupFile);
            }

            try
            {
                IShell shell = new Shell();
                shell.Execute(REGEDIT_COMMAND, "/e \"" + registryBackupFile + "\" \"HKEY_LOCAL_MACHINE\\" + registryKeyString + "\"");
                // Success is judged only by the file appearing; regedit's output and exit code are
                // not inspected.
                result = File.Exists(registryBackupFile);
            }
            catch (Exception)
            {
                // Any failure, including an unresolved regedit path, surfaces as this generic
                // message and the original exception detail is dropped.
                throw new Exception("Could not execute Backup Command");
            }
            
            return result;
        }

        /// <summary>
        /// Restores previously backuped up data
        /// </summary>
        public static bool RestoreConfiguration(String registryKeyString, String registryBackupFile)
        {
            // TimeSpan.MaxValue disables the age check, so the file is imported however old it is.
            return RestoreConfiguration(registryKeyString, registryBackupFile, TimeSpan.MaxValue);
        }

        /// <summary>
        /// Restores previously backuped up data
        /// </summary>
        public static bool RestoreConfiguration(string registryKeyString, string registryBackupFile, TimeSpan maxAging)
        {
            if (!File.Exists(registryBackupFile))
                return false;

            // Age is measured from the file's local creation time against the local clock.
            DateTime time = File.GetCreationTime(registryBackupFile);
            DateTime now = DateTime.Now;
            bool result = true;

            // MaxValue is tested first so time + maxAging is never evaluated for it, since that
            // sum would overflow DateTime and throw; MinValue always rejects. Example with two
            // minutes: file created 10:00:00, now 10:01:30 gives 10:01:30 < 10:02:00, so the
            // import runs; at exactly 10:02:00 it is rejected.
            if (maxAging == TimeSpan.MaxValue || (maxAging != TimeSpan.MinValue && now < (time + maxAging)))
            {
                try
                {
                    IShell shell = new Shell();
                    // regedit /s imports the file without prompting. Its output is discarded, so
                    // result stays true once regedit runs without throwing.
                    shell.Execute(REGEDIT_COMMAND, "/s \"" + registryBackupFile + "\" \"HKEY_LOCAL_MACHINE\\" + registryKeyString + "\"");
                }
                catch (Exception)
                {
                    throw new Exception("Could not execute Restore Command");
                }
            }
            else
            {
                result = false;
            }
            // The file is deleted whether the import ran or was rejected for age, so a second
            // restore returns false at the first File.Exists check.
            if (File.Exists(registryBackupFile))
            {

                File.Delete(registryBackupFile);
            }
            
            return result;
        }

        /// <summary>
        /// Sets privileges
        /// </summary>
        private static bool SetPrivilege(string lpszPrivilege, bool bEnablePrivilege)
        {
            LUID luid = new LUID();
            IntPtr hToken = IntPtr.Zero;
            IntPtr hProcess = System.Diagnostics.Process.GetCurrentProcess().Handle;
            // Opens the current process token with the query and adjust rights that
            // AdjustTokenPrivileges needs.
            OpenProcessToken(hProcess, TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, ref hToken);
            // A zero return means the privilege name could not be turned into a LUID, and the
            // method reports false.
            if (LookupPrivilegeValue(string.Empty, lpszPrivilege, ref luid) == 0)
            {
                return false;
            }

            TOKEN_PRIVILEGES currentPrivileges = new TOKEN_PRIVILEGES();
            currentPrivileges.PrivilegeCount = 1;
            currentPrivileges.Privileges.pLuid = luid;

            if (bEnablePrivilege)
            {
                currentPrivileges.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
            }
            else
            {
                currentPrivileges.Privileges.Attributes = 0;
            }
            // Starts at 4; AdjustTokenPrivileges overwrites it with the number of bytes it writes
            // into newPrivileges.
            int nResult = 4;

            TOKEN_PRIVILEGES newPrivileges = new TOKEN_PRIVILEGES();
            // BufferLength is the byte size of the previous-state buffer: 4 for PrivilegeCount
            // plus 12 per packed LUID_AND_ATTRIBUTES, so 4 + 12 * 1 = 16.
            if (AdjustTokenPrivileges(hToken, 0, ref currentPrivileges, 4 + 12 * currentPrivileges.PrivilegeCount, ref newPrivileges, ref nResult) == 0)
            {
                return false;
            }

            // AdjustTokenPrivileges can return nonzero without granting the privilege; that case
            // shows only as ERROR_NOT_ALL_ASSIGNED in the last error, which SetLastError = true
            // makes readable here.
            if (Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
            {
                return false;
            }
            return true;
        }
    }
}
