using System;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The files that the kernel shares with the service that reads them, set by the host.
    /// </summary>
    public static class CommandLineParameters
    {
        public static string StrProgressFileForEService { get; set; }

        public static string StrXmlFileRootNodeName { get; set; }

        /// <summary>
        /// The DownloadAndInstall file: the kernel creates it and the install process writes its
        /// results into it, so both names hold one value.
        /// </summary>
        public static string StrXmlFileForEService
        {
            get { return Tvt.XmlHelp.XmlHelp.StrXmlFileForEService; }
            set { Tvt.XmlHelp.XmlHelp.StrXmlFileForEService = value; }
        }
    }
}

namespace Tvsu.Exceptions
{
    public class RestartNeededException : Exception
    {
        public RestartNeededException(string message) : base(message) { }
    }
}

namespace Tvsu.Interface.ControlPanel
{
    public enum CURRENT_STEP_TYPE { SearchAgentPackage, DownloadPackageInfo, ProcessPackageInfo }
}
