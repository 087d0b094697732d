// Stand-in for the maker's Tvt.Util library: registry access, the installer CRC check, the
// Windows version test, file copy and delete, and the reboot flag.
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Tvt.Util
{
    public static class RegistryUtilities
    {
        // Only the local machine hive is used; HKLM is its short name.
        public enum REGUTIL_KEYS { HKEY_LOCAL_MACHINE, HKLM = HKEY_LOCAL_MACHINE }

        public static void WriteRegistryValue(REGUTIL_KEYS key, string subKey, string name, string value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(subKey.TrimEnd('\\')))
            {
                regKey.SetValue(name, value);
            }
        }

        public static void DeleteRegName(REGUTIL_KEYS key, string subKey, string name, bool throwOnMissingValue)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(subKey.TrimEnd('\\'), true))
            {
                if (regKey != null)
                {
                    regKey.DeleteValue(name, throwOnMissingValue);
                }
            }
        }

        public static string ReadSZ(REGUTIL_KEYS key, string subKey, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(subKey.TrimEnd('\\')))
            {
                return regKey == null ? null : regKey.GetValue(name) as string;
            }
        }
    }

    public static class StringUtil
    {
        /// <summary>
        /// True when the file's SHA-256, written in hex, equals crc; case is ignored.
        /// </summary>
        public static bool CheckFileCRC(string path, string crc)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hash, crc, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public static class Tools
    {
        public static bool IsWin8()
        {
            Version version = Environment.OSVersion.Version;
            return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major == 6 && (version.Minor == 2 || version.Minor == 3);
        }
    }

    public static class DiskUtilities
    {
        public static void CopyFile(string source, string destination)
        {
            File.Copy(source, destination, true);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }
    }

    public static class ExitWindows
    {
        public static bool BNeedReboot;
    }
}
