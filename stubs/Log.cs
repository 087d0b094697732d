// Stand-in for the maker's Tvt.Util.Log library: a logger that appends time-stamped lines to one
// file and drops the levels below its current level.
using System;
using System.IO;

namespace Tvt.Util.Log
{
    public enum Level { Finest, Finer, Fine, Info, Warning, Severe, INFORMATION = Info, ERROR = Severe }

    public interface ILogger
    {
        void Log(Level level, string message);
        void Log(Level level, string message, Exception exception);
        void LogHead(string head);
    }

    public class TvtLogger : ILogger, IDisposable
    {
        private readonly string path;
        private readonly object sync = new object();
        private bool disposed;

        public TvtLogger(string path)
        {
            this.path = path;
        }

        public Level CurrentLevel { get; set; }

        public void Log(Level level, string message)
        {
            Log(level, message, null, 0);
        }

        public void Log(Level level, string message, Exception exception)
        {
            Log(level, message, exception, 0);
        }

        // The frame count names how far the caller is from the code that logs; lines carry no
        // caller, so it is not used.
        public void Log(Level level, string message, int frames)
        {
            Log(level, message, null, frames);
        }

        public void Log(Level level, string message, Exception exception, int frames)
        {
            if (level >= CurrentLevel)
            {
                Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
                    + (exception == null ? "" : System.Environment.NewLine + exception));
            }
        }

        public void LogHead(string head)
        {
            Write(head);
        }

        private void Write(string line)
        {
            lock (sync)
            {
                if (!disposed)
                {
                    File.AppendAllText(path, line + System.Environment.NewLine);
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
            }
        }
    }
}
