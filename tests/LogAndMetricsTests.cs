/*
 * Tests the logger and the metric recorder against the registry and app data folder that
 * EngineTest resets before every test. LogTests forces a fresh TvsuLogger by clearing its static
 * instance, so each new logger reads the registry Log key as it stands at that moment.
 * MetricsTests control metrics through the General registry settings and check only the
 * metrics.log lines written since the test began.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvt.Util;
using Xunit;

namespace Tvsu.Tests
{
    public class LogTests : EngineTest
    {
        /// <summary>
        /// A newly created logger reads this key under HKLM: FileName gives the base of the log
        /// file name, and Level gives the lowest level that is written.
        /// </summary>
        private const string LOG_KEY = @"Software\Evritra\System Update\Preferences\UCSettings\Log";

        /// <summary>
        /// A new logger, as at the start of a new process.
        /// </summary>
        private static TvsuLogger StartLogger()
        {
            // Nulling the private static instance field makes the next Instance call build a new
            // logger, which picks up the registry values written just before.
            typeof(TvsuLogger).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return TvsuLogger.Instance;
        }

        [Fact]
        public void LoggerWritesAStampedFileInTheLogsFolderAtTheRegistryLevelAndRemovesOldFiles()
        {
            string logs = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"logs\");
            Directory.CreateDirectory(logs);
            string old = Path.Combine(logs, "old.log");
            File.WriteAllText(old, "old");
            // The file is dated four days back so that the new logger deletes it when it starts,
            // which the first assertion below checks.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY))
            {
                key.SetValue("FileName", "engine.log");
                key.SetValue("Level", "warning");
            }
            try
            {
                TvsuLogger logger = StartLogger();
                logger.Info("an info line");
                logger.Warning("a warning line");

                Assert.False(File.Exists(old));
                // Single throws unless exactly one file matches, so exactly one file may carry the
                // FileName base followed by an underscore and twelve digits.
                string file = Directory.GetFiles(logs).Single(f => Regex.IsMatch(Path.GetFileName(f), @"^engine_\d{12}\.log$"));
                string text = File.ReadAllText(file);
                Assert.Contains("a warning line", text);
                // With Level set to warning, the info line must not reach the file.
                Assert.DoesNotContain("an info line", text);

                // Without the key, the logger falls back to the tvsu base name.
                Registry.LocalMachine.DeleteSubKeyTree(LOG_KEY);
                StartLogger().Info("default name");
                Assert.Contains(Directory.GetFiles(logs), f => Regex.IsMatch(Path.GetFileName(f), @"^tvsu_\d{12}\.log$"));
            }
            finally
            {
                // The false argument keeps DeleteSubKeyTree from throwing when the key is already
                // gone, and restarting the logger leaves a default one for the tests that follow.
                Registry.LocalMachine.DeleteSubKeyTree(LOG_KEY, false);
                StartLogger();
            }
        }

        [Fact]
        public void LogLevelTakesAnySpellingAndFallsBackToInfo()
        {
            string[] levels = { "SEVERE", "fine", "", "nonsense" };
            // Each element sets the static LogLevel and reads it straight back, so the array shows
            // how each spelling is normalized: "SEVERE" becomes "Severe", and both the empty
            // string and an unknown name read back as "Info".
            string[] read = levels.Select(level => { TvsuLogger.LogLevel = level; return TvsuLogger.LogLevel; }).ToArray();

            Assert.Equal(new[] { "Severe", "Fine", "Info", "Info" }, read);
            // LogLevel is static state shared by every test, so the test clears it before it ends.
            TvsuLogger.LogLevel = null;
        }
    }

    public class MetricsTests : EngineTest
    {
        [Fact]
        public void NothingButTheMetricsSwitchIsRecordedWhileMetricsAreOff()
        {
            // Metrics are off here because EngineTest deletes the settings tree, so no
            // MetricsEnabled value exists.
            MetricCollection.AppOpened("manual");
            MetricCollection.CheckForUpdates("manual", "local", "success");
            MetricCollection.InstallUpdate("manual", "id", "name", "Critical", "success", "LOCAL", "1,2", "admin");
            MetricCollection.Exception("boom");
            MetricCollection.ScheduledUpdates("on", "critical", "notify");
            MetricCollection.UpdateMetricsStatus("off");

            // Substring drops whatever precedes the event name, and the result shows that the
            // status change is the only event recorded while metrics are off.
            Assert.Equal(new[] { "ChangeMetricsStatus MetricsStatus=off" }, MetricLines().Select(l => l.Substring(l.IndexOf(" Change") + 1)).ToArray());
        }

        [Fact]
        public void EachEventIsRecordedWithItsDimensionsWhileMetricsAreOn()
        {
            Setting("MetricsEnabled", "YES");
            MetricCollection.CheckForUpdates("manual", "local", "success");
            // A repository type of SUPPORTCENTER is written as RepoType=support, and PRELOAD in
            // the next call is written as local, while the other values appear as given.
            MetricCollection.InstallUpdate("manual", "a", "A", "Critical", "success", "SUPPORTCENTER", "none,2", "admin");
            MetricCollection.InstallUpdate("manual", "b", "B", "Optional", "canceled", "PRELOAD", "1,2", "user");

            string[] lines = MetricLines();
            Assert.EndsWith("CheckForUpdates LaunchMode=manual;RepoType=local;CheckResult=success", lines[0]);
            Assert.EndsWith("InstallUpdate LaunchMode=manual;RepoType=support;UpdateId=a;UpdateName=A;UpdateSeverity=Critical;"
                + "UpdateResult=success;UpdateVersions=none,2;PrivLevel=admin", lines[1]);
            Assert.Contains("RepoType=local;UpdateId=b", lines[2]);
        }

        [Fact]
        public void LaunchModeIsStoredAndSelfUpdateNeedsBothRegistryValues()
        {
            Setting("MetricsEnabled", "YES");
            MetricCollection.LaunchMode = "scheduler";
            Setting("UTS_RC_CODE", "0");
            // With only UTS_RC_CODE present, SelfUpdate records nothing, because it needs
            // UTS_VERSION as well.
            MetricCollection.SelfUpdate();
            Assert.Empty(MetricLines());

            Setting("UTS_VERSION", "5.1");
            MetricCollection.SelfUpdate();

            // Assigning LaunchMode also stores the value in the General registry key.
            Assert.Equal("scheduler", RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, GENERAL, "LaunchMode"));
            Assert.EndsWith("SelfUpdate LaunchMode=scheduler;UpdateResult=0;UpdateVersions=5.1", MetricLines().Single());
        }

        [Fact]
        public void RepoTypeComesFromTheFirstRepositoryEntry()
        {
            Setting("RepositoryLocations", "SupportCenter;/srv/repo");
            // An empty assignment makes the getter derive the type from the first
            // semicolon-separated entry of RepositoryLocations, matched case-insensitively:
            // SupportCenter gives support, and /srv/repo gives local.
            MetricCollection.RepoType = "";
            Assert.Equal("support", MetricCollection.RepoType);

            Setting("RepositoryLocations", "/srv/repo;SUPPORTCENTER");
            MetricCollection.RepoType = "";
            Assert.Equal("local", MetricCollection.RepoType);
        }
    }
}
