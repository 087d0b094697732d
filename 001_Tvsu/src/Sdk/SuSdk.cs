/*
 * Runs one task at a time on a shared singleton. Begin takes the single slot by creating the
 * current event, and End clears it in a finally, so starting a second task while one runs throws.
 * A search walks each repository's package folders in name order and links co-requisites by id. An
 * install copies each package's files from its repository folder into LocalPath, then runs a
 * PackageInstallerProcess. Other threads read progress, pause or cancel under the sync lock; the
 * worker checks Canceled before each folder or file and waits there while paused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Sdk.Event;
using Tvsu.UNC_Authenticator;
using Tvt.FileDownloader;
using Tvt.Helpcenter.LocalRepository;
using Tvt.Helpcenter.LocalRepositoryIndexProcessor;
using Tvt.Util;
using Tvt.XmlHelp;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Sdk
{
    /// <summary>
    /// The progress of the running task: 0 to 100, and the event of its current step.
    /// </summary>
    public class TaskEvent
    {
        public int Progress { get; set; }
        public IEvent Event { get; set; }
    }

    /// <summary>
    /// The system's properties, asked for before a search; the kernel reads none of them.
    /// </summary>
    public class SystemProperties
    {
    }

    /// <summary>
    /// The engine's entry point: a search or a download-and-install, one task at a time. Progress,
    /// pause and cancel may be asked for from other threads while a task runs.
    /// </summary>
    public class SuSdk
    {
        private static readonly SuSdk instance = new SuSdk();
        private readonly object sync = new object();
        /// <summary>
        /// Not null exactly between Begin and End; IsTaskRunning and the progress, pause and cancel
        /// calls all test it.
        /// </summary>
        private ProcessEvent current;
        /// <summary>
        /// Null until the install phase starts, so progress comes from current while folders are
        /// searched or files are copied.
        /// </summary>
        private AbstractProcess process;
        /// <summary>
        /// Stays set until the next Begin, so every later Canceled check in the same task returns
        /// true.
        /// </summary>
        private bool canceled;
        private bool paused;

        public static SuSdk Instance
        {
            get { return instance; }
        }

        public SystemProperties GetSystemProperties()
        {
            return new SystemProperties();
        }

        /// <summary>
        /// Reads the package folders of each repository entry; null when the search is canceled.
        /// </summary>
        public Update[] GetApplicableUpdates(searchingFolderDelegate searchingFolder, downloadingDelegate downloading)
        {
            // Begin is called outside the try, so when it throws because another task is running,
            // End does not clear that task's state.
            Begin("SearchGroup");
            try
            {
                List<Update> updates = new List<Update>();
                // With no RepositoryLocations setting there is nothing to read, and the search
                // returns an empty array.
                string[] repositories = EnvironmentManager.Instance.AryStrLocalRepositories ?? new string[0];
                for (int r = 0; r < repositories.Length; r++)
                {
                    if (string.Equals(repositories[r], "SUPPORTCENTER", StringComparison.OrdinalIgnoreCase))
                    {
                        // A SUPPORTCENTER entry ends the whole search; the finally still runs End.
                        throw new HelpCenterServiceDisableException("The support center server is not available");
                    }
                    if (!Directory.Exists(repositories[r]))
                    {
                        // If the folder is still missing after Connect, GetDirectories throws
                        // DirectoryNotFoundException, which ends the search.
                        new TvsuUNCAuthenticator().Connect(repositories[r]);
                    }
                    string[] folders = Directory.GetDirectories(repositories[r]);
                    // GetDirectories gives no fixed order; sorting keeps the found updates and the
                    // progress steps in the same order from run to run.
                    Array.Sort(folders, StringComparer.Ordinal);
                    for (int i = 0; i < folders.Length; i++)
                    {
                        if (Canceled())
                        {
                            // A canceled search drops the updates found so far rather than
                            // returning them.
                            return null;
                        }
                        if (searchingFolder != null)
                        {
                            searchingFolder(Path.GetFileName(folders[i]));
                        }
                        updates.Add(ReadUpdate(folders[i]));
                        // Each repository takes an equal share. For example, with 2 repositories,
                        // r = 1, 4 folders and i = 1: (100 + 100*2/4) / 2 = (100 + 50) / 2 = 75.
                        // The division is integer division.
                        current.Progress = (100 * r + 100 * (i + 1) / folders.Length) / repositories.Length;
                    }
                }
                foreach (Update update in updates)
                {
                    // An id that matches no found update is dropped, so CoreqUpdates holds only
                    // updates from this search. An update without co-requisites keeps null, which
                    // OrderOfInstallProcessor treats as empty.
                    update.Detector.CoreqUpdates = update.Package.CoreqIds.Length == 0 ? null
                        : updates.Where(u => update.Package.CoreqIds.Contains(u.Id)).ToArray();
                }
                return updates.ToArray();
            }
            finally
            {
                End();
            }
        }

        /// <summary>
        /// Copies the files of every update from its repository folder, then installs
        /// installUpdates and defers downloadOnlyUpdates; gives the install process's response.
        /// </summary>
        public Update[] InstallUpdates(Update[] installUpdates, Update[] downloadOnlyUpdates, downloadingDelegate downloading)
        {
            Begin("DownloadGroup");
            try
            {
                // PRELOAD updates are never copied; all other updates from both lists are.
                Update[] downloads = (installUpdates ?? new Update[0]).Concat(downloadOnlyUpdates ?? new Update[0])
                    .Where(u => u.RepositoryType != RepositoryTypes.PRELOAD).ToArray();
                DownloadEvent download = new DownloadEvent();
                // The total counts only source files that exist now, so missing files add nothing
                // to it.
                download.TotalBytesToDownload = downloads.SelectMany(u => Files(u).Select(f => Source(u, f)))
                    .Where(File.Exists).Sum(f => new FileInfo(f).Length);
                current.DownloadEvent = download;
                foreach (Update update in downloads)
                {
                    Directory.CreateDirectory(update.LocalPath);
                    bool downloaded = true;
                    foreach (FileToDownloadBean file in Files(update))
                    {
                        // After a cancel, every remaining update also stops at its first file and
                        // is reported as not downloaded.
                        if (Canceled())
                        {
                            downloaded = false;
                            break;
                        }
                        // A missing source file stays missing; the install process marks the
                        // update DOWNLOAD_FAILED.
                        if (!File.Exists(Source(update, file)))
                        {
                            downloaded = false;
                            continue;
                        }
                        DiskUtilities.CopyFile(Source(update, file), file.LocalPath);
                        download.BytesDownloaded += new FileInfo(file.LocalPath).Length;
                        // Downloads fill 0 to 50. For example, 300 of 1200 bytes gives 50*300/1200
                        // = 12. Math.Max avoids dividing by zero when no source file exists.
                        current.Progress = (int)(50 * download.BytesDownloaded / Math.Max(1, download.TotalBytesToDownload));
                        if (downloading != null)
                        {
                            downloading(download.BytesDownloaded);
                        }
                    }
                    // In service mode, each update's result is written to the DownloadAndInstall
                    // file under its package id.
                    if (EnvironmentManager.BEServiceMode)
                    {
                        XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "Download", "Package", "id", update.Package.Id,
                            new Dictionary<string, string> { { "result", downloaded ? "DOWNLOAD_SUCCESSFUL" : "DOWNLOAD_FAIL" } });
                        // Doubling maps the 0-to-50 download share to 0 to 100 in the file.
                        XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "DownloadAndInstall", "Download", "Progress", null,
                            new Dictionary<string, string> { { "Progress", (2 * current.Progress).ToString() } });
                    }
                }

                PackageInstallerProcess installer = new PackageInstallerProcess();
                installer.session = new Session { UpdateRequest = installUpdates, DeferredUpdates = downloadOnlyUpdates };
                // Setting process under the lock means a later CancelCurrentTask reaches the
                // installer directly. A cancel that came earlier only set canceled, so it is
                // passed on here; without this step, a cancel made between the copies and the
                // install would be lost.
                lock (sync)
                {
                    process = installer;
                    if (canceled)
                    {
                        installer.Cancel();
                    }
                }
                installer.PreProcess();
                installer.Start();
                installer.PostProcess();
                // The installer's response holds the updates with their final statuses.
                return (Update[])installer.session.UpdateResponse.ToArray(typeof(Update));
            }
            finally
            {
                End();
            }
        }

        public bool IsTaskRunning()
        {
            lock (sync)
            {
                return current != null;
            }
        }

        /// <summary>
        /// Null when no task runs. Downloads fill 0 to 50 of an install task, the install 50 to 100.
        /// </summary>
        public TaskEvent getCurrentTaskProgress()
        {
            lock (sync)
            {
                if (current == null)
                {
                    return null;
                }
                if (process == null)
                {
                    return new TaskEvent { Progress = current.Progress, Event = current };
                }
                // Once the installer is set, its own 0-to-100 progress fills the upper half. For
                // example, 40 becomes 50 + 40/2 = 70.
                ProcessEvent installing = (ProcessEvent)process.progress;
                return new TaskEvent { Progress = 50 + installing.Progress / 2, Event = installing };
            }
        }

        public void CancelCurrentTask()
        {
            lock (sync)
            {
                // PulseAll wakes a worker waiting in Canceled while paused, so it sees the cancel
                // at once.
                canceled = true;
                if (process != null)
                {
                    process.Cancel();
                }
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// False when no task runs; a paused task waits before its next folder or file.
        /// </summary>
        public bool PauseCurrentTask(bool pause)
        {
            lock (sync)
            {
                if (current == null)
                {
                    return false;
                }
                // Pausing only takes effect at Canceled checks, so it does not stop an install
                // process that has already started. PulseAll lets a waiting worker resume.
                paused = pause;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        private void Begin(string groupProcessName)
        {
            lock (sync)
            {
                if (current != null)
                {
                    throw new InvalidOperationException("Another task is running");
                }
                // A fresh event and cleared flags keep a cancel or pause from the last task out of
                // this one.
                current = new ProcessEvent { GroupProcessName = groupProcessName, ProcessName = groupProcessName };
                process = null;
                canceled = false;
                paused = false;
            }
        }

        private void End()
        {
            lock (sync)
            {
                // This runs on normal returns, on canceled searches and on exceptions, so the slot
                // is always freed.
                current = null;
                process = null;
            }
        }

        /// <summary>
        /// Waits while the task is paused; true once it is canceled.
        /// </summary>
        private bool Canceled()
        {
            lock (sync)
            {
                // The loop waits again after any wake-up that leaves the task paused and not
                // canceled. When the task is not paused, the method returns at once.
                while (paused && !canceled)
                {
                    Monitor.Wait(sync);
                }
                return canceled;
            }
        }

        private static Update ReadUpdate(string folder)
        {
            try
            {
                // Any failure to load package.xml ends the whole search, with the folder's path
                // put in front of the error message.
                return new Update(Package.Load(Path.Combine(folder, Update.DESCRIPTOR_FILE)), folder, RepositoryTypes.LOCAL);
            }
            catch (Exception e)
            {
                throw new LocalRepositoryDatabaseException(folder + ": " + e.Message);
            }
        }

        private static IEnumerable<FileToDownloadBean> Files(Update update)
        {
            // The same list, ending with package.xml, is used both for the byte total and for the
            // copying.
            return update.GetInstallerFiles().Concat(update.GetReadmeFiles()).Concat(update.GetLicenseFiles())
                .Concat(update.GetExternalFiles()).Concat(update.GetXmlDescriptorFile());
        }

        private static string Source(Update update, FileToDownloadBean file)
        {
            // Only the last part of the local path is used, so a file name that contains a
            // subfolder is looked for directly in the repository folder.
            return Path.Combine(update.ServerURL, Path.GetFileName(file.LocalPath));
        }
    }
}
