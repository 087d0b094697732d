// Plain stand-ins for Windows host facilities that this host does not have: event tracing
// (ETWLib, written to System.Diagnostics.Trace), the hardware scan cache (EgatherManager, nothing
// is cached here) and the network-share logon (TvsuUNCAuthenticator, which only checks that the
// path is reachable).
using System.Diagnostics;
using System.IO;
using Tvt.UNC_Authenticator;

namespace Tvsu.ETW
{
    public class ETWLib
    {
        public void Init()
        {
        }

        public void LogMessage(string message)
        {
            Trace.WriteLine(message, "ETW");
        }
    }
}

namespace Tvsu.Egather
{
    public static class EgatherManager
    {
        public static void InvalidateEgather()
        {
        }
    }
}

namespace Tvsu.UNC_Authenticator
{
    public class TvsuUNCAuthenticator : IUncAuthenticator
    {
        public void Connect(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new ConnectionFailureException("The path " + path + " is not reachable");
            }
        }
    }
}
