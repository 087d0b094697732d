/*
 * Runs an update search or a download-and-install through the SuSdk singleton and mirrors its
 * progress into XML files whose paths come from CommandLineParameters. StartSearch starts a
 * background thread running ReportProgress, which polls the SDK's current task and eases a
 * displayed percentage toward it, then blocks on GetApplicableUpdates. StartDownloadAndInstall
 * writes a per-package XML skeleton, then blocks on InstallUpdates; the download callback rewrites
 * a progress file with the first half of the 0-100 scale. A status field changed only under
 * SetThreadStatus's lock settles races between finishing and Stop, and TerminateCurrentThread
 * cancels the token sources picked by the progress type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Timers;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;


using Tvt.FileDownloader;
using Tvsu.Util;
using Tvt.Helpcenter.LocalRepository;
using Tvt.ConnectionSettings;
using Tvt.Helpcenter.LocalRepositoryIndexProcessor;
using Tvt.UNC_Authenticator;
using Tvt.Helpcenter.Quest;
using Tvsu.Interface.ControlPanel;
using Tvsu.Util.Log;
using Tvsu.Exceptions;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;
using Tvsu.Engine.Process;
using Tvt.XmlHelp;
namespace Tvsukernel.Logic
{
    public class ProgressThreadEService
    {

        private static TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Static lock shared by every instance, so LogUpdateProgress saves of the progress file
        /// never interleave.
        /// </summary>
        private static Object static_obj = new Object();
        private const int hellomax = 15;
        /// <summary>
        /// SDK progress value that means a task is complete; it is also the top of every percentage
        /// scale used here.
        /// </summary>
        private const int taskmax = 100;

        /// <summary>
        /// Picks which token sources TerminateCurrentThread cancels, and whether Stop cancels the
        /// SDK task while a critical process is still running.
        /// </summary>
        public enum ProgressType
        { SEARCH = 0, INSTALL, INSTALLDEFERRED }

        /// <summary>
        /// States of one run; SetThreadStatus holds the transition rules, and StartSearch and Stop
        /// branch on the result.
        /// </summary>
        public enum ThreadStatus
        { SafeClose = 0, CriticalProcessRunning, CancelingCriticalProcess, CancelSuccessful, ProcessFinishedAlready }

        /// <summary>
        /// HandleResultStatus returns one of these names in lower case; for example
        /// CONNECT_EXCEPRION becomes "connect_exceprion", which ends up inside the "(rc=...)"
        /// suffix of a metric.
        /// </summary>
        public enum ResultStatus
        {
            SUCCESS = 0,
            FAILURE,
            UP_TO_DATE,
            EGATER_EXCEPRION,
            MAPPING_INTERFACE_EXCEPRION,
            CERTIFICATE_VALIDATION_EXCEPRION,
            DOWNLOAD_EXCEPRION,
            CONNECT_EXCEPRION,
            NOT_ENOUGHDISKSPACE,
            PROXY_AUTHENTICATION_EXCEPTION,
            PROXY_CONNECTION_EXCEPTION,
            AUTOSCRIPT_EVALUATION_EXCEPTION,
            LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION,
            LOCALREPOSITORY_DATABASE_EXCEPTION,
            HELPCENTER_SERVICE_DISABLE_EXCEPTION,
            HELPCENTER_INVALID_SERVER_EXCEPTION,
            CATALOG_NOT_FOUND_EXCEPTION,
            CATALOG_CRC_ERROR_EXCEPTION,
            CATALOG_ERROR_EXCEPTION,
            FILE_NOT_FOUND_EXCEPTION,
            UNKNOWN_EXCEPTION,
            INSTANCE_ISRUNNING
        };

       
        /// <summary>
        /// Each Start method creates a fresh source. TerminateCurrentThread cancels them. The
        /// search polling loop reads _cancelListProcess, so that one must exist before the thread
        /// starts.
        /// </summary>
        private CancellationTokenSource _cancelHelloProcess;
        private CancellationTokenSource _cancelListProcess;
        private CancellationTokenSource _cancelDownloadInstallProcess;

        private System.Threading.Thread helloprogressthread;
        private System.Threading.Thread listprogressthread;

        /// <summary>
        /// Search progress scaled by ReportProgress's initial and factor arguments and capped at
        /// 98; it is only written to the log.
        /// </summary>
        private int Totalprogress;
        private ProgressThreadEService.ThreadStatus threadstatus;
        
        private ProgressThreadEService.ProgressType progresstype;

        private SystemProperties properties;
        private Update[] updatedetails;

        /// <summary>
        /// Set by Pause under lock(this). While true, ReportProgress skips the percentage update
        /// and OnDownloadDelegate skips reporting.
        /// </summary>
        private bool pausing;
        /// <summary>
        /// Counts steps across calls: StartDownloadAndInstall and each group change in the
        /// cancellable ReportProgress both add to it, so its value depends on what ran before.
        /// </summary>
        private int currentstep;

        private CURRENT_STEP_TYPE plugincurrentstep;
        
        /// <summary>
        /// Comes from the two-argument constructor. InitDownloadAndInstallXmlInfo writes one XML
        /// entry per element, and InstallUpdates receives it together with OnlyDownloadUpdates.
        /// </summary>
        private Update[] DownloadAndInstallUpdates;
        private Update[] OnlyDownloadUpdates;
        private Update[] OnlyInstallUpdates;

        private int CurrentUpdateInstalledBackUp;
        private int TotalUpdatesToInstallBackUp;

        /// <summary>
        /// Scratch attribute set for XmlHelp.InsertNode; it is cleared and refilled before each
        /// node is inserted.
        /// </summary>
        private Dictionary<string, string> propertyList = new Dictionary<string, string>();
        private Dictionary<string, string> childnodeList = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, string>> childnodepropertyList = new Dictionary<string, Dictionary<string, string>>();

        private SuSdk sdk = SuSdk.Instance;
        /// <summary>
        /// Loop condition of ReportProgress, read and written across threads. It starts true, is
        /// set false when a search begins, and becomes true once the polled progress reaches
        /// taskmax.
        /// </summary>
        private bool processfinished = true;
        /// <summary>
        /// Lock that makes each read-check-write in SetThreadStatus atomic with respect to Stop.
        /// </summary>
        private object safeclose = new object();
        private string LastCurrentDescriptionInstallingBackUp = string.Empty;

        /// <summary>
        /// A search starts as CriticalProcessRunning, so a Stop that arrives before StartSearch
        /// reaches SafeClose becomes CancelingCriticalProcess instead of cancelling outright.
        /// </summary>
        public ProgressThreadEService(ProgressThreadEService.ProgressType type)
        {
            progresstype = type;
            threadstatus = ThreadStatus.CriticalProcessRunning;
        }

        /// <summary>
        /// threadstatus keeps its default of SafeClose here, so Stop on an install cancels directly
        /// instead of waiting.
        /// </summary>
        public ProgressThreadEService(ProgressThreadEService.ProgressType type, Update[] DownloadAndInstallUpdates)
        {
            progresstype = type;
            this.DownloadAndInstallUpdates = DownloadAndInstallUpdates;
        }


        private int _currentSearchPercentage = 0;
        private int _currentDownloadPercentage = 0;
        private int _currentInstallPercentage = 0;
        /// <summary>
        /// Last percentages written per stage; the Report* methods write only when a new value
        /// differs. Download and install share iDownloadAndInstallPercentage.
        /// </summary>
        private int iSearchPercentage = 0;
        private int iDownloadAndInstallPercentage = 0;





        #region Search Related.
        /// <summary>
        /// Returns the applicable updates, or null on cancellation or any failure. If the first
        /// phase throws RestartNeededException, the early return is skipped, but runProcess is
        /// still false, so control reaches the final return null.
        /// </summary>
        public Update[] StartSearch()
        {
            logger.Info("Reporting progress for the Search");

            bool runProcess = false;
            _cancelHelloProcess = new CancellationTokenSource();

            try
            {
                properties = sdk.GetSystemProperties();
                // Reaching SafeClose ends the critical part, so a later Stop cancels at once. A
                // Stop received earlier left CancelingCriticalProcess, which SafeClose cannot
                // overwrite; the check below catches that case.
                SetThreadStatus(ThreadStatus.SafeClose);

                if (this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    return null;
                }
                runProcess = true;
            }
            catch(Exception ex)
            {
                // The metric records a failure; the rc suffix carries the actual error code.
                TerminateCurrentThread();

                // For example, a ConnectException gives "failure(rc=connect_exceprion)"; a null
                // exception would give "failure(rc=)".
                string result = MetricCollectionSub.CheckResult.failure.ToString() + "(rc=" + HandleResultStatus(ex) + ")";
                MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, result);

                if (ex is RestartNeededException)
                {
                }
                else
                {
                    return null;
                }
            }

            try
            { 
                if (runProcess)
                {
                    listprogressthread = new System.Threading.Thread(new System.Threading.ThreadStart(ReportSearchProgress));
                    listprogressthread.Name = "GUISearchThread";

                    // Marks the search as running before the thread starts, so a later Stop or
                    // read sees it unfinished.
                    processfinished = false;

                    // CancelSuccessful here means Stop ran after SafeClose; nothing is started and
                    // the method falls through to return null.
                    if (this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        // do nothing when the process was cancelled
                    }
                    else
                    {
                        _cancelListProcess = new CancellationTokenSource();
                                             
                        try
                        {
                            // The thread is started before the blocking SDK call, so it can wait
                            // for IsTaskRunning while the search proceeds.
                            listprogressthread.Start();
                            // Blocks until the search ends; OnSearchingRepFolder is called back as
                            // repository folders are searched.
                            updatedetails = sdk.GetApplicableUpdates(new Tvt.Helpcenter.LocalRepository.searchingFolderDelegate(OnSearchingRepFolder), null);

                            // Ignored if Stop already moved the status to a cancel state; see
                            // SetThreadStatus.
                            SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                            // Cancels _cancelListProcess, which releases the progress thread if it
                            // is still waiting for a task to start.
                            TerminateCurrentThread();

                            return updatedetails;
                        }
                        catch(Exception ex)
                        {
                            TerminateCurrentThread();

                            // A cancelled search ends quietly, with no failure metric and no log
                            // entry.
                            if (!this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
                            {
                                string result = MetricCollectionSub.CheckResult.failure.ToString() + "(rc=" + HandleResultStatus(ex) + ")";
                                MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, result);

                                logger.Info(string.Format("Exception while handling StartSearch.exception info:{0}", ex.ToString()));
                            }

                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception that carries only the inner message.
                throw new Exception("Update[] StartSearch() catch an error:" + ex.Message);
            }

            return null;
        }

        private void ReportSearchProgress()
        {
            ReportProgress(0, 0.85f);
        }

        /// <summary>
        /// Smooths the displayed search percentage toward the SDK's real value. The bigger the gap,
        /// the bigger and faster each step: for example, real 40 and shown 10 gives diff 30, so +5
        /// with a 10 ms sleep; diff 15 gives +3 with a 50 ms sleep; diff 0 still gives +1 with a
        /// 600 ms sleep, so the display can run ahead of the real value. When it has run ahead, it
        /// waits 1500 ms for each point of the gap.
        /// </summary>
        private void ReportProgress(int initial, float factor)
        {
            int ehelloprogress = 0;
            int current = 0;

            int maxprogress = taskmax;

            int diff = 0;

            processfinished = false;

            TaskEvent te = null;
            // Creates the progress file, with Stage "Search" and Percentage "0", only when
            // CreateXmlFolder succeeds. If document creation fails, the method returns before
            // polling.
            if (Tvt.XmlHelp.XmlHelp.CreateXmlFolder(CommandLineParameters.StrProgressFileForEService))
            {
                // This static root name is shared: InitDownloadAndInstallXmlInfo sets it to
                // "DownloadAndInstall", so whichever ran last decides its value.
                CommandLineParameters.StrXmlFileRootNodeName = "Progress";
                if (false == Tvt.XmlHelp.XmlHelp.CreateXmlDocument(CommandLineParameters.StrProgressFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "utf-8", null))
                    return;

                Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Stage", false, null, "Search", null, null);
                Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", false, null, "0", null, null);
            }

            // Spins until the SDK reports a running task, so the first read of progress is real,
            // or until the search is over (StartSearch and Stop cancel _cancelListProcess).
            while (!sdk.IsTaskRunning() && !_cancelListProcess.IsCancellationRequested)
            {
                Thread.Sleep(20);
            }

            // Exits only when a poll returns exactly taskmax.
            while (!processfinished)
            {
                childnodeList.Clear();

                // A null event means no task is reported, which is taken as complete (100).
                te = sdk.getCurrentTaskProgress();
                if (te != null)
                {
                    current = te.Progress;
                }
                else
                {
                    current = maxprogress;
                }


                diff = current - ehelloprogress;

                if (current == maxprogress)
                {
                    processfinished = true;

                    logger.Info("GUI reporting progress: processfinished = true; *****progress=" + ehelloprogress + "*****current=" + current + "*****Totalprogress=" + Totalprogress);
                    Tvt.XmlHelp.XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", ((Int32)current).ToString());
                }
                else if (diff > 20)
                {
                    ehelloprogress += 5;
                    Thread.Sleep(10);
                }
                else if (diff > 12)
                {
                    ehelloprogress += 3;
                    Thread.Sleep(50);
                }
                else if (diff > 6)
                {
                    ehelloprogress += 2;
                    Thread.Sleep(200);
                }
                else if (diff > -1)
                {
                    ehelloprogress += 1;
                    Thread.Sleep(600);
                }
                else if (diff < 0)
                {
                    if(Math.Abs(diff)<10)
                        ehelloprogress += 1;

                    Thread.Sleep(1500 * Math.Abs(diff));
                }

                // Caps the shown value at 99, so the file shows 100 only after the SDK does.
                if (ehelloprogress >= maxprogress)
                    ehelloprogress = maxprogress - 1;

                if (!pausing && !processfinished)
                {
                    // With initial 0 and factor 0.85, shown 50 gives ceil(42.5) = 43; values of 99
                    // or more are pulled down to 98.
                    int iTotalProgress = initial + (int)Math.Ceiling((float)(ehelloprogress * factor));
                    Totalprogress = (iTotalProgress >= (maxprogress-1)) ? (maxprogress - 2) : iTotalProgress;

                    logger.Info("GUI reporting progress: *****progress=" + ehelloprogress + "*****current=" + current + "*****Totalprogress=" + Totalprogress);

                    // The file receives the smoothed value ehelloprogress, not the scaled
                    // Totalprogress.
                    Tvt.XmlHelp.XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", ehelloprogress.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the SDK's current task progress to the console for each folder callback during
        /// GetApplicableUpdates.
        /// </summary>
        private void OnSearchingRepFolder(string folderName)
        {
            TaskEvent te = Tvsu.Sdk.SuSdk.Instance.getCurrentTaskProgress();
            if (te != null)
            {
                Console.WriteLine(te.Progress);
            }
        }

        /// <summary>
        /// Pushes the search stage to 100 through ReportSearchProgress, which rewrites the whole
        /// progress file.
        /// </summary>
        private void SetStepsToDone()
        {
            ReportSearchProgress(taskmax);
        }

        /// <summary>
        /// Polling variant that follows the SDK's group names to advance currentstep and
        /// plugincurrentstep. It throws OperationCanceledException as soon as the token is
        /// cancelled, and finishes when progress reaches 100 or no task is running.
        /// </summary>
        private void ReportProgress(int initial, float factor, CancellationToken cancellationToken)
        {
            int ehelloprogress = 0;
            int maxprogress = taskmax;

            processfinished = false;
            // The sentinel value makes the first real group name count as a change.
            string entry_code = "x";

            TaskEvent te = null;
            cancellationToken.ThrowIfCancellationRequested();
           while (!processfinished)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (sdk.IsTaskRunning())
                {
                    te = sdk.getCurrentTaskProgress();

                    if (!entry_code.Equals(te.Event.GroupProcessName))
                    {
                        entry_code = te.Event.GroupProcessName;
                        currentstep++;

                        // Trace from currentstep 0: "HelloGroup" first gives 1, which sets
                        // SearchAgentPackage and moves to 2; the next new group gives 3, which
                        // sets DownloadPackageInfo; a later "RecognizerGroup" sets
                        // ProcessPackageInfo.
                        if (currentstep == 1 && entry_code.Equals("HelloGroup"))
                        {
                            plugincurrentstep = CURRENT_STEP_TYPE.SearchAgentPackage;
                            currentstep++;
                        }

                        if (3 == currentstep)
                        {
                            plugincurrentstep = CURRENT_STEP_TYPE.DownloadPackageInfo;
                        }
                        else if (entry_code.Equals("RecognizerGroup"))
                        {
                            plugincurrentstep = CURRENT_STEP_TYPE.ProcessPackageInfo;
                        }
                    }

                    ehelloprogress = te.Progress;
                }
                else
                {
                    // No running task counts as complete, which ends the loop.
                    ehelloprogress = maxprogress;
                }
                cancellationToken.ThrowIfCancellationRequested();
                logger.Fine("GUI reporting progress \n\t" 
                + "*****maxprogress=" + maxprogress+ "\n\t"
                + "*****current=" + ehelloprogress);

                if (ehelloprogress >= maxprogress)
                {
                    processfinished = true;
                }

                // Progress above 100 is reduced to 99, but processfinished is already set, so the
                // loop still ends.
                if (ehelloprogress > maxprogress)
                    ehelloprogress = maxprogress - 1;
                cancellationToken.ThrowIfCancellationRequested();
                if (!pausing)
                {
                    int iTotalProgress = initial + (int)Math.Ceiling((float)(ehelloprogress * factor));
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
        #endregion

        #region DownloadAndInstall Related


        /// <summary>
        /// Synchronous: it bumps currentstep, writes the XML skeleton, then blocks in the SDK until
        /// the install ends or throws.
        /// </summary>
        public void StartDownloadAndInstall()
        {

            logger.Info("Reporting progress for the Install");

            currentstep++;
            _cancelDownloadInstallProcess = new CancellationTokenSource();

            try
            {
                // If the skeleton cannot be built, the wrapped exception jumps to the catch below,
                // and InstallUpdates is never called.
                InitDownloadAndInstallXmlInfo();
                // Blocks until the SDK finishes. OnDownloadDelegate reports progress through the
                // callback meanwhile. Exceptions are not rethrown; they are logged, recorded as an
                // Exception metric, and cancel the install token.
                updatedetails = sdk.InstallUpdates(DownloadAndInstallUpdates, OnlyDownloadUpdates, new downloadingDelegate(OnDownloadDelegate));
                // For INSTALL, this cancels _cancelDownloadInstallProcess; for INSTALLDEFERRED, no
                // case matches and nothing is cancelled.
                TerminateCurrentThread();

                SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
            }
            catch (Exception ex)
            {
                TerminateCurrentThread();

                MetricCollection.Exception(ex.ToString());
                logger.Info(string.Format("Exception while handling StartDownloadAndInstall.exception info:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Builds the result file at StrXmlFileForEService: a DownloadAndInstall root with Download
        /// and InstallResult children, each with Progress="0". Each of those children gets one
        /// Package node per update, with its id and result NOT_STARTED. If CreateXmlFolder returns
        /// false, nothing is written and no error is raised. With the one-argument constructor the
        /// update array is null, so the loop throws, and the wrapped exception surfaces.
        /// </summary>
        private void InitDownloadAndInstallXmlInfo()
        {
            try
            {
   
                if (Tvt.XmlHelp.XmlHelp.CreateXmlFolder(CommandLineParameters.StrXmlFileForEService))
                {
                    CommandLineParameters.StrXmlFileRootNodeName = "DownloadAndInstall";
                    if (false == Tvt.XmlHelp.XmlHelp.CreateXmlDocument(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "utf-8", null))
                        return;

                    propertyList.Clear();
                    propertyList.Add("Progress", "0");

                    Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "Download", true, propertyList, null, null, null);
                    Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "InstallResult", true, propertyList, null, null, null);

                    foreach (Update pkg in DownloadAndInstallUpdates)
                    {

                        propertyList.Clear();
                        propertyList.Add("id", pkg.Package.Id);
                        propertyList.Add("result", "NOT_STARTED");

                        Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "Download", "Package", true, propertyList, null, null, null);
                        Tvt.XmlHelp.XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "InstallResult", "Package", true, propertyList, null, null, null);

                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("CreateXmlDocument catch an error:" + ex.Message);
            }
        }


        /// <summary>
        /// Moves the combined download-and-install percentage into its install half; see
        /// ReportInstallProgress.
        /// </summary>
        private void SetInstallAndDownloadStepsToDone(long current, long totalNumber)
        {
            ReportInstallProgress(current, totalNumber);
        }

        /// <summary>
        /// Progress comes from the SDK's current download event, not from the size argument;
        /// nothing is reported while paused or when the event has no download data.
        /// </summary>
        private void OnDownloadDelegate(long size)
        {
            TaskEvent tm = sdk.getCurrentTaskProgress();
            if (tm != null && tm.Event.DownloadEvent != null && !pausing)
            {
                ReportDownloadProgress(tm.Event.DownloadEvent.BytesDownloaded, tm.Event.DownloadEvent.TotalBytesToDownload);
            }
        }

        #endregion

        #region GETTERS/SETTERS


        public SuSdk Sdk
        {
            get
            {
                return this.sdk;
            }
        }

        public Update[] UpdateDetails
        {
            get
            {
                return this.updatedetails;
            }
        }

        public ProgressThreadEService.ThreadStatus ThreadStatusType
        {
            get
            {
                return this.threadstatus;
            }
        }

        public enum UpdateProcessStage
        {
            Search,
            DownloadAndInstall
        };

        /// <summary>
        /// Rebuilds and overwrites the whole progress file on each call as
        /// &lt;Progress&gt;&lt;Stage/&gt;&lt;Percentage/&gt;&lt;/Progress&gt;. Save errors are
        /// swallowed, so a failed progress write never stops a search or install.
        /// </summary>
        private void LogUpdateProgress(UpdateProcessStage stage, int percentage)
        {
            lock (static_obj)
            {
                try
                {
                    System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                    System.Xml.XmlDeclaration xmldecl;
                    xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
                    xmldoc.InsertBefore(xmldecl, xmldoc.DocumentElement);
                    System.Xml.XmlElement fnode, node;

                    fnode = xmldoc.CreateElement("Progress");
                    xmldoc.AppendChild(fnode);

                    node = xmldoc.CreateElement("Stage");
                    if (stage == UpdateProcessStage.Search)
                        node.InnerText = "Search";
                    else
                        node.InnerText = "DownloadAndInstall";
                    fnode.AppendChild(node);

                    node = xmldoc.CreateElement("Percentage");
                    node.InnerText = percentage.ToString();
                    fnode.AppendChild(node);

                    xmldoc.Save(CommandLineParameters.StrProgressFileForEService);
                }
                catch (Exception e)
                { }
            }
        }

        /// <summary>
        /// Writes the search stage only when the value changed, so repeated calls with the same
        /// percentage do not touch the file.
        /// </summary>
        private void ReportSearchProgress(int Percentage)
        {

            int current = Percentage;
            if (current != iSearchPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.Search, Percentage);
                iSearchPercentage = current;
            }
        }

        /// <summary>
        /// Maps the download onto 0-50 using integer division: 30 of 120 bytes gives 100*30/120 =
        /// 25, then 25/2 = 12. A zero or negative total is ignored, which avoids dividing by zero.
        /// </summary>
        private void ReportDownloadProgress(long DownloadSize,
                                            long TotalSize)
        {
            if (TotalSize <= 0)
                return;

            int current = (int)((100 * DownloadSize / TotalSize) / 2);

            if (current != iDownloadAndInstallPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.DownloadAndInstall, current);
                iDownloadAndInstallPercentage = current;
            }
        }

        /// <summary>
        /// Maps installed-update counts onto 50-100: 3 of 4 gives 100*3/4 = 75, then 75/2 = 37,
        /// plus 50 = 87. There is no check on TotalNumber here, so zero raises
        /// DivideByZeroException.
        /// </summary>
        private void ReportInstallProgress(long current, long TotalNumber)
        {
            int nextCurrent = (int)(50 + (100 * current / TotalNumber) / 2);
            if (nextCurrent != iDownloadAndInstallPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.DownloadAndInstall, nextCurrent);
                iDownloadAndInstallPercentage = nextCurrent;
            }
        }


        #endregion

        #region Thread Stop

        /// <summary>
        /// Cancels only the token sources for this progress type. The null checks cover a Stop that
        /// arrives before a Start method created them. This does not stop SDK work; Stop calls
        /// CancelCurrentTask for that.
        /// </summary>
        private void TerminateCurrentThread()
        {
            switch (progresstype)
            {
                case ProgressThreadEService.ProgressType.SEARCH:
                    {
                        if (_cancelHelloProcess != null)
                        {
                            _cancelHelloProcess.Cancel();
                        }
                        if (_cancelListProcess != null)
                        {
                            _cancelListProcess.Cancel();
                        }
                        break;
                    }
                case ProgressThreadEService.ProgressType.INSTALL:
                    {
                        if (_cancelDownloadInstallProcess != null)
                        {
                            _cancelDownloadInstallProcess.Cancel();
                        }

                        break;
                    }
            }
        }

        #endregion

        /// <summary>
        /// ProcessFinishedAlready applies unless a cancel is under way. A cancel request turns
        /// SafeClose into CancelSuccessful, turns CriticalProcessRunning into
        /// CancelingCriticalProcess, and leaves other states alone. SafeClose cannot replace
        /// CancelingCriticalProcess, and CriticalProcessRunning cannot replace CancelSuccessful.
        /// The returned value is read after the lock is released.
        /// </summary>
        private ThreadStatus SetThreadStatus(ThreadStatus status)
        {
            lock (safeclose)
            {
                if (status.Equals(ThreadStatus.ProcessFinishedAlready))
                {
                    if (!this.threadstatus.Equals(ThreadStatus.CancelSuccessful) && !this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                    {
                        this.threadstatus = ThreadStatus.ProcessFinishedAlready;
                    }
                }
                else if (status.Equals(ThreadStatus.CancelSuccessful))
                {
                    if (this.threadstatus.Equals(ThreadStatus.SafeClose))
                    {
                        this.threadstatus = ThreadStatus.CancelSuccessful;
                    }
                    else if (this.threadstatus.Equals(ThreadStatus.CriticalProcessRunning))
                    {
                        this.threadstatus = ThreadStatus.CancelingCriticalProcess;
                    }
                }
                else if (status.Equals(ThreadStatus.SafeClose))
                {

                    if (!this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                    {
                        this.threadstatus = ThreadStatus.SafeClose;
                    }
                }
                else if (status.Equals(ThreadStatus.CriticalProcessRunning))
                {
                    if (!this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        this.threadstatus = ThreadStatus.CriticalProcessRunning;
                    }
                }
            }
            return this.threadstatus;
        }

        /// <summary>
        /// Returns true at the first update that is not hidden, not installed or installing, and
        /// not OPTIONAL severity; an empty array gives false.
        /// </summary>
        public static bool IsNotAllDeferOrHiddenUpdates(Update[] ups)
        {
            bool nonDeferUpdateExist = false;
            foreach (Update u in ups)
            {
                if (!u.Package.Hide && u.Status != UpdateStatus.Installed 
                                    && u.Status != UpdateStatus.Installing 
                                    && Tvt.XmlPackageProcessor.SeverityType.OPTIONAL != u.Package.Severity.Type)
                {
                    nonDeferUpdateExist = true;
                    break;
                }
            }

            return nonDeferUpdateExist;
        }

        /// <summary>
        /// Logs the exception and maps it to a lower-case ResultStatus name; a null exception gives
        /// an empty string. The first matching type test wins, so a subtype must be tested before
        /// any listed base type.
        /// </summary>
        public static string HandleResultStatus(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }

            ProgressThreadEService.ResultStatus errorResult = ResultStatus.FAILURE;

            if (e is Tvsu.Engine.Process.EgatherException)
            {
                errorResult = ResultStatus.EGATER_EXCEPRION;

                logger.Info("Error while gathering user information.", e);
            }
            else if (e is Tvsu.Engine.Process.HelloProcessException)
            {
                errorResult = ResultStatus.MAPPING_INTERFACE_EXCEPRION;

                logger.Info("Error while gathering user information.", e);
            }
            else if (e is Tvt.FileDownloader.CertificateValidationException)
            {
                errorResult = ResultStatus.CERTIFICATE_VALIDATION_EXCEPRION;

                logger.Info("Error establishing a trusted connection.", e);
            }
            else if (e is Tvt.FileDownloader.DownloadException)
            {
                errorResult = ResultStatus.DOWNLOAD_EXCEPRION;

                logger.Info("Error while downloading packages.", e);
            }
            else if (e is Tvt.FileDownloader.ConnectException)
            {
                errorResult = ResultStatus.CONNECT_EXCEPRION;

                logger.Info("Unable to connect.", e);
            }
            else if (e is Tvt.FileDownloader.NotEnoughDiskSpace)
            {
                errorResult = ResultStatus.NOT_ENOUGHDISKSPACE;

                logger.Info("Not enough disk space.", e);
            }
            else if (e is Tvt.ConnectionSettings.ProxyAuthenticationException)
            {
                errorResult = ResultStatus.PROXY_AUTHENTICATION_EXCEPTION;

                logger.Info("Incorrect authentication information provided.", e);
            }
            else if (e is Tvt.ConnectionSettings.ProxyConnectionException)
            {
                errorResult = ResultStatus.PROXY_CONNECTION_EXCEPTION;

                logger.Info("Unable to connect to Proxy server.", e);
            }
            else if (e is Tvt.ConnectionSettings.SocksConnectionException)
            {
                // Socks failures share the proxy connection result.
                errorResult = ResultStatus.PROXY_CONNECTION_EXCEPTION;

                logger.Info("Unable to connect to Socks server.", e);
            }
            else if (e is Tvt.ConnectionSettings.AutoScriptEvaluationException)
            {
                errorResult = ResultStatus.AUTOSCRIPT_EVALUATION_EXCEPTION;

                logger.Info("Error evaluating autoconfiguration script.", e);
            }
            else if (e is Tvt.UNC_Authenticator.ConnectionFailureException)
            {
                errorResult = ResultStatus.LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION;

                logger.Info("Unable to connect to the local repository.", e);
            }
            else if (e is Tvt.Helpcenter.LocalRepositoryIndexProcessor.LocalRepositoryDatabaseException)
            {
                errorResult = ResultStatus.LOCALREPOSITORY_DATABASE_EXCEPTION;

                logger.Info("The Local Repository database was deleted, or is corrupted.", e);
            }
            else if (e is Tvsu.Engine.Process.HelpCenterServiceDisableException || e is Tvt.Helpcenter.Quest.UnknownException)
            {
                errorResult = ResultStatus.HELPCENTER_SERVICE_DISABLE_EXCEPTION;

                logger.Info("Contact Quest is disabled.", e);
            }
            else if (e is Tvt.Helpcenter.Quest.NoResultsFoundException)
            {
                // Receiving no results is reported as up to date, not as a failure.
                errorResult = ResultStatus.UP_TO_DATE;

                logger.Info("No results found on Quest for the current system.", e);
            }
            else if (e is Tvsu.Engine.Process.HelpCenterInvalidServerException)
            {
                errorResult = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;

                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            else if (e is Tvt.Helpcenter.Quest.CatalogNotFoundException)
            {
                errorResult = ResultStatus.CATALOG_NOT_FOUND_EXCEPTION;

                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            else if (e is Tvt.Helpcenter.Quest.CatalogErrorException)
            {
                // Exact, case-sensitive match on the message picks the CRC-specific result.
                if (e.Message == "CRC Match Failed")
                    errorResult = ResultStatus.CATALOG_CRC_ERROR_EXCEPTION;
                else
                    errorResult = ResultStatus.CATALOG_ERROR_EXCEPTION;

                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            else if (e is Tvsu.Engine.Process.PackageContentServerProtocolException)
            {
                errorResult = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;

                logger.Info("Error contacting the Content Server.", e);
            }
            else if (e is System.IO.FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
            {
                errorResult = ResultStatus.FILE_NOT_FOUND_EXCEPTION;

                logger.Info("Unknown error was encountered.", e);
            }
            else
            {
                errorResult = ResultStatus.UNKNOWN_EXCEPTION;

                logger.Severe("This exception was NOT expected. This is supposed to never be logged.", e);
            }

            return errorResult.ToString().ToLower();
        }

        /// <summary>
        /// The effect depends on the state when called. After SafeClose, Stop cancels the tokens
        /// and the SDK task at once. During CriticalProcessRunning, it becomes
        /// CancelingCriticalProcess: a search only logs, and StartSearch later sees the state and
        /// returns null, while other types cancel the SDK task. After ProcessFinishedAlready,
        /// nothing changes. Exceptions are swallowed, and the resulting status is returned.
        /// </summary>
        public ThreadStatus Stop()
        {
            try
            {
                logger.Info("Stopping progress...");
                SetThreadStatus(ThreadStatus.CancelSuccessful);

                if (this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
                {
                    logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");

                    TerminateCurrentThread();

                    sdk.CancelCurrentTask();
                }
                else if (this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    logger.Info("Critical process is running... waiting until this process finishes...");

                    if (!this.progresstype.Equals(ProgressType.SEARCH))
                    {
                        logger.Info("Canceling task (SDK)");
                        sdk.CancelCurrentTask();
                    }
                }
            }
            catch (Exception)
            {
            }

            return this.threadstatus;
        }

        /// <summary>
        /// Changes pausing only when the SDK accepts the request; otherwise the old value is kept.
        /// Returns whether the SDK accepted.
        /// </summary>
        public bool Pause(bool bPause)
        {
            bool isPaused = false;
            bool oldPauseState = pausing;

            bool servicePaused = sdk.PauseCurrentTask(bPause);

            if (servicePaused == true)
            {
                lock (this)
                {
                    pausing = bPause;
                }

                logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");
                isPaused = true;
            }
            else
            {
                lock (this)
                {
                    pausing = oldPauseState;
                }
            }


            return isPaused;
        }

    }
}
