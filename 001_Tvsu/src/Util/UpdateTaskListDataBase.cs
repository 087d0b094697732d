/*
 * Keeps updatetasklist.xml in the app data folder up to date for the service that reads it. The
 * file holds the update task's stage as one Stage element and each package's status as a Task node
 * keyed by package id. The stage creates the file when it is missing and is overwritten in place
 * after that. Statuses go through DataBase.Store, which adds a Task node for a new id and
 * otherwise sets its status attribute.
 */
using System.Collections.Generic;
using System.IO;
using Tvsu.Environment;
using Tvsu.Util;
using Tvt.XmlHelp;

namespace TvsuServiceCommon
{
    public enum UpdateTaskStage { installing }

    /// <summary>
    /// Member names are written as text, for example "pendinginstall", so renaming one changes what
    /// the service reads.
    /// </summary>
    public enum UpdateTaskStatus { pendinginstall, installing, installed, installfailed }

    /// <summary>
    /// The stage of the update task and the status of each package, kept in updatetasklist.xml in
    /// the app data folder for the service to read.
    /// </summary>
    public class UpdateTaskListDataBase
    {
        private const string ROOT = "UpdateTaskList";
        private static readonly UpdateTaskListDataBase instance = new UpdateTaskListDataBase();

        public static UpdateTaskListDataBase Instance
        {
            get { return instance; }
        }

        private static string FileName
        {
            get { return Path.Combine(EnvironmentManager.GetAppDataFolder(), "updatetasklist.xml"); }
        }

        public void SetUpdateTaskStage(UpdateTaskStage stage)
        {
            if (!File.Exists(FileName) && XmlHelp.CreateXmlFolder(FileName))
            {
                XmlHelp.CreateXmlDocument(FileName, ROOT, "utf-8", null);
            }
            // When UpdateNode returns false, a Stage element holding the stage name is inserted
            // instead.
            if (!XmlHelp.UpdateNode(FileName, ROOT, "Stage", stage.ToString()))
            {
                XmlHelp.InsertNode(FileName, ROOT, "Stage", false, null, stage.ToString(), null, null);
            }
        }

        public void ChangeUpdateTaskStatus(string packageId, UpdateTaskStatus status)
        {
            DataBase.Store(FileName, ROOT, "Task", packageId, new Dictionary<string, string> { { "status", status.ToString() } });
        }
    }
}
