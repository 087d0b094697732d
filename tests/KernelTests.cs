/*
 * Drives ProgressThreadEService, aliased Kernel, as a service host would, with the real SDK and
 * engine underneath. The constructor sets the progress and result file paths, service mode and the
 * repository location before each test. Searches and installs are then started on the kernel, and
 * progress is read back from the XML file it saves. Slow installs run on a separate thread so that
 * Stop and Pause land while the SDK task is installing. The thread status rules, failure codes and
 * update filter are checked against tables of expected results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Tvsu.Beans;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvsukernel.Logic;
using Tvt.XmlPackageProcessor;
using Xunit;
using Kernel = Tvsukernel.Logic.ProgressThreadEService;

namespace Tvsu.Tests
{
    /// <summary>
    /// ProgressThreadEService as a host calls it, on the real SDK and engine.
    /// </summary>
    public class KernelTests : EngineTest
    {
        /// <summary>
        /// Both files sit in a folder beside the repository, Repository plus "-out", rather than
        /// inside it.
        /// </summary>
        private readonly string progressFile;
        private readonly string resultFile;

        public KernelTests()
        {
            progressFile = Path.Combine(Repository + "-out", "progress.xml");
            resultFile = Path.Combine(Repository + "-out", "DownloadAndInstall.xml");
            // These members are static, so every test's constructor sets them again for its own
            // repository.
            CommandLineParameters.StrProgressFileForEService = progressFile;
            CommandLineParameters.StrXmlFileForEService = resultFile;
            EnvironmentManager.BEServiceMode = true;
            Setting("RepositoryLocations", Repository);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 50 ms, about 15 seconds. It then checks once more, so a
            // condition that is still false fails the test instead of returning quietly.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Stage and Percentage of the progress file, or null while there is none to read.
        /// </summary>
        private string Progress()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // FileShare.ReadWrite, as the reading service opens it: the kernel may be saving it.
                using (StreamReader reader = new StreamReader(new FileStream(progressFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    doc.LoadXml(reader.ReadToEnd());
                }
                // Any failure gives null: a missing or half-written file, or a missing Stage or
                // Percentage node whose null InnerText access throws and is caught.
                return doc.SelectSingleNode("//Stage").InnerText + " " + doc.SelectSingleNode("//Percentage").InnerText;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A search whose progress thread has ended.
        /// </summary>
        private Update[] Search()
        {
            Update[] found = new Kernel(Kernel.ProgressType.SEARCH).StartSearch();
            WaitFor(() => Progress() == "Search 100");
            return found;
        }

        [Fact]
        public void SearchFindsEveryPackageFolderAndEndsAtOneHundred()
        {
            // alpha names beta as a coreq; the search must return both and attach an update with
            // id beta to alpha's Detector.CoreqUpdates.
            MakePackage("alpha", "exit 0", coreq: "beta");
            MakePackage("beta", "exit 0");

            Update[] found = Search();

            Assert.Equal(new[] { "alpha", "beta" }, found.Select(u => u.Id).OrderBy(id => id).ToArray());
            Assert.Equal("beta", found.Single(u => u.Id == "alpha").Detector.CoreqUpdates.Single().Id);
        }

        [Theory]
        [InlineData("missing", "localrepository_connection_failure_exception")]
        [InlineData("SUPPORTCENTER", "helpcenter_service_disable_exception")]
        [InlineData("malformed", "localrepository_database_exception")]
        public void FailedSearchGivesNullAndRecordsTheFailure(string repository, string rc)
        {
            Setting("MetricsEnabled", "YES");
            // The "<Package>" descriptor is not well-formed XML. It is read only in the malformed
            // row, whose location is Repository itself. The missing row points at a folder that
            // does not exist, and SUPPORTCENTER is passed as it stands.
            Directory.CreateDirectory(Path.Combine(Repository, "broken"));
            File.WriteAllText(Path.Combine(Repository, "broken", Update.DESCRIPTOR_FILE), "<Package>");
            Setting("RepositoryLocations", repository == "malformed" ? Repository : repository == "missing" ? Path.Combine(Repository, "none") : repository);

            Assert.Null(new Kernel(Kernel.ProgressType.SEARCH).StartSearch());
            WaitFor(() => Progress() == "Search 100");
            Assert.Contains(MetricLines(), l => l.Contains(" CheckForUpdates ") && l.EndsWith(";CheckResult=failure(rc=" + rc + ")"));
        }

        [Fact]
        public void DownloadAndInstallCopiesInstallsAndWritesEachResult()
        {
            MakePackage("alpha", "exit 0");
            MakePackage("beta", "exit 1");
            // MakePackage returns the package folder, so gamma loses its installer while beta's
            // script exits 1.
            File.Delete(Path.Combine(MakePackage("gamma", "exit 0"), "install.sh"));
            Update[] found = Search();
            Kernel kernel = new Kernel(Kernel.ProgressType.INSTALL, found);

            kernel.StartDownloadAndInstall();

            // LocalPath is joined by plain concatenation, so it must end in a separator for
            // readme.txt to be found.
            Assert.All(found, u => Assert.True(File.Exists(u.LocalPath + "readme.txt")));
            Dictionary<string, UpdateStatus> details = kernel.UpdateDetails.ToDictionary(u => u.Id, u => u.Status);
            Assert.Equal(UpdateStatus.INSTALL_SUCCESSFUL, details["alpha"]);
            Assert.Equal(UpdateStatus.INSTALL_FAILED, details["beta"]);
            Assert.Equal(UpdateStatus.DOWNLOAD_FAILED, details["gamma"]);
            // Each string pairs one id's Download result with its InstallResult result. gamma,
            // with no installer, fails both, and beta downloads but fails to install.
            string[] expected = { "DOWNLOAD_SUCCESSFUL INSTALL_SUCCESSFUL", "DOWNLOAD_SUCCESSFUL INSTALL_FAIL", "DOWNLOAD_FAIL INSTALL_FAIL" };
            Assert.Equal(expected, new[] { "alpha", "beta", "gamma" }.Select(id =>
                Attribute(resultFile, "//Download/Package[@id='" + id + "']", "result") + " " + Attribute(resultFile, "//InstallResult/Package[@id='" + id + "']", "result")).ToArray());
            Assert.NotEmpty(Attribute(resultFile, "//InstallResult/Package[@id='beta']", "Date"));
            Assert.True(int.Parse(Attribute(resultFile, "//InstallResult", "Progress")) > 0);
            Assert.StartsWith("DownloadAndInstall ", Progress());
        }

        /// <summary>
        /// Starts a download-and-install of a package that takes a second to install and one after
        /// it, and waits until the first one is installing.
        /// </summary>
        private Thread StartSlowInstall(Kernel kernel)
        {
            // StartDownloadAndInstall runs on its own thread while the test polls until the SDK's
            // current task belongs to InstallerGroup. Only then do the callers use Stop or Pause.
            Thread thread = new Thread(kernel.StartDownloadAndInstall);
            thread.Start();
            WaitFor(() =>
            {
                TaskEvent task = SuSdk.Instance.getCurrentTaskProgress();
                return task != null && task.Event.GroupProcessName == "InstallerGroup";
            });
            return thread;
        }

        [Fact]
        public void StopDuringACriticalSearchStepKeepsTheSearchFromStarting()
        {
            MakePackage("alpha", "exit 0");
            Kernel kernel = new Kernel(Kernel.ProgressType.SEARCH);

            // Stop on a search kernel that has not started answers CancelingCriticalProcess. The
            // search that follows must then return null without writing a progress file.
            Assert.Equal(Kernel.ThreadStatus.CancelingCriticalProcess, kernel.Stop());
            Assert.Null(kernel.StartSearch());
            Assert.False(File.Exists(progressFile));
        }

        [Fact]
        public void StopFromSafeCloseCancelsTheSdkTask()
        {
            MakePackage("slow", "sleep 1");
            MakePackage("zlast", "exit 0");
            // Sorting by id puts "slow", which sleeps a second, ahead of "zlast", so Stop lands
            // while slow is installing.
            Kernel kernel = new Kernel(Kernel.ProgressType.INSTALL, Search().OrderBy(u => u.Id).ToArray());
            Thread thread = StartSlowInstall(kernel);

            Assert.Equal(Kernel.ThreadStatus.CancelSuccessful, kernel.Stop());
            thread.Join();

            Assert.Equal(UpdateStatus.INSTALL_FAILED, kernel.UpdateDetails.Single(u => u.Id == "zlast").Status);
            Assert.Equal(Kernel.ThreadStatus.CancelSuccessful, kernel.ThreadStatusType);
        }

        [Theory]
        [InlineData(Kernel.ProgressType.SEARCH, new[] { Kernel.ThreadStatus.CancelSuccessful, Kernel.ThreadStatus.SafeClose, Kernel.ThreadStatus.ProcessFinishedAlready }, Kernel.ThreadStatus.CancelingCriticalProcess)]
        [InlineData(Kernel.ProgressType.INSTALL, new[] { Kernel.ThreadStatus.CancelSuccessful, Kernel.ThreadStatus.CriticalProcessRunning, Kernel.ThreadStatus.ProcessFinishedAlready }, Kernel.ThreadStatus.CancelSuccessful)]
        [InlineData(Kernel.ProgressType.INSTALL, new[] { Kernel.ThreadStatus.ProcessFinishedAlready, Kernel.ThreadStatus.CancelSuccessful }, Kernel.ThreadStatus.ProcessFinishedAlready)]
        [InlineData(Kernel.ProgressType.SEARCH, new[] { Kernel.ThreadStatus.SafeClose, Kernel.ThreadStatus.CriticalProcessRunning, Kernel.ThreadStatus.ProcessFinishedAlready }, Kernel.ThreadStatus.ProcessFinishedAlready)]
        public void ThreadStatusRules(Kernel.ProgressType type, Kernel.ThreadStatus[] requests, Kernel.ThreadStatus expected)
        {
            // Each row applies its requests in order to a fresh kernel and names the status that
            // must remain. For example, an install given ProcessFinishedAlready then
            // CancelSuccessful keeps ProcessFinishedAlready.
            Kernel kernel = type == Kernel.ProgressType.SEARCH ? new Kernel(type) : new Kernel(type, new Update[0]);
            // Found by name through reflection, so a renamed or re-typed SetThreadStatus fails
            // here at run time.
            MethodInfo set = typeof(Kernel).GetMethod("SetThreadStatus", BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (Kernel.ThreadStatus request in requests)
            {
                set.Invoke(kernel, new object[] { request });
            }

            Assert.Equal(expected, kernel.ThreadStatusType);
        }

        [Fact]
        public void PauseWorksOnlyWhileATaskRuns()
        {
            Kernel kernel = new Kernel(Kernel.ProgressType.INSTALL, new Update[0]);
            // With no SDK task running, both the kernel's Pause and the SDK's PauseCurrentTask
            // must return false.
            Assert.False(kernel.Pause(true));
            Assert.False(SuSdk.Instance.PauseCurrentTask(false));

            MakePackage("slow", "sleep 1");
            MakePackage("zlast", "exit 0");
            kernel = new Kernel(Kernel.ProgressType.INSTALL, Search().OrderBy(u => u.Id).ToArray());
            Thread thread = StartSlowInstall(kernel);
            // During the slow install, pausing and resuming must both succeed, and the resumed run
            // must still install every update.
            Assert.True(kernel.Pause(true));
            Assert.True(kernel.Pause(false));
            thread.Join();

            Assert.All(kernel.UpdateDetails, u => Assert.Equal(UpdateStatus.INSTALL_SUCCESSFUL, u.Status));
        }

        [Fact]
        public void PausedSearchWaitsBetweenFoldersAndCancelStopsIt()
        {
            MakePackage("alpha", "exit 0");
            MakePackage("beta", "exit 0");
            Update[] found = null;
            // The callback pauses the SDK task. With two package folders, progress stands at 50
            // after the first one.
            Thread search = new Thread(() => found = SuSdk.Instance.GetApplicableUpdates(folder => SuSdk.Instance.PauseCurrentTask(true), null));
            search.Start();
            WaitFor(() => SuSdk.Instance.getCurrentTaskProgress() != null && SuSdk.Instance.getCurrentTaskProgress().Progress == 50);
            // Progress must not move during 300 ms while paused, and CancelCurrentTask must then
            // end the search with a null result.
            Thread.Sleep(300);
            Assert.Equal(50, SuSdk.Instance.getCurrentTaskProgress().Progress);

            SuSdk.Instance.CancelCurrentTask();
            search.Join();

            Assert.Null(found);
        }

        /// <summary>
        /// Pairs each failure with the code HandleResultStatus must give. CatalogErrorException is
        /// told apart by its message, so "CRC Match Failed" gives the CRC code and the same words
        /// in lower case do not. A FileNotFoundException gives file_not_found_exception only for
        /// the SocksSSLConnector.dll message, and null gives an empty string.
        /// </summary>
        public static IEnumerable<object[]> Failures()
        {
            yield return new object[] { new EgatherException("x"), "egater_exceprion" };
            yield return new object[] { new HelloProcessException("x"), "mapping_interface_exceprion" };
            yield return new object[] { new Tvt.FileDownloader.CertificateValidationException("x"), "certificate_validation_exceprion" };
            yield return new object[] { new Tvt.FileDownloader.DownloadException("x"), "download_exceprion" };
            yield return new object[] { new Tvt.FileDownloader.ConnectException("x"), "connect_exceprion" };
            yield return new object[] { new Tvt.FileDownloader.NotEnoughDiskSpace("x"), "not_enoughdiskspace" };
            yield return new object[] { new Tvt.ConnectionSettings.ProxyAuthenticationException("x"), "proxy_authentication_exception" };
            yield return new object[] { new Tvt.ConnectionSettings.SocksConnectionException("x"), "proxy_connection_exception" };
            yield return new object[] { new Tvt.ConnectionSettings.AutoScriptEvaluationException("x"), "autoscript_evaluation_exception" };
            yield return new object[] { new Tvt.Helpcenter.Quest.UnknownException("x"), "helpcenter_service_disable_exception" };
            yield return new object[] { new Tvt.Helpcenter.Quest.NoResultsFoundException("x"), "up_to_date" };
            yield return new object[] { new PackageContentServerProtocolException("x"), "helpcenter_invalid_server_exception" };
            yield return new object[] { new Tvt.Helpcenter.Quest.CatalogNotFoundException("x"), "catalog_not_found_exception" };
            yield return new object[] { new Tvt.Helpcenter.Quest.CatalogErrorException("CRC Match Failed"), "catalog_crc_error_exception" };
            yield return new object[] { new Tvt.Helpcenter.Quest.CatalogErrorException("crc match failed"), "catalog_error_exception" };
            yield return new object[] { new FileNotFoundException("Could not load SocksSSLConnector.dll"), "file_not_found_exception" };
            yield return new object[] { new FileNotFoundException("other.dll"), "unknown_exception" };
            yield return new object[] { null, "" };
        }

        [Theory]
        [MemberData(nameof(Failures))]
        public void HandleResultStatusNamesEachFailure(Exception failure, string expected)
        {
            Assert.Equal(expected, Kernel.HandleResultStatus(failure));
        }

        /// <summary>
        /// A default candidate is visible, RECOMMENDED and in PICK_LIST; each argument changes one
        /// of these, while the id "id" and the path /repo/id stay fixed.
        /// </summary>
        private static Update Candidate(bool hide = false, UpdateStatus status = UpdateStatus.PICK_LIST, SeverityType severity = SeverityType.RECOMMENDED)
        {
            Package package = new Package { Id = "id", Hide = hide, Severity = new Severity { Type = severity } };
            return new Update(package, "/repo/id", RepositoryTypes.LOCAL) { Status = status };
        }

        [Fact]
        public void OnlyAVisibleNotInstalledNonOptionalUpdateCounts()
        {
            // Hidden, Installed, Installing and OPTIONAL candidates must not count, and neither
            // may an empty array. One default candidate is enough to give true even beside a
            // hidden one.
            Assert.False(Kernel.IsNotAllDeferOrHiddenUpdates(new[]
            {
                Candidate(hide: true), Candidate(status: UpdateStatus.Installed), Candidate(status: UpdateStatus.Installing),
                Candidate(severity: SeverityType.OPTIONAL)
            }));
            Assert.False(Kernel.IsNotAllDeferOrHiddenUpdates(new Update[0]));
            Assert.True(Kernel.IsNotAllDeferOrHiddenUpdates(new[] { Candidate(hide: true), Candidate() }));
        }
    }
}
