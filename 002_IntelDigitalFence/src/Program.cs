/*
 * Command-line entry point that backs up or restores one registry key through regedit, using a
 * fixed file in the temp folder as the exchange point. The first argument selects the mode: "B"
 * exports the key, and "R" imports it only if the file was created less than two minutes ago. No
 * argument or any other letter prints the usage error and returns -1. Any exception is reported by
 * its message, also with -1.
 */
using System;
using System.Linq;
using System.IO;

namespace Intel.DigitalFence
{
    class Program
    {
        static int Main(string[] args)
        {
            // On 64-bit Windows the path gains a Wow6432Node segment after SOFTWARE, so the 32-bit
            // registry view is the one exported and imported.
            string backupKey = @"SOFTWARE" + (Environment.Is64BitOperatingSystem ? @"\Wow6432Node":"") + @"\Intel\Digital Fence";
            string backupFile = Path.GetTempPath() + @"DigitalFenceBackup.reg";

            // Two minutes: a restore only runs if the backup file was created less than this long
            // ago.
            TimeSpan restoreTimeout = new TimeSpan(0, 2, 0);

            if (args.Length < 1)
            {
                Console.WriteLine("Error: only B (Backup) or R (Restore) is supported");
                return -1;
            }

            try
            {
                // Mode letters are matched case-sensitively, so a lowercase "b" falls through to
                // the usage error; extra arguments are ignored.
                if (args[0].Equals("B"))
                {
                    if (!RegistryBackup.BackupConfiguration(backupKey, backupFile))
                    {
                        Console.WriteLine("Backup Rejected, see logs");
                        return -1;
                    }

                    Console.WriteLine("Backed up configuration on " + backupFile);
                    return 0;
                }
                else if (args[0].Equals("R"))
                {
                    if (!RegistryBackup.RestoreConfiguration(backupKey, backupFile, restoreTimeout))
                    {
                        Console.WriteLine("Restored rejected, see logs");
                    }
                    else
                    {
                        Console.WriteLine("Restored configuration from " + backupFile);
                    }
                    // A rejected restore (missing or too old file) still exits with 0; only the
                    // printed message differs.
                    return 0;
                }
                else
                {
                    Console.WriteLine("Error: only B (Backup) or R (Restore) is supported");
                    return -1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return -1;
            }
        }
    }
}
