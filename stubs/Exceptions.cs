// Stand-in for the maker's libraries' delegates and exceptions (file downloader, UNC
// authenticator, connection settings, help center): each exception only carries its message.
using System;

namespace Tvt.FileDownloader
{
    public delegate void downloadingDelegate(long size);

    public class FileToDownloadBean
    {
        public FileToDownloadBean(string localPath, string crc)
        {
            LocalPath = localPath;
            CRC = crc;
        }

        public string LocalPath { get; private set; }
        public string CRC { get; private set; }
    }

    public class CertificateValidationException : Exception { public CertificateValidationException(string message) : base(message) { } }
    public class DownloadException : Exception { public DownloadException(string message) : base(message) { } }
    public class ConnectException : Exception { public ConnectException(string message) : base(message) { } }
    public class NotEnoughDiskSpace : Exception { public NotEnoughDiskSpace(string message) : base(message) { } }
}

namespace Tvt.UNC_Authenticator
{
    public interface IUncAuthenticator
    {
        void Connect(string path);
    }

    public class ConnectionFailureException : Exception { public ConnectionFailureException(string message) : base(message) { } }
}

namespace Tvt.ConnectionSettings
{
    public class ProxyAuthenticationException : Exception { public ProxyAuthenticationException(string message) : base(message) { } }
    public class ProxyConnectionException : Exception { public ProxyConnectionException(string message) : base(message) { } }
    public class SocksConnectionException : Exception { public SocksConnectionException(string message) : base(message) { } }
    public class AutoScriptEvaluationException : Exception { public AutoScriptEvaluationException(string message) : base(message) { } }
}

namespace Tvt.Helpcenter.LocalRepository
{
    public delegate void searchingFolderDelegate(string folderName);
}

namespace Tvt.Helpcenter.LocalRepositoryIndexProcessor
{
    public class LocalRepositoryDatabaseException : Exception { public LocalRepositoryDatabaseException(string message) : base(message) { } }
}

namespace Tvt.Helpcenter.Quest
{
    public class UnknownException : Exception { public UnknownException(string message) : base(message) { } }
    public class NoResultsFoundException : Exception { public NoResultsFoundException(string message) : base(message) { } }
    public class CatalogNotFoundException : Exception { public CatalogNotFoundException(string message) : base(message) { } }
    public class CatalogErrorException : Exception { public CatalogErrorException(string message) : base(message) { } }
}
