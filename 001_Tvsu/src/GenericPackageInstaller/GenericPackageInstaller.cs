using System.ComponentModel;
using System.Diagnostics;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;

namespace Tvsu.GenericPackageInstaller
{
    public class GenericPackageInstallerFactory
    {
        public static GenericPackageInstaller GetInstaller(Update update)
        {
            return new GenericPackageInstaller(update);
        }
    }

    /// <summary>
    /// Runs the package's command lines, one after the other, in the current folder.
    /// </summary>
    public class GenericPackageInstaller
    {
        private readonly Update update;

        public GenericPackageInstaller(Update update)
        {
            this.update = update;
        }

        /// <summary>
        /// 0 to 100, by the share of command lines that have run.
        /// </summary>
        public int Progress { get; private set; }

        /// <summary>
        /// True when every command exits 0; rc is the exit code of the last one that ran, or the
        /// system's error code for a program that cannot start.
        /// </summary>
        public bool InstallUpdate(ref int rc)
        {
            Cmdline[] commands = update.Package.Install.Cmdline ?? new Cmdline[0];
            for (int i = 0; i < commands.Length; i++)
            {
                // The program is the first word, or the quoted text at the start; the rest are
                // its arguments.
                string command = commands[i].Commad.Trim();
                int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                if (split <= 0)
                {
                    split = command.Length;
                }
                ProcessStartInfo info = new ProcessStartInfo(command.Substring(0, split).Trim('"'), command.Substring(split).Trim());
                info.UseShellExecute = false;
                try
                {
                    using (Process process = Process.Start(info))
                    {
                        process.WaitForExit();
                        rc = process.ExitCode;
                    }
                }
                catch (Win32Exception e)
                {
                    rc = e.NativeErrorCode;
                    return false;
                }
                Progress = 100 * (i + 1) / commands.Length;
                if (rc != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
