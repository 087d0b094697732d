using System;
using System.Collections;
using Tvsu.Beans;
using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// What a process is given and what it answers: the updates to install, the updates only to
    /// download, and the response.
    /// </summary>
    public class Session
    {
        public Update[] UpdateRequest { get; set; }
        public Update[] DeferredUpdates { get; set; }
        public ArrayList UpdateResponse { get; set; }
    }

    /// <summary>
    /// A step of a task, run as PreProcess, Start and PostProcess on its session.
    /// </summary>
    public abstract class AbstractProcess
    {
        public Session session { get; set; }
        public abstract IEvent progress { get; }
        public abstract string GroupProcessName { get; }
        public abstract string processName { get; }
        public abstract void PreProcess();
        public abstract void Start();
        public abstract void PostProcess();
        public abstract void Cancel();
    }

    public class EgatherException : Exception { public EgatherException(string message) : base(message) { } }
    public class HelloProcessException : Exception { public HelloProcessException(string message) : base(message) { } }
    public class HelpCenterServiceDisableException : Exception { public HelpCenterServiceDisableException(string message) : base(message) { } }
    public class HelpCenterInvalidServerException : Exception { public HelpCenterInvalidServerException(string message) : base(message) { } }
    public class PackageContentServerProtocolException : Exception { public PackageContentServerProtocolException(string message) : base(message) { } }
}
