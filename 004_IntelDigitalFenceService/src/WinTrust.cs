namespace Intel.DigitalFenceService
{
    using System;
    using System.Runtime.InteropServices;

    //***************************************************************************
    /// <summary>
    /// Verifies a file's embedded Authenticode signature with WinVerifyTrust.
    /// </summary>
    //***************************************************************************
    public static class WinTrust
    {
        #region Imports
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] ref WINTRUST_DATA pWVTData);
        #endregion

        /// <summary>
        /// True when the file carries a valid embedded signature.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string path)
        {
            // hFile is left zero, so WinVerifyTrust opens the file by path. cbStruct must be the
            // marshaled size because the API reads it to tell the structure's layout.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            };
            // The file info goes to unmanaged memory because WINTRUST_DATA carries only a pointer
            // to it.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            try
            {
                // false: freshly allocated memory holds no earlier structure to free.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_IGNORE
                };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // INVALID_HANDLE_VALUE as the window means no interactive user and no UI. Any
                // non-zero result gives false: unsigned, bad or untrusted signature, or a missing
                // file.
                return WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data) == 0;
            }
            finally
            {
                // This frees the path string that StructureToPtr marshaled, so it has to run
                // before the block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
