/*
 * Installs the updates of a session one after another and records each result, while also marking
 * the deferred updates and reporting progress. PreProcess copies the requested updates, reorders
 * them and marks them pending; Start rechecks the downloaded installer files, then marks deferred
 * updates and runs InstallNewUpdates; PostProcess hands the final list back to the session as
 * UpdateResponse. Start relies on the database handles and lists that PreProcess sets, so
 * PreProcess must run first. Before a package that forces a reboot or shutdown, the remaining
 * updates are saved and a Run registry value is written so installation can resume after the
 * restart. The progress getter reads the counters and the current installer that the install loop
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using System.IO;
using System.Diagnostics;
using Tvt.Util;
using Tvt.Util.Log;
using Tvt.XmlPackageProcessor;
using Tvsu.Beans;
using Tvsu.Util;
using System.Xml;
using Tvsu.Environment;
using Tvsu.Egather;
using Tvt.UNC_Authenticator;
using Tvsu.UNC_Authenticator;
using TvsuServiceCommon;
using Tvsu.ETW;
using Tvt.XmlHelp;

namespace Tvsu.Engine.Process
{
    public class PackageInstallerProcess : AbstractProcess
    {
        private const bool FILE_DO_NOT_EXIST = false;        
        private static readonly string RUN_ONCE = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\";
        private static readonly string CONTINUE_AFTER_REBOOT = "ContinueAfterReboot";
        /// <summary>
        /// Appended after a quote and the install directory to build the Run command, giving
        /// "\"&lt;InstallDirectory&gt;Tvsu.exe\" CONTINUEINSTALL SHOWGUI".
        /// </summary>
        private static readonly string TVSU = "Tvsu.exe\" CONTINUEINSTALL SHOWGUI";
        private string groupProcessName = "InstallerGroup";
        private string ProcessName = "PackageInstallerProcess";
        /// <summary>
        /// Fixed share of the percentage earned by setup steps, added 2 at a time: 6 in PreProcess,
        /// 2 in Start and 2 in InstallNewUpdates, so 10 once installing begins.
        /// </summary>
        private int progressBeforeInstalling;
        /// <summary>
        /// Set by Cancel and checked only at the top of each loop pass, so an installer that is
        /// already running is not interrupted.
        /// </summary>
        private bool CANCELED;
        /// <summary>
        /// Filled in PreProcess with the requests in installation order; InstallNewUpdates,
        /// SaveStatus and the progress getter all index into this same list.
        /// </summary>
        private System.Collections.ArrayList InstallUpdates;
        private System.Collections.ArrayList DeferredUpdates;
        /// <summary>
        /// Counts only the non-hidden updates the loop has reached, so it matches the
        /// TotalUpdatesToInstall figure from CountUpdateToShow.
        /// </summary>
        private int totalInstall;
        private DataBase database;
        private UpdateTaskListDataBase updatetasklistdatabase;
        private Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;
        private string currentUpdateName;
        /// <summary>
        /// Non-null only while an update is being installed; the finally block in InstallNewUpdates
        /// clears it, so progress then treats the installer's share as 0.
        /// </summary>
        private Tvsu.GenericPackageInstaller.GenericPackageInstaller currentInstaller;
        /// <summary>
        /// Both dictionaries are cleared and refilled before each XML write, so they carry no data
        /// from one write to the next.
        /// </summary>
        private Dictionary<string, string> progressList = new Dictionary<string, string>();
        private Dictionary<string, string> propertyList = new Dictionary<string, string>();
        /// <summary>
        /// The requests in their original order. PostProcess builds the response from this array,
        /// so the response keeps the caller's order rather than the install order.
        /// </summary>
        private Update[] tempUpds;

        public PackageInstallerProcess()
        {
        }

        /// <summary>
        /// Combines three parts: the setup share, 80 points spread over the completed updates, and
        /// the current installer's percent divided by the update count.
        /// </summary>
        public override Tvsu.Sdk.Event.IEvent progress
        {
            get
            {
                Tvsu.Sdk.Event.InstallProcessEvent eventProgress = new Tvsu.Sdk.Event.InstallProcessEvent();
                eventProgress.CurrentDescriptionInstalling = currentUpdateName;
                eventProgress.CurrentUpdateInstalled = totalInstall;
                eventProgress.TotalUpdatesToInstall = CountUpdateToShow(InstallUpdates);
				eventProgress.ProcessName = ProcessName;
				eventProgress.GroupProcessName = groupProcessName;
                // With no installer running, only the completed updates and the setup share count.
                int percent = currentInstaller == null ? 0 : currentInstaller.Progress;

                if (InstallUpdates != null && InstallUpdates.Count > 0)
                {
                    int updOffset = percent / InstallUpdates.Count;
                    // Example: 4 updates, totalInstall 2, installer at 60%, setup share 10. Then
                    // updOffset = 60/4 = 15 and regularOffset = 1*80/4 = 20, so Progress is
                    // 20+15+10 = 45. The result is capped at 100.
                    int regularOffset = totalInstall == 0 ? 0 : (int)((totalInstall - 1) * 80.0 / InstallUpdates.Count); //show progress accounting for 80% for update installation
                    eventProgress.Progress = Math.Min(100, regularOffset + updOffset + progressBeforeInstalling);
                }
                else {
                    eventProgress.Progress = progressBeforeInstalling;
                }
                Console.WriteLine("+++++++++++++++++++++Progress: " + eventProgress.Progress);
                return eventProgress;
            }
        }
        public override string GroupProcessName
        {
            get
            {
                return this.groupProcessName;
            }
        }

        public override string processName
        {
            get
            {
                return this.ProcessName;
            }
        }

        /// <summary>
        /// Must run before Start, because it sets the database and task-list handles and builds
        /// both lists that Start works on.
        /// </summary>
        public override void PreProcess()
        {
            database = DataBase.Instance;
            updatetasklistdatabase = UpdateTaskListDataBase.Instance;
            // The task list is moved to the installing stage before any update status changes.
            updatetasklistdatabase.SetUpdateTaskStage(UpdateTaskStage.installing);
            progressBeforeInstalling += 2;
            
            if (this.session.UpdateRequest != null)
            {
                this.InstallUpdates = new System.Collections.ArrayList(this.session.UpdateRequest);

                // This unordered copy is kept for PostProcess before the list is reordered.
                tempUpds = this.InstallUpdates.ToArray(typeof(Update)) as Update[];
                // OrderOfInstallProcessor sorts the requests first; OrderPackage then moves one
                // key-severity package in front of the first reboot package.
                Update[] orderedPkgs = new Tvsu.Coreq.OrderOfInstallProcessor().ProcessUpdates(this.InstallUpdates.ToArray(typeof(Update)) as Update[]);
                this.OrderPackage(ref orderedPkgs);
                this.InstallUpdates = new ArrayList(orderedPkgs);
            }
            else
            {
                logger.Logger.Log(Level.INFORMATION, "No updates to install");
            }


            progressBeforeInstalling += 2;

            if (this.session.DeferredUpdates != null)
            {
                this.DeferredUpdates = new System.Collections.ArrayList(this.session.DeferredUpdates);
            }
            else
            {
                logger.Logger.Log(Level.INFORMATION, "No updates to defer");
            }

            // Runs after both lists are built, and only InstallUpdates is read here.
            ChangePendingStatus();
            progressBeforeInstalling += 2;
        }

        /// <summary>
        /// Any update still marked PICK_LIST is reported as INSTALL_FAILED. The deferred updates
        /// are appended after the requested ones.
        /// </summary>
        public override void PostProcess()
        {
            ArrayList array = new ArrayList();
            if (tempUpds != null)
            {
                Update updp;
                if (tempUpds.Length > 0)
                {
                    for (int i = 0; i < tempUpds.Length; i++)
                    {
                        updp = tempUpds[i];
                        // PICK_LIST changes to failed only in memory; no database write happens
                        // here.
                        if (updp.Status == UpdateStatus.PICK_LIST)
                        {
                            updp.Status = UpdateStatus.INSTALL_FAILED;
                        }
                    }
                }
                array.AddRange(tempUpds);
            }
            if (DeferredUpdates != null)
            {
                array.AddRange(DeferredUpdates);
            }
            this.session.UpdateResponse = array;
        }

        /// <summary>
        /// Download checks run before the deferred marking. That way a deferred update whose files
        /// are missing stays DOWNLOAD_FAILED, because ChangeDeferredStatus skips that status.
        /// </summary>
        public override void Start()
        {
            progressBeforeInstalling += 2;
            ChangeDownloadFailedUpdates(InstallUpdates);
            ChangeDownloadFailedUpdates(DeferredUpdates);
            
            if (DeferredUpdates != null)
            {
                ChangeDeferredStatus();
            }

            if (InstallUpdates != null)
            {
                InstallNewUpdates();
            }
        }

        /// <summary>
        /// Finds the first key-severity package and the first forced or shutdown package, and moves
        /// that key package to sit just before the reboot package. If there is no reboot package,
        /// it goes to the end instead. Example with 5 entries, key at 1 and reboot at 3: the result
        /// is 0,2,1,3,4. When the reboot package comes before the key package, the negative copy
        /// length makes Array.Copy throw. The empty catch swallows it and upds keeps its order, as
        /// it does for any other exception here.
        /// </summary>
        private void OrderPackage(ref Update[] upds)
        {
            #region
            try
            {
                int CVE = 0;
                int reboot = 0;
                Boolean IsCVEpkg = false;
                Update[] updsCopy = new Update[upds.Length];

                // Scanning from the end means the last match to be assigned is the lowest index,
                // so CVE and reboot hold the first such packages. reboot stays 0 both when no
                // reboot package exists and when it is at index 0.
                for (int i = upds.Length - 1; i >= 0; i--)
                {
                    if (SeverityType.KEY == upds[i].Package.Severity.Type)
                    {
                        CVE = i;
                        IsCVEpkg = true;
                    }

                    if (upds[i].Package.Reboot.Type == RebootType.FORCED || upds[i].Package.Reboot.Type == RebootType.SHUTDOWN)
                    {
                        reboot = i;
                    }
                }

                // Nothing moves if the key package already sits just before the reboot package, if
                // it is already last, or if there is no key package.
                if (reboot == (CVE + 1) || CVE == (upds.Length - 1) || !IsCVEpkg)
                {
                    return;
                }

                // A key package at index 0 is removed by shifting everything after it down one
                // slot.
                if (CVE == 0)
                {
                    if (reboot == 0)
                    {
                        Array.Copy(upds, 1, updsCopy, 0, upds.Length - 1);
                        updsCopy[upds.Length - 1] = upds[0];
                    }
                    else
                    {
                        Array.Copy(upds, 1, updsCopy, 0, reboot - 1);
                        Array.Copy(upds, reboot, updsCopy, reboot, upds.Length - reboot);
                        updsCopy[reboot - 1] = upds[0];
                    }
                }
                else
                {
                    // Entries before CVE keep their slots. Entries between CVE and the reboot
                    // package shift down one, and the key package fills the slot just before the
                    // reboot package, or the last slot when reboot is 0.
                    if (reboot == 0)
                    {
                        Array.Copy(upds, 0, updsCopy, 0, CVE);
                        Array.Copy(upds, (CVE + 1), updsCopy, CVE, upds.Length - CVE - 1);
                        updsCopy[upds.Length - 1] = upds[CVE];
                    }
                    else
                    {
                        Array.Copy(upds, 0, updsCopy, 0, CVE);
                        Array.Copy(upds, (CVE + 1), updsCopy, CVE, reboot - CVE - 1);
                        Array.Copy(upds, reboot, updsCopy, reboot, upds.Length - reboot);
                        updsCopy[reboot - 1] = upds[CVE];
                    }
                }

                upds = updsCopy;
            }
            catch { }
            #endregion
        }
        /// <summary>
        /// Preload updates are skipped because they install from ServerURL, not from downloaded
        /// files.
        /// </summary>
        private void ChangeDownloadFailedUpdates(ArrayList list)
        {
            if (list != null)
            {
                foreach (Update upd in list)
                {
                    if (upd.RepositoryType != RepositoryTypes.PRELOAD)
                    {
                        foreach (Tvt.FileDownloader.FileToDownloadBean installerFilesInfo in upd.GetInstallerFiles())
                        {
                            // One missing file or CRC mismatch is enough to mark the whole update
                            // DOWNLOAD_FAILED. The break then stops checking its other files.
                            // InstallNewUpdates later skips updates with this status.
                            if (!File.Exists(installerFilesInfo.LocalPath) || !StringUtil.CheckFileCRC(installerFilesInfo.LocalPath, installerFilesInfo.CRC)) 
                            {
                                upd.Status = UpdateStatus.DOWNLOAD_FAILED;
                                upd.InstallDate = DateTime.Now.Ticks;
                                database.ChangeStatus(upd, UpdateStatus.DOWNLOAD_FAILED);
                                logger.Logger.Log(Level.INFORMATION, string.Format("The update {0} download failed, the file {1} does not exist or the file's CRC is incorrect..", upd.Title, upd.LocalPath));
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only raises the flag; the install loop notices it before starting the next update.
        /// </summary>
        public override void Cancel()
        {
            this.CANCELED = true;
        }

        /// <summary>
        /// Called only from InstallNewUpdates, just before WriteInRegistry, when a forced or
        /// shutdown package still has entries after it. It writes the new status to the database
        /// only.
        /// </summary>
        private void SaveStatus(int first)
        {
            logger.Info("Saving status of the updates for the reboot");
            DataBase database = DataBase.Instance;
            // This starts at first, the index of the update after the current one. Every update
            // from that point on is stored as INSTALL_AFTER_REBOOT, so the resume run launched
            // from the Run key can pick them up.
            for (int i = first;i < InstallUpdates.Count;i++)
            {
                Update update = (Update)InstallUpdates[i];
                database.ChangeStatus(update, UpdateStatus.INSTALL_AFTER_REBOOT);
            }
        }

        /// <summary>
        /// The value goes under the machine-wide Run key, so Windows starts Tvsu.exe with
        /// CONTINUEINSTALL at the next logon.
        /// </summary>
        private void WriteInRegistry()
        {
            Directory.SetCurrentDirectory(EnvironmentManager.InstallDirectory);
            logger.Info("Writing in the registry the key necessary for start ConinueAfterReboot module");
            RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
                PackageInstallerProcess.CONTINUE_AFTER_REBOOT,
                "\"" + EnvironmentManager.InstallDirectory + PackageInstallerProcess.TVSU);


            // Only on Windows 8 is ShowDesktop.scf placed in the all-users Startup folder. A
            // failed copy is ignored.
            if (Tools.IsWin8())
            {
                string fileShowDesktop = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\ShowDesktop.scf");
                if (!File.Exists(fileShowDesktop))
                {
                    try
                    {
                        DiskUtilities.CopyFile(EnvironmentManager.InstallDirectory + "\\ShowDesktop.scf", fileShowDesktop);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Undoes WriteInRegistry by removing the Run value and the startup ShowDesktop.scf.
        /// InstallNewUpdates calls it when an install fails or a corequisite failed, so no resume
        /// run is left pending for a package that did not install.
        /// </summary>
        private void CleanRegistry()
        {
            string fileShowDesktop = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup\ShowDesktop.scf");
            Directory.SetCurrentDirectory(EnvironmentManager.InstallDirectory);
            logger.Info("Cleaning the registry");
            RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
                PackageInstallerProcess.CONTINUE_AFTER_REBOOT,false);

            if (File.Exists(fileShowDesktop))
            {
                try
                {
                    DiskUtilities.DeleteFile(fileShowDesktop);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Updates that arrive already failed get that status and the current time recorded. All
        /// others, except declined and deferred ones, become INSTALL_PENDING in both databases.
        /// Only the databases change here, not the Update objects.
        /// </summary>
        private void ChangePendingStatus()
        {            
            if (InstallUpdates != null)
            {
                foreach (Update upd in InstallUpdates)
                {
					if(upd.Status == UpdateStatus.INSTALL_FAILED)
					{
						database.ChangeStatus(upd, UpdateStatus.INSTALL_FAILED);
						upd.InstallDate = DateTime.Now.Ticks;
						database.ChangeInstallDate(upd);
					}
					else if(upd.Status != UpdateStatus.DECLINED && upd.Status != UpdateStatus.DEFERRED)
					{
						database.ChangeStatus(upd, UpdateStatus.INSTALL_PENDING);
						updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.pendinginstall);
					}
				}
			}
		}

        /// <summary>
        /// Updates whose corequisite failed are left as they are; all other deferred updates are
        /// marked DEFERRED in memory and in the database, with the current time.
        /// </summary>
        private void ChangeDeferredStatus()
        {
            foreach (Update upd in DeferredUpdates)
            {
                if (upd.Status != UpdateStatus.DOWNLOAD_FAILED)
                {
                    if (upd == null || upd.Detector==null || !CoreqInstallFailed(upd.Detector.CoreqUpdates))
                    {
                        database.ChangeStatus(upd, UpdateStatus.DEFERRED);
                        upd.DeferredDate = DateTime.Now.Ticks;                   
                        upd.Status = UpdateStatus.DEFERRED;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the corequisite tree depth first. It returns true as soon as any corequisite at
        /// any depth is DOWNLOAD_FAILED or INSTALL_FAILED. A null array yields false.
        /// </summary>
        private bool CoreqInstallFailed(Update[] up)
        {
            bool coreqOk = false;            
            if (up != null) 
            {
                foreach (Update u in up)
                {
                    if (u.Status == UpdateStatus.DOWNLOAD_FAILED || u.Status == UpdateStatus.INSTALL_FAILED)
                    {

                        return true;
                    }
                    else
                    {
                        if (u.Detector.CoreqUpdates != null) 
                        {
                            // A nested corequisite failure also fails the update that includes it,
                            // so the result is passed straight up.
                            coreqOk = CoreqInstallFailed(u.Detector.CoreqUpdates);
                            if (coreqOk)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return coreqOk;
        }

        /// <summary>
        /// Each pass handles one update: it skips ones that already failed, stops on cancellation,
        /// and prepares resume state before a reboot package. It then sets the working directory,
        /// runs the installer, and records the result in both databases, in metrics and, in service
        /// mode, in the eService XML file.
        /// </summary>
        private void InstallNewUpdates()
        {
            totalInstall = 0;
            progressBeforeInstalling += 2;
            // Sessions whose user name contains tvsu_tmp_ are reported to metrics as "user"; all
            // others are reported as "admin".
            string currentuser = (System.Environment.UserName.Contains("tvsu_tmp_")) ? "user" : "admin";
            for (int i = 0; i < InstallUpdates.Count; ++i)
            {
                Update nextInstaller = (Update)InstallUpdates[i];
                if (nextInstaller != null)
                {
                    // These failures come from ChangeDownloadFailedUpdates or from the incoming
                    // status. They are skipped without running an installer, and in service mode
                    // the failure and current progress are still written.
                    if (nextInstaller.Status == UpdateStatus.DOWNLOAD_FAILED || nextInstaller.Status == UpdateStatus.INSTALL_FAILED)
                    {
                        if (EnvironmentManager.BEServiceMode)
                        {
                            propertyList.Clear();
                            propertyList.Add("result", "INSTALL_FAIL");
                            XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                            progressList.Clear();
                            progressList.Add("Progress", progress.ToString());
                            XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "DownloadAndInstall", "InstallResult", "Progress", null, progressList);
                        }
                        continue;
                    }
                }
                
                if (EnvironmentManager.BEServiceMode)
                {
                    propertyList.Clear();
                    propertyList.Add("result", "INSTALLing");
                    XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                }
                Update upd;
                string strver;
                // Cancellation is checked before each update, so the update that set off the
                // cancel has already finished.
                if (CANCELED)
                {                   
                    logger.Logger.Log(Level.INFORMATION, "Canceling the intallation process ...");
                    // Starting at the current index, every remaining update is marked
                    // INSTALL_FAILED and counted as canceled in metrics, whatever its earlier
                    // status was.
                    for (; i < this.InstallUpdates.Count; ++i)
                    {
                        upd = InstallUpdates[i] as Update;
                        if (upd != null)
                        {
                            upd.InstallDate = DateTime.Now.Ticks;
                            database.ChangeStatus(upd, UpdateStatus.INSTALL_FAILED);
                            database.ChangeInstallDate(upd); // Should save Installdate, DiscoveryDate and DeferredDate in the database.
                            updatetasklistdatabase.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.installfailed);
                            // Version text is "installed,new", with "none" when nothing is
                            // installed. For example, an empty InstalledVersion and Version 1.2
                            // give "none,1.2".
                            strver = (string.Empty == upd.Package.InstalledVersion) ? "none" : upd.Package.InstalledVersion;
                            strver = strver + "," + upd.Package.Version;
                            MetricCollection.InstallUpdate(MetricCollection.LaunchMode, upd.Id, upd.Title, upd.Package.Severity.Type.ToString(), "canceled", upd.RepositoryType.ToString(), strver, currentuser);
                        }
                    }
                    EgatherManager.InvalidateEgather();
                    // Outside service mode the loop just breaks. In service mode only the update
                    // at the cancel point gets its XML result and date before returning.
                    if (!EnvironmentManager.BEServiceMode)
                    {
                        break;
                    }
                    propertyList.Clear();
                    propertyList.Add("result", "INSTALL_FAIL");
                    XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                    propertyList.Clear();
                    propertyList.Add("Date", DateTime.Now.ToString());
                    XmlHelp.InsertAttributes(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                    return;
                }

                Update upd1 = (Update)this.InstallUpdates[i];
                // Hidden packages install normally but don't advance the visible counter and show
                // an empty name.
                if (!upd1.Package.Hide)
                {
                    totalInstall++;
                    currentUpdateName = upd1.Title;
                }
                else
                {
                    currentUpdateName = "";
                }
                
                upd1.InstallDate = DateTime.Now.Ticks;
                // The factory picks the installer for this update. Storing it in currentInstaller
                // lets the progress getter read its percent while it runs.
                Tvsu.GenericPackageInstaller.GenericPackageInstaller installer = Tvsu.GenericPackageInstaller.GenericPackageInstallerFactory.GetInstaller(upd1);
                currentInstaller = installer;

                if (upd1.Package.Reboot != null)
                {
                    if (upd1.Package.Reboot.Type == RebootType.FORCED || upd1.Package.Reboot.Type == RebootType.SHUTDOWN)
                    {
                        // Status and the Run key are saved only when updates, hidden or not,
                        // remain after this one.
                        if (i + 1 < InstallUpdates.Count)
                        {
                            logger.Logger.Log(Level.INFORMATION, string.Format("********The package has reboot type forced or shutdown********"));
                            // Saving from i + 1 leaves the current update out of the resume list.
                            // This step runs before the installer, so the resume state exists even
                            // if the package restarts the machine itself.
                            SaveStatus(i + 1);
                            WriteInRegistry();
                        }
                    }
                }

                // The starting directory is restored in the finally block after every update,
                // including when continue or break leaves the try.
                string startEnv = Directory.GetCurrentDirectory();
                try
                {
                    // Preload packages run from their server location; downloaded ones run from
                    // their local folder.
                    if (upd1.RepositoryType == RepositoryTypes.PRELOAD)
                    {
                        Directory.SetCurrentDirectory(upd1.ServerURL);
                    }
                    else
                    {
                        Directory.SetCurrentDirectory(upd1.LocalPath);
                    }
                    // A failed corequisite fails this update without running its installer.
                    // CleanRegistry drops any resume entry written just above, and the continue
                    // still passes through the finally block.
                    if (upd1.Detector.CoreqUpdates != null && CoreqInstallFailed(upd1.Detector.CoreqUpdates))
                    {
                        CleanRegistry();
                        database.ChangeStatus(upd1, UpdateStatus.INSTALL_FAILED);
                        database.ChangeInstallDate(upd1); // Should save Installdate, DiscoveryDate and DeferredDate in the database
                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.installfailed);
                        logger.Logger.Log(Level.INFORMATION, string.Format("Because coreq update installation failed, Update {0} installation failed", upd1.Title));
                        continue;
                    }
                    ExitWindows.BNeedReboot = false;
                    // Holds the paths to keep in the package folder. After a successful install,
                    // CleanFolder deletes everything else there.
                    ArrayList arrList = new ArrayList();
                    FillArrayList(arrList, upd1);
                    bool isCriticalUp = false;
                    string titleUp = upd1.Title; //criticalupdates.xml中匹配title
                    string id = upd1.Id;
                    string typeMetric = "";                   
                    // Only these three severities get a metric label; any other type leaves
                    // typeMetric empty.
                    switch (upd1.Package.Severity.Type)
                    {
                        case SeverityType.CRITICAL:
                            typeMetric = "Critical";
                            isCriticalUp = true;
                            break;
                        case SeverityType.RECOMMENDED:
                            typeMetric = "Recommended";
                            break;
                        case SeverityType.OPTIONAL:
                            typeMetric = "Optional";
                            break;
                    }
                    database.ChangeStatus(upd1, UpdateStatus.INSTALL_SUCCESSFUL);//first change to INSTALL_SUCCESSFUL to insert install date in DB
                    database.ChangeInstallDate(upd1);
                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.installing);
                    int iRet = 0;
                    // iRet receives the installer's return code, which is used for the metrics and
                    // for MatchCancelCondition when the install fails.
                    if (installer.InstallUpdate(ref iRet))
                    {
						if(SeverityType.KEY != upd1.Package.Severity.Type)// non widnows key, not install by MS , E0512 CL0-711
						{
							strver = (string.Empty == upd1.Package.InstalledVersion) ? "none" : upd1.Package.InstalledVersion;
							strver = strver + "," + upd1.Package.Version;
							MetricCollection.InstallUpdate(MetricCollection.LaunchMode, id, upd1.Title, typeMetric, "success", upd1.RepositoryType.ToString(), strver, currentuser);
						}
                        // A successful critical update is removed from criticalupdates.xml by its
                        // title.
                        if (isCriticalUp)
                        {
                            UpdateXML(titleUp);
                        }
                        logger.Logger.Log(Level.INFORMATION, string.Format("Update {0} was installed successfully", upd1.Title));
                        // A start directory beginning with a backslash, as a UNC share path does,
                        // is reconnected first if it can no longer be reached; otherwise
                        // SetCurrentDirectory would fail.
                        if (startEnv.StartsWith(@"\") && !Directory.Exists(startEnv))
                        {
                            IUncAuthenticator authe = new TvsuUNCAuthenticator();
                            authe.Connect(startEnv);
                        }
                        Directory.SetCurrentDirectory(startEnv);
                        // CleanFolder runs only after the working directory has been moved back
                        // out of the package folder.
                        CleanFolder(upd1.LocalPath, arrList);
                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.installed);
                        if (upd1.Package.Reboot != null)
                        {
                            if (upd1.Package.Reboot.Type == RebootType.FORCED || upd1.Package.Reboot.Type == RebootType.SHUTDOWN)
                            {
                                // After a forced or shutdown package installs, the loop stops. The
                                // remaining updates are left to the resume run, and this update's
                                // service-mode XML result is not written.
                                break;
                            }
                        }
                       if (EnvironmentManager.BEServiceMode)
                        {
                            propertyList.Clear();
                            propertyList.Add("result", "INSTALL_SUCCESSFUL");
                            XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                            propertyList.Clear();
                            propertyList.Add("Date", DateTime.Now.ToString());
                            XmlHelp.InsertAttributes(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                        }
                    }
                    else
                    {
                        if (SeverityType.KEY != upd1.Package.Severity.Type)// non widnows key, not install by MS , E0512 CL0-711
                        {
                            strver = (string.Empty == upd1.Package.InstalledVersion) ? "none" : upd1.Package.InstalledVersion;
                            strver = strver + "," + upd1.Package.Version;

                            // The rules in MatchCancelCondition decide whether a failure is
                            // reported as a user cancel or as "failure rc=" with the code, for
                            // example "failure rc=1603".
                            if (MatchCancelCondition(iRet, upd1))
                            {
                                MetricCollection.InstallUpdate(MetricCollection.LaunchMode, id,
                                    upd1.Title, typeMetric, "canceled",
                                    upd1.RepositoryType.ToString(), strver, currentuser);
                            }
                            else
                            {
                                MetricCollection.InstallUpdate(MetricCollection.LaunchMode, id,
                                    upd1.Title, typeMetric, "failure rc=" + iRet.ToString(),
                                    upd1.RepositoryType.ToString(), strver, currentuser);
                            }
                        }
                        ExitWindows.BNeedReboot = false;
                        // A failed reboot package doesn't restart, so its resume entry is removed.
                        // The loop goes on to the next update even though SaveStatus already
                        // marked it INSTALL_AFTER_REBOOT.
                        CleanRegistry();
                        database.ChangeStatus(upd1, UpdateStatus.INSTALL_FAILED);
                        database.ChangeInstallDate(upd1); // Should save Installdate, DiscoveryDate and DeferredDate in the database
                        updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.installfailed);
                        logger.Logger.Log(Level.INFORMATION, string.Format("Update {0} installation failed", upd1.Title));
                        if (EnvironmentManager.BEServiceMode)
                        {
                            propertyList.Clear();
                            propertyList.Add("result", "INSTALL_FAIL");
                            XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                            propertyList.Clear();
                            propertyList.Add("Date", DateTime.Now.ToString());
                            XmlHelp.InsertAttributes(XmlHelp.StrXmlFileForEService, "InstallResult", "Package", "id", nextInstaller.Id, propertyList);
                        }
                    }
                    // The service-mode progress is written after each update that reaches this
                    // point, successful or not.
                    if (EnvironmentManager.BEServiceMode)
                    {
                        progressList.Clear();
                        progressList.Add("Progress", progress.ToString());
                        XmlHelp.UpdateNode(XmlHelp.StrXmlFileForEService, "DownloadAndInstall", "InstallResult", "Progress", null, progressList);
                    }
                }
                catch (FileNotFoundException)
                {
                    // This handler only logs. It writes no status, and the loop moves on to the
                    // next update.
                    logger.Logger.Log(Level.ERROR, string.Format("File not found"));
                    continue;
                }
                catch (Exception e)
                {
                    // Any other exception marks the update INSTALL_FAILED in both databases
                    // without writing a metric. The loop then goes on to the next update.
                    logger.Logger.Log(Level.ERROR, string.Format("Unknown error ocurred while installing {0}", this.currentUpdateName), e);
                    database.ChangeStatus(upd1, UpdateStatus.INSTALL_FAILED);
                    updatetasklistdatabase.ChangeUpdateTaskStatus(upd1.Package.Id, UpdateTaskStatus.installfailed);
                }
                finally
                {
                    // Runs after every update, so the installer reference is cleared and the
                    // working directory is restored even after continue, break or an exception.
                    EgatherManager.InvalidateEgather();
                    this.currentInstaller = null;
                    if (startEnv.StartsWith(@"\") && !Directory.Exists(startEnv))
                    {
                        IUncAuthenticator authe = new TvsuUNCAuthenticator();
                        authe.Connect(startEnv);
                    }
                    Directory.SetCurrentDirectory(startEnv);
                }

            }
        }      
        // judge the output code to detemain a task is canceled by user
        // Exe will return 0, so using retrun code do not work
        // msi return user cancel error code 1602 as soon as user cancel it, do NOT need method below
        // so following check will not triggered, still keep it,just in case
        // W7 return 1618
        private bool MatchCancelCondition(int iRet, Update upd)
        {
            // The code is compared as text, which gives the same result as comparing the integer.
            if (iRet.ToString().Equals("1618"))
                return true;
            // -1 or -10 counts as a cancel only for packages whose name starts with "bios_",
            // ignoring case.
            if (iRet.ToString().Equals("-1") || iRet.ToString().Equals("-10"))
            {
                if (upd.Package.Name.ToLower().StartsWith("bios_"))
                    return true;
            }
            // -1 also counts as a cancel when the first install command mentions a .msu file,
            // ignoring case.
            if (iRet.ToString().Equals("-1") && upd.Package.Install.Cmdline != null
                && upd.Package.Install.Cmdline.Length > 0 && upd.Package.Install.Cmdline[0].Commad.ToLower().Contains(".msu"))
                return true;
            return false;
        }

        private static void UpdateXML(string title)
        {
            // This requires Windows version 6.2 or later, compared as a whole version.
            if (System.Environment.OSVersion.Version >= new Version(6, 2))
            {
                // A missing file means there is nothing to update, so the method returns quietly.
                String xmlPath = EnvironmentManager.GetAppDataFolder() + @"sessionSE\criticalupdates.xml";

                if (!File.Exists(xmlPath))
                {
                    return;
                }
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlPath);
                    XmlNode criticalUPNode = null;
                    // The first criticalupdate with any title child exactly equal to the installed
                    // title is chosen.
                    foreach (XmlNode candidate in doc.DocumentElement.SelectNodes("//criticalupdates//criticalupdate"))
                    {
                        bool matches = false;
                        foreach (XmlNode titleNode in candidate.SelectNodes("title"))
                        {
                            if (titleNode.InnerText == title)
                            {
                                matches = true;
                                break;
                            }
                        }
                        if (matches)
                        {
                            criticalUPNode = candidate;
                            break;
                        }
                    }
                    if (criticalUPNode != null)
                    {
                        // RemoveChild needs the match to be a direct child of the root. Otherwise
                        // it throws, and the empty catch leaves the file unsaved.
                        doc.DocumentElement.RemoveChild(criticalUPNode);
                        string countStr = doc.DocumentElement.GetAttribute("count");
                        Int32 count = 0;
                        // A missing or non-numeric count parses as 0 and is floored at 0 after the
                        // decrement, so it never goes negative.
                        Int32.TryParse(countStr, out count);
                        count -= 1;
                        if (count < 0)
                        {
                            count = 0;
                        }
                        doc.DocumentElement.SetAttribute("count", count.ToString());
                        // Written as year-month-day, with two-digit month and day, so month 3
                        // becomes "03".
                        doc.DocumentElement.SetAttribute("lastUpdate",
                            DateTime.Now.Year.ToString() + "-" +
                            DateTime.Now.Month.ToString("00") + "-" +
                            DateTime.Now.Day.ToString("00"));
                        doc.Save(xmlPath);
                        ETWLib etwLib = new ETWLib();
                        etwLib.Init();
                        etwLib.LogMessage(string.Format("update install successful,title: {0}", title));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Collects the local paths of files to keep: external, license, readme and XML descriptor
        /// files. Installer files are kept too, but only when KeepInstallerFile is "YES" in any
        /// case.
        /// </summary>
        private void FillArrayList(ArrayList list, Update upd)
        {
            foreach (Tvt.FileDownloader.FileToDownloadBean fdb in upd.GetExternalFiles())
            {
                if (!list.Contains(fdb.LocalPath))
                {
                    // Doubled backslashes are reduced to one, so the stored paths can match the
                    // single-backslash paths from Directory.GetFiles in CleanFolder.
                    list.Add(fdb.LocalPath.Replace(@"\\", @"\"));
                }
            }

            if (EnvironmentManager.Instance.KeepInstallerFile.ToUpper() == "YES")
            {
                foreach (Tvt.FileDownloader.FileToDownloadBean fdb in upd.GetInstallerFiles())
                {
                    if (!list.Contains(fdb.LocalPath))
                    {
                        list.Add(fdb.LocalPath.Replace(@"\\", @"\"));
                    }
                }
            }

            foreach (Tvt.FileDownloader.FileToDownloadBean fdb in upd.GetLicenseFiles())
            {
                if (!list.Contains(fdb.LocalPath))
                {
                    list.Add(fdb.LocalPath.Replace(@"\\", @"\"));
                }
            }

            foreach (Tvt.FileDownloader.FileToDownloadBean fdb in upd.GetReadmeFiles())
            {
                if (!list.Contains(fdb.LocalPath))
                {
                    list.Add(fdb.LocalPath.Replace(@"\\", @"\"));
                }
            }

            foreach (Tvt.FileDownloader.FileToDownloadBean fdb in upd.GetXmlDescriptorFile())
            {
                if (!list.Contains(fdb.LocalPath))
                {
                    list.Add(fdb.LocalPath.Replace(@"\\", @"\"));
                }
            }
        }

        /// <summary>
        /// Deletes every subfolder of dir and each file not listed in arrList. Each delete failure
        /// is ignored, and the listed files are kept.
        /// </summary>
        private void CleanFolder(string dir, ArrayList arrList)
        {
            string tmpDir = dir.Replace(@"\\", @"\");
            if (tmpDir.EndsWith(@"\"))
            {
                tmpDir = tmpDir.Substring(0, tmpDir.Length - 1);
            }
            // detect is the last folder name, after any trailing backslash is trimmed. For
            // example, ...\sessionSE\Repository\pkg01\ gives pkg01.
            string detect = tmpDir.Substring(tmpDir.LastIndexOf(@"\") + 1);
            // Nothing is deleted unless dir is a folder named directly under sessionSE\Repository.
            if (!dir.Contains(@"sessionSE\Repository\" + detect))
            {
                return;//just delete in current folder, no need to modify "eliable exception handling"
            }
            string[] dirs = Directory.GetDirectories(@dir);
            if (dirs != null)
            {
                foreach (string d in dirs)
                {
                    try
                    {
                        Directory.Delete(d, true);
                    }
                    catch
                    {                        
                    }                    
                }
            }
            string[] files = Directory.GetFiles(@dir);
            if (files != null)
            {
                foreach (string f in files)
                {
                    // The check is an exact, case-sensitive string match, so a kept path must be
                    // written the same way as in the GetFiles result.
                    if (!arrList.Contains(f))
                    {
                        try
                        {
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }                    

                }
            }
        }

        /// <summary>
        /// Counts updates that aren't hidden, giving 0 for a null list. The progress getter uses it
        /// for the total shown to the user.
        /// </summary>
        private int CountUpdateToShow(ArrayList updateList)
        {
            int res = 0;
            if (updateList != null)
            {
                foreach (Update upd in updateList)
                {
                    if (!upd.Package.Hide)
                    {
                        res++;
                    }
                }
            }
            return res;
        }
    }
}
