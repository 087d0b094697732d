// Stand-in for the maker's usage metrics service (Evritra.QualityStats): each event is appended,
// with its dimensions, as one line to metrics.log in the data folder instead of being sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.QualityStats
{
    public class EvritraQualityStats
    {
        private readonly string file;
        private readonly string application;
        private readonly object sync = new object();

        public EvritraQualityStats(string appName, string version, string dataFolder, string appId, object settings, bool debug)
        {
            file = Path.Combine(dataFolder, "metrics.log");
            application = appName + " " + version;
        }

        public void Initialize(bool createFolder)
        {
            if (createFolder)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
            }
        }

        public void LogEvent(string name, Dictionary<string, string> dimensions)
        {
            string line = DateTime.Now.ToString("s") + " " + application + " " + name + " "
                + string.Join(";", dimensions.Select(d => d.Key + "=" + d.Value));
            lock (sync)
            {
                File.AppendAllText(file, line + System.Environment.NewLine);
            }
        }
    }
}
