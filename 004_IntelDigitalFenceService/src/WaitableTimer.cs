namespace Intel.DigitalFenceService
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Threading;

    //***************************************************************************
    /// <summary>
    /// Kernel waitable timer that wakes the machine from sleep when it fires.
    /// A thread waits for the timer; when it fires, timerEventSignal is set and ElapsedEvent raised.
    /// </summary>
    //***************************************************************************
    public class WaitableTimer
    {
        #region Imports
        private const uint WAIT_OBJECT_0 = 0;

        /// <summary>
        /// The waiting thread returns from the kernel this often, so it can end with the process.
        /// </summary>
        private const uint WAIT_SLICE_MS = 1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateWaitableTimer(IntPtr lpTimerAttributes, bool bManualReset, string lpTimerName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr hTimer, [In] ref long pDueTime, int lPeriod, IntPtr pfnCompletionRoutine, IntPtr lpArgToCompletionRoutine, bool fResume);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelWaitableTimer(IntPtr hTimer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        #endregion

        #region Members
        public delegate void ElapsedEventHandler(object sender, EventArgs e);

        public event ElapsedEventHandler ElapsedEvent;

        /// <summary>
        /// Set when the timer fires; stays set until the owner resets it.
        /// </summary>
        public EventWaitHandle timerEventSignal = new ManualResetEvent(false);

        /// <summary>
        /// Time from Start until the timer fires, in milliseconds.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// While false, Start does not arm the timer.
        /// </summary>
        public bool Enable { get; set; }

        private IntPtr handle;
        private Thread waitingThread;
        #endregion

        public WaitableTimer(int interval)
        {
            Interval = interval;
            handle = CreateWaitableTimer(IntPtr.Zero, false, null);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            waitingThread = new Thread(WaitForTimer) { IsBackground = true, Name = "WaitableTimer" };
            waitingThread.Start();
        }

        /// <summary>
        /// Arms the timer once for Interval, with resume: the machine wakes when it fires.
        /// </summary>
        public void Start()
        {
            if (!Enable)
            {
                return;
            }

            // Negative due times are relative, in 100 ns units
            long dueTime = -(long)Interval * 10000;
            if (!SetWaitableTimer(handle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void Stop()
        {
            if (!CancelWaitableTimer(handle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private void WaitForTimer()
        {
            while (true)
            {
                if (WaitForSingleObject(handle, WAIT_SLICE_MS) != WAIT_OBJECT_0)
                {
                    continue;
                }

                timerEventSignal.Set();
                if (ElapsedEvent != null)
                {
                    ElapsedEvent(this, EventArgs.Empty);
                }
            }
        }
    }
}
