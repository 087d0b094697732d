/*
 * Describes one package found in a repository folder and where its files go on this machine. The
 * constructor takes the folder as ServerURL and builds LocalPath from the folder's last name under
 * the app data folder. It sets the status to PICK_LIST and gives the update an empty Detector,
 * whose CoreqUpdates the search fills later. The Get…Files methods turn the package's file lists
 * into download entries, each a path under LocalPath plus its CRC.
 */
using System.IO;
using System.Linq;
using Tvt.FileDownloader;
using Tvt.XmlPackageProcessor;
using Tvsu.Environment;

namespace Tvsu.Beans
{
    public enum UpdateStatus
    {
        /// <summary>
        /// Status names are stored as text by DataBase.ChangeStatus, so renaming a member changes
        /// what is written to updates.xml.
        /// </summary>
        PICK_LIST, INSTALL_PENDING, INSTALL_SUCCESSFUL, INSTALL_FAILED, INSTALL_AFTER_REBOOT,
        DOWNLOAD_FAILED, DECLINED, DEFERRED, Installed, Installing
    }

    public enum RepositoryTypes { PRELOAD, SUPPORTCENTER, LOCAL }

    public class Detector
    {
        public Update[] CoreqUpdates { get; set; }
    }

    /// <summary>
    /// A package found in a repository folder (ServerURL) and the place its files are downloaded
    /// to (LocalPath).
    /// </summary>
    public class Update
    {
        public const string DESCRIPTOR_FILE = "package.xml";

        public Update(Package package, string serverUrl, RepositoryTypes repositoryType)
        {
            Package = package;
            ServerURL = serverUrl;
            RepositoryType = repositoryType;
            // For example, a ServerURL of "D:\repo\pkg1\" is trimmed to "D:\repo\pkg1", so
            // GetFileName gives "pkg1" and LocalPath becomes the app data folder +
            // "sessionSE\Repository\pkg1\". The trim matters: with the trailing separator left on,
            // GetFileName would return an empty name.
            LocalPath = EnvironmentManager.GetAppDataFolder() + @"sessionSE\Repository\"
                + Path.GetFileName(serverUrl.TrimEnd(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
            Detector = new Detector();
            Status = UpdateStatus.PICK_LIST;
        }

        public Package Package { get; private set; }
        public string Id { get { return Package.Id; } }
        public string Title { get { return Package.Title; } }
        public UpdateStatus Status { get; set; }
        public long InstallDate { get; set; }
        public long DeferredDate { get; set; }
        public RepositoryTypes RepositoryType { get; private set; }
        public string LocalPath { get; private set; }
        public string ServerURL { get; private set; }
        public Detector Detector { get; private set; }

        public FileToDownloadBean[] GetInstallerFiles() { return Files(Package.InstallerFiles); }
        public FileToDownloadBean[] GetReadmeFiles() { return Files(Package.ReadmeFiles); }
        public FileToDownloadBean[] GetLicenseFiles() { return Files(Package.LicenseFiles); }
        public FileToDownloadBean[] GetExternalFiles() { return Files(Package.ExternalFiles); }

        public FileToDownloadBean[] GetXmlDescriptorFile()
        {
            // Only the name is set on the descriptor entry, so its local path is LocalPath +
            // "package.xml".
            return Files(new[] { new PackageFile { Name = DESCRIPTOR_FILE } });
        }

        private FileToDownloadBean[] Files(PackageFile[] files)
        {
            // A null list from the package throws here rather than giving an empty array.
            return files.Select(f => new FileToDownloadBean(Path.Combine(LocalPath, f.Name), f.CRC)).ToArray();
        }
    }
}
