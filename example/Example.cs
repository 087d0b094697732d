using System;
using System.IO;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsukernel.Logic;
using Tvt.Util;

namespace Example
{
    /// <summary>
    /// Does a host's part: points the engine at a repository folder, runs a search, then a
    /// download-and-install of what it found, and prints the results and the two XML files.
    /// </summary>
    public static class Program
    {
        private const string GENERAL = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe <repository folder>");
                return 2;
            }
            RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKLM, GENERAL, "RepositoryLocations", Path.GetFullPath(args[0]));
            RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKLM, GENERAL, "MetricsEnabled", "YES");
            EnvironmentManager.BEServiceMode = true;
            string progressFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "Progress.xml");
            string resultFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "DownloadAndInstall.xml");
            CommandLineParameters.StrProgressFileForEService = progressFile;
            CommandLineParameters.StrXmlFileForEService = resultFile;

            Update[] updates = new ProgressThreadEService(ProgressThreadEService.ProgressType.SEARCH).StartSearch();
            if (updates == null || updates.Length == 0)
            {
                Console.WriteLine("The search found no updates.");
                return 1;
            }
            foreach (Update update in updates)
            {
                Console.WriteLine("Found {0}: {1} ({2})", update.Id, update.Title, update.Package.Severity.Type);
            }
            // The search's progress thread ends when the progress file reaches 100; the install
            // waits for it, as the service that reads the file does.
            for (int i = 0; i < 100 && !(File.Exists(progressFile) && ReadShared(progressFile).Contains("<Percentage>100<")); i++)
            {
                Thread.Sleep(100);
            }

            ProgressThreadEService install = new ProgressThreadEService(ProgressThreadEService.ProgressType.INSTALL, updates);
            install.StartDownloadAndInstall();
            foreach (Update update in install.UpdateDetails)
            {
                Console.WriteLine("{0}: {1}", update.Id, update.Status);
            }
            Console.WriteLine(File.ReadAllText(progressFile));
            Console.WriteLine(File.ReadAllText(resultFile));
            return 0;
        }

        /// <summary>
        /// Reads a file as the service that reads it must: with FileShare.ReadWrite, so that the
        /// kernel can go on saving it.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
