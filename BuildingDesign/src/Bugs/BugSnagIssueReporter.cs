/*
 * Sends reported issues to Bugsnag and adds user, application, device and log details to each
 * event. ReportIssue builds the client through Init on first use, takes a fresh AppInfo and stores
 * the issue description, then calls Notify. The client then runs BeforeNotifyBug, which reads the
 * stored description and AppInfo to fill the event's user, app, device and metadata sections. The
 * description reaches the callback only through _issueMessage, so it has to be set before Notify
 * is called.
 */
using LorsaRa.Common;
using LorsaRa.Common.Bugs;
using LorsaRa.Common.Collections;
using BuildingDesign.Services;
using Bugsnag;
using Bugsnag.Payload;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Bugs
{
    public class BugSnagIssueReporter : IssueReporter
    {
        /// <summary>
        /// Holds the current issue's description for the notify callback, which receives only the
        /// Bugsnag report.
        /// </summary>
        private string _issueMessage;
        private Client _bugsnagClient;

        #region IssueReporter Members
        public override void ReportIssue(Issue issue)
        {
            // Init runs only while no client exists. If it throws, the exception goes to the
            // application log; with the client still null the issue is dropped below, and a later
            // report tries Init again.
            if (_bugsnagClient == null)
            {
                try
                {
                    Init();
                }
                catch (System.Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                }
            }

            if (_bugsnagClient == null)
                return;

            // The application's own information (user, plugins, CAD) as it is at the report.
            if (AppInitialization<BuildingDesignInitialization>.Instance?.ServiceProvider != null)
                AppInfo = new AppInfo();

            _issueMessage = issue.Description;

            _bugsnagClient.Notify(issue.Exception);
        }
        #endregion

        /// <summary>
        /// Each plugin gets its own key; for example, a disabled plugin named X at version 1.2
        /// yields "Plugin: X" = "Disabled: 1.2". A null argument of either kind leaves the
        /// dictionary unchanged.
        /// </summary>
        public static void FillMetadata(AppInfo appInfo, Dictionary<string, object> metadata)
        {
            if (appInfo == null || metadata == null)
                return;

            metadata["App Version"] = appInfo.Version;
            metadata["User name"] = appInfo.UserName;
            metadata["BuildingDesignVersion"] = appInfo.BuildingDesignVersion.ToString();
            metadata["ActiveCADInterop"] = appInfo.ActiveCADInterop;
            foreach (PluginInfo plugin in appInfo.Plugins)
                metadata["Plugin: " + plugin.Name] = plugin.IsEnabled
                                                                          ? "Enabled: " +
                                                                            plugin.Version.ToString()
                                                                          : "Disabled: " +
                                                                            plugin.Version.ToString();
        }

        /// <summary>
        /// The platform text comes from the OS 64-bit flag, and memory sizes are written as
        /// megabyte strings.
        /// </summary>
        public static void FillMetadata(SystemInfo systemInfo, Dictionary<string, object> metadata)
        {
            if (systemInfo == null || metadata == null)
                return;

            metadata["OS Version"] = systemInfo.OSInfo.Version;
            metadata["OS Culture"] = systemInfo.OSInfo.Culture;
            metadata["Platform"] = LorsaRa.Common.Bugs.Helper.PlatformString(systemInfo.OSInfo.Is64Bit);
            metadata["Processor count"] = systemInfo.ProcessorCount.ToString();
            metadata["Available memory"] = LorsaRa.Common.Bugs.Helper.MegaBytesString(systemInfo.AvailableMemory);
            metadata["Total memory"] = LorsaRa.Common.Bugs.Helper.MegaBytesString(systemInfo.TotalMemory);
            metadata["Installed Frameworks"] = systemInfo.InstalledFrameworks;
        }

        #region Bugsnag
        /// <summary>
        /// Registered in Init as the BeforeNotify callback. A blank user name becomes "Unknown".
        /// AppInfo is cast to this project's AppInfo; any other type gives null, which FillMetadata
        /// ignores.
        /// </summary>
        void BeforeNotifyBug(Bugsnag.Payload.Report report)
        {
            Event ev = report.Event;
            string userName =
                AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService<IUserService>()
                    .UserName;
            if (string.IsNullOrEmpty(userName))
                userName = "Unknown";

            ev.User = new Bugsnag.Payload.User { Name = userName };
            if (!string.IsNullOrEmpty(_issueMessage))
            {
                ev.User["Message"] = _issueMessage;
            }

            FillMetadata(AppInfo as AppInfo, ev.App);
            FillMetadata(SystemInfo, ev.Device);

            // Each log line is stored under its index as the key ("0", "1", "2" and so on) in an
            // "Application log" section. Nothing is added when the log is empty.
            string[] entries = ApplicationLog.Instance.GetEntries();
            if (!entries.IsNullOrEmpty())
            {
                Bugsnag.Payload.Metadata metadata = new Bugsnag.Payload.Metadata();
                for (int i = 0; i < entries.Length; i++)
                {
                    metadata.Add(i.ToString(), entries[i]);
                }

                ev.Metadata.Add("Application log", metadata);
            }
        }

        private void Init()
        {
            Configuration config = new Configuration("YOUR_BUGSNAG_API_KEY");

            config.Proxy = DeploymentManager.Instance.Proxy;
            // Reports and sessions go to the address of the settings, not to the service's own.
            var endpoint = new Uri(Properties.Settings.Default.BugReportEndpoint);
            config.Endpoint = endpoint;
            config.SessionEndpoint = endpoint;

            // Both stages are listed, so reports are sent from beta builds, tagged development,
            // and from other builds, tagged production.
            config.NotifyReleaseStages = new string[2] { "development", "production" };

            config.AppVersion = DeploymentManager.Instance.BuildingDesignVersion.ToString();
            if (DeploymentManager.Instance.IsBeta())
            {
                config.ReleaseStage = "development";
            }
            else
            {
                config.ReleaseStage = "production";
            }


            _bugsnagClient = new Client(config);

            _bugsnagClient.SessionTracking.CreateSession();

            _bugsnagClient.BeforeNotify(BeforeNotifyBug);
        }

        #endregion
    }
}
