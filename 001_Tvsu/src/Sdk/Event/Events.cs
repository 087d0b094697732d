/*
 * Progress records handed out while a task runs. IEvent is what a process reports. ProcessEvent
 * carries one step's percentage and, during downloads, its byte counts. InstallProcessEvent adds
 * counts of the updates being installed.
 */
namespace Tvsu.Sdk.Event
{
    public interface IEvent
    {
        string GroupProcessName { get; }
        DownloadEvent DownloadEvent { get; }
    }

    public class DownloadEvent
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }
    }

    /// <summary>
    /// The progress of a task's step; its text is the percentage.
    /// </summary>
    public class ProcessEvent : IEvent
    {
        public string ProcessName { get; set; }
        public string GroupProcessName { get; set; }
        public int Progress { get; set; }
        /// <summary>
        /// Stays null during a search; SuSdk.InstallUpdates sets it before copying files.
        /// </summary>
        public DownloadEvent DownloadEvent { get; set; }

        public override string ToString()
        {
            return Progress.ToString();
        }
    }

    public class InstallProcessEvent : ProcessEvent
    {
        public string CurrentDescriptionInstalling { get; set; }
        public int CurrentUpdateInstalled { get; set; }
        public int TotalUpdatesToInstall { get; set; }
    }
}
