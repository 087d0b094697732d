/*
 * Provides a base for engine tests that isolates each test from the machine and from earlier
 * tests, plus helpers that build test inputs. The static constructor points the all-users profile
 * and the registry path at a temporary Root once per run. Each instance constructor then wipes the
 * settings tree, the Run value and the session folders, and notes how long metrics.log already is.
 * Tests write settings with Setting, build packages with MakePackage, turn them into downloaded
 * updates with Downloaded, and read results with MetricLines and Attribute. Parallel runs are
 * disabled because all tests share this registry, environment and log state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tvsu.Tests
{
    /// <summary>
    /// Every test starts with its own repository folder, no settings in the registry, no
    /// downloaded packages and no Run value; the app data folder and registry of the whole run lie
    /// in a temporary folder.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        public const string GENERAL = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General";
        public const string RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\";
        /// <summary>
        /// Because the field is static, there is one GUID-named folder per test run, shared by all
        /// tests.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "tvsu-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// As an instance field, this gives each test a fresh and empty repository folder.
        /// </summary>
        protected readonly string Repository = Path.Combine(Root, "repo-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This holds the number of metrics.log lines that existed when the test started; the file
        /// is never cleared, so MetricLines skips this many lines.
        /// </summary>
        private readonly int metricLinesBefore;
        /// <summary>
        /// The directory is captured at construction so that Dispose can undo any change of working
        /// directory a test makes.
        /// </summary>
        private readonly string startFolder = Directory.GetCurrentDirectory();

        static EngineTest()
        {
            // These are set in the static constructor so that they are in place before any test
            // reads the registry or the app data folder.
            System.Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Path.Combine(Root, "allusers"));
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Path.Combine(Root, "allusers"));
        }

        protected EngineTest()
        {
            // The false argument keeps the delete quiet when the tree is absent, as it is before
            // the first test.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra", false);
            RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKLM, RUN, "ContinueAfterReboot", false);
            foreach (string dir in Directory.GetDirectories(Path.Combine(Root, "allusers"), "*sessionSE*"))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(Repository);
            EnvironmentManager.BEServiceMode = false;
            metricLinesBefore = AllMetricLines().Length;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(startFolder);
        }

        protected static string AppData(string name)
        {
            return Path.Combine(EnvironmentManager.GetAppDataFolder(), name);
        }

        protected static void Setting(string name, string value)
        {
            RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKLM, GENERAL, name, value);
        }

        private static string[] AllMetricLines()
        {
            // A missing file counts as no lines.
            return File.Exists(AppData("metrics.log")) ? File.ReadAllLines(AppData("metrics.log")) : new string[0];
        }

        /// <summary>
        /// The metric events recorded since the test began.
        /// </summary>
        protected string[] MetricLines()
        {
            return AllMetricLines().Skip(metricLinesBefore).ToArray();
        }

        /// <summary>
        /// A package folder in the test's repository whose installer is the given shell script.
        /// </summary>
        protected string MakePackage(string id, string script, string severity = "RECOMMENDED", string reboot = "NONE",
            string coreq = null, bool hide = false)
        {
            string dir = Path.Combine(Repository, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "install.sh"), script);
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "readme of " + id);
            File.WriteAllText(Path.Combine(dir, "license.txt"), "license of " + id);
            // This is the hex form of the script's SHA-256 hash: BitConverter gives uppercase
            // pairs joined by dashes, so the bytes 0xAB 0x01 give "AB-01", which becomes "AB01".
            string crc = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(script))).Replace("-", "");
            // Values go in unescaped between single quotes, so id, severity and reboot must hold
            // no quote, < or &; hide is written as lower-case true or false, and the Coreq element
            // appears only when coreq is given.
            File.WriteAllText(Path.Combine(dir, Update.DESCRIPTOR_FILE),
                $"<Package id='{id}' name='{id}' version='2.0' installedVersion='1.0' severity='{severity}' reboot='{reboot}' hide='{hide.ToString().ToLower()}'>"
                + $"<Title>{id} title</Title><Cmdline>sh install.sh</Cmdline><Installer name='install.sh' crc='{crc}'/>"
                + "<Readme name='readme.txt'/><License name='license.txt'/>"
                + (coreq == null ? "" : $"<Coreq id='{coreq}'/>") + "</Package>");
            return dir;
        }

        /// <summary>
        /// The update of a package folder, its files already downloaded into its LocalPath.
        /// </summary>
        protected Update Downloaded(string dir)
        {
            // The update is built as a local-repository update, and its LocalPath is created in
            // case it does not exist yet.
            Update update = new Update(Package.Load(Path.Combine(dir, Update.DESCRIPTOR_FILE)), dir, RepositoryTypes.LOCAL);
            Directory.CreateDirectory(update.LocalPath);
            // Only the files at the top of the package folder are copied, and each copy overwrites
            // an earlier one.
            foreach (string file in Directory.GetFiles(dir))
            {
                File.Copy(file, Path.Combine(update.LocalPath, Path.GetFileName(file)), true);
            }
            return update;
        }

        protected static string Attribute(string file, string xpath, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(file));
            // The cast throws if the xpath selects a node that is not an element; when nothing
            // matches, the method returns null, and a missing attribute gives an empty string from
            // GetAttribute.
            XmlElement node = (XmlElement)doc.SelectSingleNode(xpath);
            return node == null ? null : node.GetAttribute(name);
        }
    }
}
