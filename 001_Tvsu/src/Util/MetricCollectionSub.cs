/*
 * Records usage events through an EvritraQualityStats agent. Except for UpdateMetricsStatus, each
 * event method returns early when EnvironmentManager.IsMetricsEnabled() is false. It then lazily
 * creates the shared static agent with InitMetricCollectionAgent, builds a dictionary keyed by
 * VarDimensions member names, and logs it under an EventName member name. Every event method
 * swallows all exceptions inside its body, so a missing agent or a failing LogEvent only drops
 * that event. The LaunchMode setter stores the mode in the registry as well as in memory, which is
 * where SelfUpdate later reads it back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using Evritra.QualityStats;
using Tvsu.Environment;
using Tvt.Util;

namespace Tvsu.Util
{
    public class MetricCollectionSub
    {
        private static Dictionary<String, bool> displaylogrecord = new Dictionary<String, bool>();
        private static Dictionary<String, bool> declinedlogrecord = new Dictionary<String, bool>();
        /// <summary>
        /// Shared agent, created at most once by InitMetricCollectionAgent; it stays null until a
        /// construction succeeds.
        /// </summary>
        private static EvritraQualityStats m_Stats = null;
        /// <summary>
        /// Member names are sent as dimension keys through ToString(), so renaming a member changes
        /// the recorded key.
        /// </summary>
        public enum VarDimensions
        {
            LaunchMode,
            RepoType,
            CheckResult,
            UpdateId,
            UpdateName,
            UpdateSeverity,
            UpdateResult,
            UpdateVersions,
            PrivLevel,
            MetricsStatus,
            CriticalAutoUpdates,
            SeverityType,
            NotificationType,
            ExceptionInfo
        };
        /// <summary>
        /// As with VarDimensions, ToString() of a member is the event name passed to LogEvent.
        /// </summary>
        public enum EventName
        {
            OpenApp,
            CheckForUpdates,
            InstallUpdate,
            ChangeMetricsStatus,
            ChangeSchedule,
            SelfUpdate,
            Exception
        };
        /// <summary>
        /// ToString() of these members gives the lowercase strings "success" and "failure".
        /// </summary>
        public enum CheckResult
        {
            success,
            failure

        };
        /// <summary>
        /// In-memory launch mode; it is an empty string until the setter runs.
        /// </summary>
        private static String launchmode = "";
        public static String LaunchMode
        {
            get { return launchmode; }
            set
            {
                // The field is assigned before the registry write, so if the write throws, the
                // in-memory value is still updated. The value persisted under HKLM
                // General\LaunchMode lets SelfUpdate report it later, even in a later process.
                launchmode = value;
                RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKLM,
                                        @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General", "LaunchMode", value);
            }
        }

        /// <summary>
        /// Creates the agent only while m_Stats is null, passing the executing assembly's version,
        /// the app data folder and the debug-mode flag, then calls Initialize(true). Exceptions are
        /// not caught here; the event methods catch them, and if construction throws, m_Stats stays
        /// null and the next event retries creation.
        /// </summary>
        public static void InitMetricCollectionAgent()
        {
            bool debugMode = EnvironmentManager.DebugMode();
            if(m_Stats == null)
            {
                m_Stats = new EvritraQualityStats("SystemUpdate", Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    EnvironmentManager.GetAppDataFolder(), "YOUR_APP_ID", null, debugMode);
                if (m_Stats != null)
                {
                    m_Stats.Initialize(true);
                }
            }
            
        }

        public static void AppOpened(String launchMode)
        {
            try
            {
                // With metrics disabled, the event is dropped without creating the agent.
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    // Dictionary.Add would throw on a repeated key; each method adds distinct
                    // VarDimensions keys, and null values are accepted.
                    logDimensions.Add(VarDimensions.LaunchMode.ToString(),launchMode);
                    m_Stats.LogEvent(EventName.OpenApp.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void CheckForUpdates(String launchmode, String repositoryType, String checkresult)
        {
            try
            {
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    logDimensions.Add(VarDimensions.LaunchMode.ToString(),launchmode);
                    logDimensions.Add(VarDimensions.RepoType.ToString(), repositoryType);
                    logDimensions.Add(VarDimensions.CheckResult.ToString(), checkresult);
                    m_Stats.LogEvent(EventName.CheckForUpdates.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ScheduledUpdates(String autoupdatestate, String autoupdatetype, String autoupdatenotification)
        {
            try
            {
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    logDimensions.Add(VarDimensions.CriticalAutoUpdates.ToString(), autoupdatestate);
                    logDimensions.Add(VarDimensions.SeverityType.ToString(), autoupdatetype);
                    logDimensions.Add(VarDimensions.NotificationType.ToString(), autoupdatenotification);
                    m_Stats.LogEvent(EventName.ChangeSchedule.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void InstallUpdate(String launchmode, String updateId, String updatename,
                                            String updateseverity, String installresult, String repositoryType,
                                            String versions, String privilegeLevel)
        {
            try
            {
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                // Only the exact string "SUPPORTCENTER" becomes "support"; any other value,
                // including null or "SupportCenter", becomes "local". MetricCollection.RepoType
                // instead matches a prefix case-insensitively.
                if (repositoryType != "SUPPORTCENTER")
                    repositoryType = "local";
                else
                    repositoryType = "support";
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    logDimensions.Add(VarDimensions.LaunchMode.ToString(), launchmode);
                    logDimensions.Add(VarDimensions.RepoType.ToString(), repositoryType);
                    logDimensions.Add(VarDimensions.UpdateId.ToString(), updateId);
                    logDimensions.Add(VarDimensions.UpdateName.ToString(), updatename);
                    logDimensions.Add(VarDimensions.UpdateSeverity.ToString(), updateseverity);
                    logDimensions.Add(VarDimensions.UpdateResult.ToString(), installresult);
                    logDimensions.Add(VarDimensions.UpdateVersions.ToString(), versions);
                    logDimensions.Add(VarDimensions.PrivLevel.ToString(), privilegeLevel);
                    m_Stats.LogEvent(EventName.InstallUpdate.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {
            }

        }

        public static void UpdateMetricsStatus(String metricsstatus)
        {
            try
            {
                // Unlike the other event methods, there is no IsMetricsEnabled() check, so a
                // change of metrics status is logged even when that check would return false.
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    logDimensions.Add(VarDimensions.MetricsStatus.ToString(), metricsstatus);
                    m_Stats.LogEvent(EventName.ChangeMetricsStatus.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Any failure inside is swallowed, so reporting an exception never raises another.
        /// </summary>
        public static void Exception(String exception)
        {
            try
            {
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    logDimensions.Add(VarDimensions.ExceptionInfo.ToString(), exception);
                    m_Stats.LogEvent(EventName.Exception.ToString(), logDimensions);
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Reports a self-update outcome from values stored in the registry rather than from
        /// arguments.
        /// </summary>
        public static void SelfUpdate()
        {
            try
            {
                if (!EnvironmentManager.IsMetricsEnabled()) return;
                InitMetricCollectionAgent();
                if (m_Stats != null)
                {
                    Dictionary<String, String> logDimensions = new Dictionary<string, string>();
                    String launchmode_selfupdatebackup = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM,
                                        @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General", "LaunchMode");
                    String resultcode = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM,
                                @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General", "UTS_RC_CODE");
                    String updateversion = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKLM,
                                @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General", "UTS_VERSION");
                    // The event is logged only when both reads returned non-null; a null launch
                    // mode is still added as a null value.
                    if ((resultcode != null) && (updateversion != null))
                    {
                        // The launch mode comes from what the LaunchMode setter wrote to the
                        // registry earlier, not from the in-memory field.
                        logDimensions.Add(VarDimensions.LaunchMode.ToString(), launchmode_selfupdatebackup);
                        logDimensions.Add(VarDimensions.UpdateResult.ToString(), resultcode);
                        logDimensions.Add(VarDimensions.UpdateVersions.ToString(), updateversion);
                        m_Stats.LogEvent(EventName.SelfUpdate.ToString(), logDimensions);
                    }

                }
            }
            catch (Exception)
            {

            }
        }
    }
}
