/*
 * Runs an executable as a hidden child process and returns everything it writes to standard
 * output. Execute first resolves the command through SanitizeCommand. That step appends .exe when
 * there is no extension and searches the Windows and system directories for bare names. Execute
 * then demands read permission on the working directory and the executable before starting the
 * process. The two-argument Execute passes a null path, which defaults the working directory to
 * the current directory.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.IO;
using System.Diagnostics;


namespace Intel.DigitalFence
{
    public class Shell : IShell
    {
        /// <summary>
        /// Pathes to use
        /// </summary>
        private List<string> systemPaths = new List<string>() { Environment.GetEnvironmentVariable("SystemRoot"), Environment.SystemDirectory };

        /// <summary>
        /// Validate the command and search the correct path for it
        /// 
        /// </summary>
        private string SanitizeCommand(string command)
        {
            // Example: "regedit" has no directory and no extension, so it becomes "regedit.exe"
            // and is tried in SystemRoot and then in the system directory; the first existing file
            // wins.
            string dir = Path.GetDirectoryName(command);
            
            if(string.IsNullOrEmpty(Path.GetExtension(command)))
            {
                command += ".exe";
            }
                
            if (string.IsNullOrEmpty(dir))
            {
                foreach (string path in systemPaths)
                {
                    string withPath = path + "\\" + command;
                    if (File.Exists(withPath))
                        return withPath;
                }

                throw new Exception("Shell exception: " + command + " has no known path");
            }
            else
            {
                // A command with a directory part is not searched; it must exist exactly as given,
                // after any .exe suffix is added.
                if (File.Exists(command))
                    return command;

                throw new Exception("Shell exception: " + command + " filepath does not exist");
            }
        }
        /// <summary>
        /// execute a command on shell
        /// </summary>
        [EnvironmentPermissionAttribute(SecurityAction.LinkDemand, Unrestricted = true)]
        public string Execute(string command, string args)
        {
            return Execute(command, args, null);
        }

        /// <summary>
        /// execute the command on the shell with the path specified
        /// </summary>

        [EnvironmentPermissionAttribute(SecurityAction.LinkDemand, Unrestricted = true)]
        public string Execute(string command, string args, string path)
        {
            // Resolution happens outside the try blocks, so a missing executable surfaces as
            // SanitizeCommand's own exception, unwrapped.
            string fixedCommand = SanitizeCommand(command);
            string result = "";
            // A null or empty path means the child runs in this process's current directory.
            if (string.IsNullOrEmpty(path))
                path = Directory.GetCurrentDirectory();
            FileIOPermission fperm = new FileIOPermission(FileIOPermissionAccess.Read, path);
            fperm.AddPathList(FileIOPermissionAccess.Read, fixedCommand); // hopefully not duplicated because the path == file location

            try
            {
                // Succeeds only if code access security grants read access to both the directory
                // and the executable; a denial is rethrown as a plain Exception.
                fperm.Demand();
            }
            catch (SecurityException ex)
            {
                throw new Exception("Shell exception: No permissions to access path " + path + "or file " + command + ", error " + ex.Message);
            }

            using (var process = new Process())
            {
                // UseShellExecute must be false for RedirectStandardOutput to work; no window is
                // shown, and standard error is not captured.
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    FileName = fixedCommand,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = path
                };

                try
                {
                    process.Start();
                    // Output is read to the end before WaitForExit, so the child cannot stall on a
                    // full pipe while this process waits for it to exit.
                    result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    // Start and read failures are rewrapped with a "Shell exception:" prefix,
                    // keeping only the message.
                    throw new Exception("Shell exception: " + ex.Message);
                }
                    
            }
            return result;
        }
    }
}
