namespace Intel.DigitalFenceService
{
    using System;
    using System.Runtime.InteropServices;
    using Intel.DigitalFence;

    //***************************************************************************
    /// <summary>
    /// Detects the Intel SSD Pro system drive through ssdpro.dll, shipped beside the service.
    /// </summary>
    //***************************************************************************
    public static class Drive
    {
        private const int SSD_NOT_DETECTED = 0;
        private const int SSD_DETECTED = 1;

        /// <summary>
        /// A missing or incompatible DLL throws on the first call, which the catch below turns into
        /// false.
        /// </summary>
        [DllImport("ssdpro.dll")]
        private static extern int IsIntelProSSDPresent();

        public static bool IsIntelProSSD
        {
            get
            {
                int status;
                try
                {
                    status = IsIntelProSSDPresent();
                }
                catch (Exception)
                {
                    Logger.WriteErrorToEventViewer(Properties.Resources.SSDDetectedDllFail);
                    return false;
                }

                // Only 1 means present; 0 and any other status count as absent, each with its own
                // log entry. Every read calls the DLL and logs again.
                switch (status)
                {
                    case SSD_DETECTED:
                        Logger.WriteInformationToEventViewer(Properties.Resources.SSDDetected);
                        return true;
                    case SSD_NOT_DETECTED:
                        Logger.WriteErrorToEventViewer(Properties.Resources.SSDNotDetected);
                        return false;
                    default:
                        Logger.WriteErrorToEventViewer(Properties.Resources.SSDUnknowStatus);
                        return false;
                }
            }
        }
    }
}
