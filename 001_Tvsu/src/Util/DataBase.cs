using System.Collections.Generic;
using System.IO;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvt.XmlHelp;

namespace Tvsu.Util
{
    /// <summary>
    /// The status and dates of each update, kept in updates.xml in the app data folder.
    /// </summary>
    public class DataBase
    {
        private static readonly DataBase instance = new DataBase();

        public static DataBase Instance
        {
            get { return instance; }
        }

        private static string FileName
        {
            get { return Path.Combine(EnvironmentManager.GetAppDataFolder(), "updates.xml"); }
        }

        public void ChangeStatus(Update update, UpdateStatus status)
        {
            update.Status = status;
            Store(FileName, "Updates", "Update", update.Id, new Dictionary<string, string> { { "status", status.ToString() } });
        }

        public void ChangeInstallDate(Update update)
        {
            Store(FileName, "Updates", "Update", update.Id, new Dictionary<string, string>
            {
                { "installDate", update.InstallDate.ToString() },
                { "deferredDate", update.DeferredDate.ToString() }
            });
        }

        /// <summary>
        /// Sets the values on the node whose id is given, adding the node (and the file) first when
        /// there is none.
        /// </summary>
        internal static void Store(string file, string rootName, string nodeName, string id, Dictionary<string, string> values)
        {
            if (!File.Exists(file) && XmlHelp.CreateXmlFolder(file))
            {
                XmlHelp.CreateXmlDocument(file, rootName, "utf-8", null);
            }
            if (!XmlHelp.InsertAttributes(file, rootName, nodeName, "id", id, values))
            {
                values.Add("id", id);
                XmlHelp.InsertNode(file, rootName, nodeName, true, values, null, null, null);
            }
        }
    }
}
