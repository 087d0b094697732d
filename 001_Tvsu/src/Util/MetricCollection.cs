/*
 * Forwards launch-mode, repository-type and metric events to MetricCollectionSub while keeping
 * metric failures away from callers: each forwarding call except SelfUpdate sits in a try/catch
 * that swallows any exception. RepoType is the one value worked out here, from the first
 * configured local repository, and it is cached in a static field.
 */
using System;
using Evritra.QualityStats;

namespace Tvsu.Util
{
    public class MetricCollection
    {
        /// <summary>
        /// Reading returns an empty string if the read throws; writing ignores any failure,
        /// including one from the registry write done by MetricCollectionSub's setter.
        /// </summary>
        public static String LaunchMode
        {
            get
            {
                try
                {
                    return MetricCollectionSub.LaunchMode;
                }
                catch
                {
                    return "";
                }
            }
            set
            {
                try
                {
                    MetricCollectionSub.LaunchMode = value;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Cached repository kind; String.Empty means not yet derived, so the getter keeps retrying
        /// until a non-empty value is stored.
        /// </summary>
        private static String repotype = String.Empty;
        public static String RepoType
        {
            get
            {
                // Environment here resolves to the Tvsu.Environment namespace, not
                // System.Environment. Derivation runs only when nothing is cached and the first
                // local repository entry exists and is non-empty; otherwise String.Empty is
                // returned and checked again on the next read.
                if ((String.Empty == repotype) &&
                        (Environment.EnvironmentManager.Instance.AryStrLocalRepositories != null) &&
                        (Environment.EnvironmentManager.Instance.AryStrLocalRepositories.Length > 0) &&
                        (Environment.EnvironmentManager.Instance.AryStrLocalRepositories[0] != null) &&
                        (Environment.EnvironmentManager.Instance.AryStrLocalRepositories[0].Length > 0))
                {
                    // Upper-casing makes the prefix test case-insensitive: "supportcenter_01"
                    // gives "support", while "C:\Repo" gives "local".
                    if (Environment.EnvironmentManager.Instance.AryStrLocalRepositories[0].ToUpper().StartsWith("SUPPORTCENTER"))
                    {
                        repotype = "support";
                    }
                    else
                        repotype = "local";
                }
                return repotype;
            }
            // A value set here is kept by the getter; setting String.Empty makes the getter derive
            // it again.
            set
            {
                repotype = value;
            }
        }
        /// <summary>
        /// Failures while creating the agent are swallowed; later event calls retry creation, since
        /// MetricCollectionSub only creates the agent while it is still null.
        /// </summary>
        public static void InitMetricCollectionAgent()
        {
            try
            {
                MetricCollectionSub.InitMetricCollectionAgent();
                
            }
            catch
            {
            }
        }

        public static void AppOpened(String appstatus)
        {
            try
            {
                MetricCollectionSub.AppOpened(appstatus);
            }
            catch (Exception)
            {
            }
        }
        public static void CheckForUpdates(String launchmode, String repositoryType, String checkresult)
        {
            try
            {
                MetricCollectionSub.CheckForUpdates(launchmode, repositoryType, checkresult);
            }
            catch
            {
            }
        }
        public static void ScheduledUpdates(String autoupdatestate, String autoupdatetype, String autoupdatenotification)
        {
            try
            {
                MetricCollectionSub.ScheduledUpdates(autoupdatestate, autoupdatetype, autoupdatenotification);
            }
            catch
            {
            }
        }
        public static void InstallUpdate(String launchmode, String updateId, String updatename,
                                            String updateseverity, String installresult, String repositoryType,
                                            String versions, String privilegeLevel)
        {
            try
            {
                MetricCollectionSub.InstallUpdate(launchmode, updateId, updatename, updateseverity, installresult,
                                                repositoryType, versions, privilegeLevel);
            }
            catch
            {
            }
        }

        public static void UpdateMetricsStatus(String metricsstatus)
        {
            try
            {
                MetricCollectionSub.UpdateMetricsStatus(metricsstatus);
            }
            catch
            {
            }
        }

        public static void Exception(String exception)
        {
            try
            {
                MetricCollectionSub.Exception(exception);
            }
            catch
            {
            }
        }
        /// <summary>
        /// No try/catch here; MetricCollectionSub.SelfUpdate catches exceptions inside its own
        /// body.
        /// </summary>
        public static void SelfUpdate()
        {
            MetricCollectionSub.SelfUpdate();
        }
    }
}
