/*
 * Runs packages through the install process as the SDK does and checks each place an outcome is
 * recorded. Each test builds packages with the shared EngineTest helpers and passes them to Run.
 * Run sets up a session and calls PreProcess, an optional Cancel, Start and PostProcess in that
 * order. The tests then inspect the response statuses, marker files left by package commands, the
 * result XML, the registry Run value and the metrics lines. The cancel rules are checked by
 * calling the private MatchCancelCondition through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tvsu.Beans;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvt.Util;
using Tvt.XmlHelp;
using Xunit;

namespace Tvsu.Tests
{
    /// <summary>
    /// The install process as the SDK runs it: a session, then PreProcess, Start and PostProcess.
    /// </summary>
    public class InstallProcessTests : EngineTest
    {
        /// <summary>
        /// Cancel, when asked for, falls after PreProcess and before Start, so no package command
        /// has started yet. The response is read only after PostProcess, and the deferred test
        /// expects it to list the deferred updates as well.
        /// </summary>
        private static Update[] Run(Update[] install, Update[] deferred = null, bool cancel = false)
        {
            PackageInstallerProcess process = new PackageInstallerProcess();
            process.session = new Session { UpdateRequest = install, DeferredUpdates = deferred };
            process.PreProcess();
            if (cancel)
            {
                process.Cancel();
            }
            process.Start();
            process.PostProcess();
            return (Update[])process.session.UpdateResponse.ToArray(typeof(Update));
        }

        /// <summary>
        /// A package whose command is "touch" plus this path creates the file only if the command
        /// ran; for "second" it is Repository/second.ran. Tests assert that it is absent to prove a
        /// command never ran.
        /// </summary>
        private string Marker(string name)
        {
            return Path.Combine(Repository, name + ".ran");
        }

        [Fact]
        public void InstallRunReportsEachOutcomeInResponseDatabaseResultFileAndMetrics()
        {
            Setting("MetricsEnabled", "YES");
            EnvironmentManager.BEServiceMode = true;
            Update good = Downloaded(MakePackage("good", "exit 0"));
            Update bad = Downloaded(MakePackage("bad", "exit 1"));
            Update empty = Downloaded(MakePackage("empty", "exit 0"));
            // With its command blanked, "empty" has nothing to run; it is expected to end
            // INSTALL_FAILED although its script would exit 0.
            empty.Package.Install.Cmdline[0].Commad = "";
            string results = Path.Combine(Repository, "DownloadAndInstall.xml");
            // The result file is seeded as the service would leave it: an InstallResult with
            // Progress 0 holding one NOT_STARTED Package per id. Only good and bad get an entry,
            // and only theirs are checked afterwards.
            XmlHelp.StrXmlFileForEService = results;
            XmlHelp.CreateXmlDocument(results, "DownloadAndInstall", "utf-8", null);
            XmlHelp.InsertNode(results, "DownloadAndInstall", "InstallResult", true, new Dictionary<string, string> { { "Progress", "0" } }, null, null, null);
            foreach (string id in new[] { "good", "bad" })
            {
                XmlHelp.InsertNode(results, "InstallResult", "Package", true, new Dictionary<string, string> { { "id", id }, { "result", "NOT_STARTED" } }, null, null, null);
            }

            Update[] response = Run(new[] { good, bad, empty });

            Assert.Equal(new[] { UpdateStatus.INSTALL_SUCCESSFUL, UpdateStatus.INSTALL_FAILED, UpdateStatus.INSTALL_FAILED }, response.Select(u => u.Status).ToArray());
            Assert.Equal("INSTALL_SUCCESSFUL", Attribute(AppData("updates.xml"), "//Update[@id='good']", "status"));
            Assert.Equal("INSTALL_FAILED", Attribute(AppData("updates.xml"), "//Update[@id='bad']", "status"));
            Assert.Equal("INSTALL_SUCCESSFUL", Attribute(results, "//InstallResult/Package[@id='good']", "result"));
            // The result file writes a failure as INSTALL_FAIL, not the INSTALL_FAILED used by the
            // response and updates.xml.
            Assert.Equal("INSTALL_FAIL", Attribute(results, "//InstallResult/Package[@id='bad']", "result"));
            Assert.NotEmpty(Attribute(results, "//InstallResult/Package[@id='good']", "Date"));
            Assert.NotEmpty(Attribute(results, "//InstallResult/Package[@id='bad']", "Date"));
            // Only two InstallUpdate lines are expected for the three updates. The spaces around
            // the name match the event field of a metrics line rather than text inside a
            // dimension.
            string[] events = MetricLines().Where(l => l.Contains(" InstallUpdate ")).ToArray();
            Assert.Equal(2, events.Length);
            Assert.Contains(events, l => l.Contains("UpdateId=bad") && l.Contains("UpdateResult=failure rc=1"));
        }

        [Fact]
        public void MissingOrWrongCrcInstallerIsDownloadFailedAndNeverRuns()
        {
            // Both installers would create a marker if they ran. Deleting install.sh leaves
            // "missing" with no installer, and one appended newline changes the other's SHA-256 so
            // that it no longer matches its crc. Both must end DOWNLOAD_FAILED before any command
            // runs.
            Update missing = Downloaded(MakePackage("missing", "touch " + Marker("missing")));
            File.Delete(missing.LocalPath + "install.sh");
            Update changed = Downloaded(MakePackage("changed", "touch " + Marker("changed")));
            File.AppendAllText(changed.LocalPath + "install.sh", "\n");

            Update[] response = Run(new[] { missing, changed });

            Assert.All(response, u => Assert.Equal(UpdateStatus.DOWNLOAD_FAILED, u.Status));
            Assert.False(File.Exists(Marker("missing")) || File.Exists(Marker("changed")));
        }

        [Fact]
        public void FailedCoreqKeepsItsDependentFromRunning()
        {
            // The dependent is passed ahead of its coreq and names it through
            // Detector.CoreqUpdates. The coreq exits 1, so the dependent must end INSTALL_FAILED
            // without its command ever creating the marker.
            Update coreq = Downloaded(MakePackage("coreq", "exit 1"));
            Update dependent = Downloaded(MakePackage("dependent", "touch " + Marker("dependent")));
            dependent.Detector.CoreqUpdates = new[] { coreq };

            Run(new[] { dependent, coreq });

            Assert.Equal(UpdateStatus.INSTALL_FAILED, dependent.Status);
            Assert.False(File.Exists(Marker("dependent")));
        }

        [Fact]
        public void DownloadOnlyUpdatesAreDeferred()
        {
            // "later" is only in the deferred list, yet the response must hold it as DEFERRED with
            // a non-zero DeferredDate.
            Update later = Downloaded(MakePackage("later", "exit 0"));

            Update[] response = Run(new[] { Downloaded(MakePackage("now", "exit 0")) }, new[] { later });

            Assert.Equal(UpdateStatus.DEFERRED, response.Single(u => u.Id == "later").Status);
            Assert.NotEqual(0, later.DeferredDate);
        }

        [Fact]
        public void CancelBeforeStartFailsEveryUpdateAsCanceled()
        {
            // Cancel comes before Start, so both updates end INSTALL_FAILED, the marker of "one"
            // is absent, and metrics hold one canceled result per update, two in all.
            Setting("MetricsEnabled", "YES");
            Update[] updates = { Downloaded(MakePackage("one", "touch " + Marker("one"))), Downloaded(MakePackage("two", "exit 0")) };

            Update[] response = Run(updates, cancel: true);

            Assert.All(response, u => Assert.Equal(UpdateStatus.INSTALL_FAILED, u.Status));
            Assert.False(File.Exists(Marker("one")));
            Assert.Equal(2, MetricLines().Count(l => l.Contains("UpdateResult=canceled")));
        }

        [Fact]
        public void ForcedRebootPackageSavesTheRestForAfterRebootAndAFailureCleansTheRunValue()
        {
            // The first reboot package installs, and the second is held as INSTALL_AFTER_REBOOT
            // without running. The Run value ContinueAfterReboot must then restart Tvsu.exe with
            // CONTINUEINSTALL SHOWGUI. The value persists into the second run, where a failing
            // SHUTDOWN package ahead of a FORCED one must delete it.
            Update first = Downloaded(MakePackage("first", "exit 0", reboot: "FORCED"));
            Update second = Downloaded(MakePackage("second", "touch " + Marker("second"), reboot: "FORCED"));
            Update hidden = Downloaded(MakePackage("hidden", "exit 0", hide: true));

            Run(new[] { Downloaded(MakePackage("hidden0", "exit 0", hide: true)), hidden, first, second });

            Assert.Equal(UpdateStatus.INSTALL_SUCCESSFUL, hidden.Status);
            Assert.Equal(UpdateStatus.INSTALL_SUCCESSFUL, first.Status);
            Assert.Equal(UpdateStatus.INSTALL_AFTER_REBOOT, second.Status);
            Assert.False(File.Exists(Marker("second")));
            Assert.EndsWith("Tvsu.exe\" CONTINUEINSTALL SHOWGUI", RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, RUN, "ContinueAfterReboot"));

            Update failing = Downloaded(MakePackage("failing", "exit 1", reboot: "SHUTDOWN"));
            Run(new[] { failing, Downloaded(MakePackage("after", "exit 0", reboot: "FORCED")) });

            Assert.Null(RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM, RUN, "ContinueAfterReboot"));
        }

        [Fact]
        public void InstallOrderPutsCoreqsFirstAndRebootPackagesLastWithKeyPackageBeforeThem()
        {
            // Each command appends its name to order.log, so the file records the real run order.
            // Given reboot, key, dependent, coreq, the run must give coreq, dependent, key,
            // reboot.
            string order = Path.Combine(Repository, "order.log");
            Update reboot = Downloaded(MakePackage("reboot", "echo reboot >> " + order, reboot: "FORCED"));
            Update key = Downloaded(MakePackage("key", "echo key >> " + order, severity: "KEY"));
            Update dependent = Downloaded(MakePackage("dependent", "echo dependent >> " + order));
            Update coreq = Downloaded(MakePackage("coreq", "echo coreq >> " + order));
            dependent.Detector.CoreqUpdates = new[] { coreq };

            Run(new[] { reboot, key, dependent, coreq });

            Assert.Equal(new[] { "coreq", "dependent", "key", "reboot" }, File.ReadAllLines(order));
        }

        [Theory]
        [InlineData("NO", false)]
        [InlineData("YES", true)]
        public void SuccessfulInstallCleansThePackageFolder(string keepInstaller, bool installerKept)
        {
            // The command writes temp.log and makes sub by relative path. After success only
            // license.txt, package.xml and readme.txt may remain in the folder, plus install.sh
            // when KeepInstallerFile is YES.
            Setting("KeepInstallerFile", keepInstaller);
            Update update = Downloaded(MakePackage("clean", "echo x > temp.log; mkdir sub"));

            Run(new[] { update });

            Assert.Equal(UpdateStatus.INSTALL_SUCCESSFUL, update.Status);
            string[] expected = installerKept
                ? new[] { "install.sh", "license.txt", "package.xml", "readme.txt" }
                : new[] { "license.txt", "package.xml", "readme.txt" };
            Assert.Equal(expected, Directory.GetFileSystemEntries(update.LocalPath).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData(1618, "app", "run.exe", true)]
        [InlineData(-1, "bios_x", "run.exe", true)]
        [InlineData(-10, "BIOS_x", "run.exe", true)]
        [InlineData(-10, "app", "fix.MSU", false)]
        [InlineData(-1, "app", "fix.MSU", true)]
        [InlineData(1, "bios_x", "fix.msu", false)]
        public void ReturnCodesCountedAsCanceled(int rc, string name, string command, bool canceled)
        {
            // The rows expect 1618 to count as canceled for an ordinary package, and -1 and -10 to
            // count for a package named bios_x in either case. For an .MSU command of another
            // package, -1 counts but -10 does not. A return code of 1 does not count even for a
            // bios package with a .msu command.
            Update update = Downloaded(MakePackage("rc", "exit 0"));
            update.Package.Name = name;
            update.Package.Install.Cmdline[0].Commad = command;
            // MatchCancelCondition is private and is found by name. Renaming it or changing its
            // (int, Update) parameters fails this test at run time, not at build time.
            MethodInfo match = typeof(PackageInstallerProcess).GetMethod("MatchCancelCondition", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(canceled, match.Invoke(new PackageInstallerProcess(), new object[] { rc, update }));
        }
    }
}
