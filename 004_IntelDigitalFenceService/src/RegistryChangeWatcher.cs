namespace Intel.DigitalFenceService
{
    using System;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;

    //***************************************************************************
    /// <summary>
    /// Raises RegistryChanged when the values or subkeys of a registry key change. The key is read
    /// afresh at each check, so changes made by other processes are seen; a missing key reads as empty.
    /// </summary>
    //***************************************************************************
    public class RegistryChangeWatcher : IDisposable
    {
        private const int CHECK_PERIOD_MS = 1000;

        // Mono's registry drops a key's handle on one thread when another closes the same key,
        // so the reads of all watchers take turns.
        private static readonly object readLock = new object();

        public event EventHandler RegistryChanged;

        private RegistryHive hive;
        private string path;
        private string lastContent;
        private Timer timer;

        public RegistryChangeWatcher(RegistryHive hive, string path)
        {
            this.hive = hive;
            this.path = path;
        }

        public void Start()
        {
            lastContent = ReadContent();
            timer = new Timer(state => Check(), null, CHECK_PERIOD_MS, CHECK_PERIOD_MS);
        }

        public void Dispose()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void Check()
        {
            string content = ReadContent();
            if (content == lastContent)
            {
                return;
            }

            lastContent = content;
            if (RegistryChanged != null)
            {
                RegistryChanged(this, EventArgs.Empty);
            }
        }

        private string ReadContent()
        {
            StringBuilder content = new StringBuilder();
            lock (readLock)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(path))
                {
                    AppendKey(key, content);
                }
            }

            return content.ToString();
        }

        private static void AppendKey(RegistryKey key, StringBuilder content)
        {
            if (key == null)
            {
                return;
            }

            foreach (string name in key.GetValueNames())
            {
                content.Append(name).Append('=').Append(key.GetValue(name)).Append('\n');
            }

            foreach (string name in key.GetSubKeyNames())
            {
                content.Append('[').Append(name).Append("]\n");
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    AppendKey(subKey, content);
                }
            }
        }
    }
}
