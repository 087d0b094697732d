using System;
using System.IO;
using Tvt.Util;

namespace Tvsu.Environment
{
    /// <summary>
    /// The engine's folders and settings. Settings are read from the registry each time they are
    /// asked for.
    /// </summary>
    public class EnvironmentManager
    {
        private const string KEY_INSTALL_PATH = @"SOFTWARE\Evritra\System Update";
        private const string KEY_GENERAL = KEY_INSTALL_PATH + @"\Preferences\UserSettings\General";
        private static readonly EnvironmentManager instance = new EnvironmentManager();

        public static EnvironmentManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Set by the host when the engine runs for the service that reads the XML files.
        /// </summary>
        public static bool BEServiceMode { get; set; }

        public static string GetAppDataFolder()
        {
            return Path.Combine(System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\SystemUpdate\");
        }

        /// <summary>
        /// The registry's InstallationDir when that folder exists, else the running program's folder.
        /// </summary>
        public static string InstallDirectory
        {
            get
            {
                string dir = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, KEY_INSTALL_PATH, "InstallationDir");
                return dir != null && Directory.Exists(dir) ? dir : AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static bool DebugMode()
        {
            return IsYes(Setting("DebugMode"));
        }

        public static bool IsMetricsEnabled()
        {
            return IsYes(Setting("MetricsEnabled"));
        }

        public string KeepInstallerFile
        {
            get { return Setting("KeepInstallerFile") ?? "NO"; }
        }

        /// <summary>
        /// RepositoryLocations, entries separated by ';': a folder, or SUPPORTCENTER.
        /// </summary>
        public string[] AryStrLocalRepositories
        {
            get
            {
                string value = Setting("RepositoryLocations");
                return value == null ? null : value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static bool IsYes(string value)
        {
            return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase);
        }

        private static string Setting(string name)
        {
            return RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, KEY_GENERAL, name);
        }
    }
}
