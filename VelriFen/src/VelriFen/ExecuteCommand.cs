using System;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.HPResources;
using VelriFen.OldHPSAUpgrade;
using VelriFen.Utilities;

namespace VelriFen
{
    /// <summary>
    /// What a run does: t registers the scheduled tasks, f updates the framework, r the resources,
    /// u everything, l shows the setup window.
    /// </summary>
    internal enum Mode
    {
        t,
        f,
        r,
        u,
        l
    }

    /// <summary>
    /// Runs the work of one mode. Each update mode checks, downloads and installs through the
    /// updater classes and posts one report, whose status Execute returns.
    /// </summary>
    internal class ExecuteCommand
    {
        private readonly Mode _mode;

        internal ExecuteCommand(Mode mode)
        {
            _mode = mode;
        }

        internal int Execute()
        {
            StatusCodeEnum status;
            try
            {
                switch (_mode)
                {
                    case Mode.t:
                        new TaskScheduleManager().CreateUpdaterTask();
                        status = StatusCodeEnum.Success;
                        break;
                    case Mode.l:
                        Application.EnableVisualStyles();
                        Application.Run(new HPSASetup.SSFSetupWindow());
                        // The window posts its own report and leaves its status in CurrentStatus.
                        return Report.CurrentStatus;
                    case Mode.r:
                        status = Update(AddResourceJobs(new UpdateJobs()), null, IsInstallAllowed);
                        break;
                    case Mode.f:
                        status = FrameworkUpdate(IsInstallAllowed);
                        break;
                    default:
                        bool installAllowed = IsInstallAllowed;
                        UpdateJobs jobs = FrameworkJobs();
                        jobs.AddJob(new PatchUpdater(true));
                        status = RunOldInstallFixes(Update(AddResourceJobs(jobs), new UpgradeUpdater(), installAllowed), installAllowed);
                        break;
                }
            }
            catch (Exception ex)
            {
                status = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<ExecuteCommand_Execute>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("ExecuteCommand exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return Report.PostIISLog(status, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
        }

        /// <summary>
        /// Runs the framework jobs without a report for the setup window, which installs without
        /// asking for the opt-in; true when nothing failed.
        /// </summary>
        internal bool UpdateFramework()
        {
            StatusCodeEnum status = FrameworkUpdate(true);
            return status == StatusCodeEnum.Success || status == StatusCodeEnum.NoUpdates;
        }

        private static StatusCodeEnum FrameworkUpdate(bool installAllowed)
        {
            return RunOldInstallFixes(Update(FrameworkJobs(), null, installAllowed), installAllowed);
        }

        /// <summary>
        /// Called from the thread pool when another run signals the ShowWindow event; state is the
        /// window to bring to the front.
        /// </summary>
        internal static void wtCallbackShowWindow(object state, bool timedOut)
        {
            Form window = state as Form;
            if (window == null || window.IsDisposed || !window.IsHandleCreated)
            {
                return;
            }
            window.BeginInvoke(new Action(() => WindowForeground.BringToFront(window)));
        }

        private static UpdateJobs FrameworkJobs()
        {
            UpdateJobs jobs = new UpdateJobs();
            jobs.AddJob(new SSFUpdater(false));
            jobs.AddJob(new PatchUpdater(false));
            return jobs;
        }

        private static UpdateJobs AddResourceJobs(UpdateJobs jobs)
        {
            jobs.AddJob(new ResourceUpdater());
            jobs.AddJob(new SolutionUpdater());
            jobs.AddJob(new WarrantyUpdater());
            return jobs;
        }

        /// <summary>
        /// A scheduled run installs only when the user opted in; a manual run, or one handed the
        /// install by another updater (/i), always may.
        /// </summary>
        private static bool IsInstallAllowed
        {
            get { return SharedCommon.ManulMode || SharedCommon.InstallDownloaded || SharedCommon.AutoInstall >= 1; }
        }

        /// <summary>
        /// The upgrade installs its setup program whenever Install is called, so it is run apart
        /// from the jobs and only when an upgrade is needed.
        /// </summary>
        private static StatusCodeEnum Update(UpdateJobs jobs, UpgradeUpdater upgrade, bool installAllowed)
        {
            bool needed = jobs.IsUpdateNeeded();
            bool upgradeNeeded = upgrade != null && upgrade.IsUpdateNeeded();
            if (!needed && !upgradeNeeded)
            {
                bool serverFail = jobs.serverFail || (upgrade != null && upgrade.serverFail);
                return serverFail ? StatusCodeEnum.ConfigFileError : StatusCodeEnum.NoUpdates;
            }
            if (SharedCommon.CheckOnly)
            {
                return StatusCodeEnum.Success;
            }
            if (!installAllowed)
            {
                return StatusCodeEnum.F_NotOptedIn;
            }

            StatusCodeEnum downloaded = jobs.Download();
            StatusCodeEnum upgradeDownloaded = upgradeNeeded ? upgrade.Download() : StatusCodeEnum.Success;

            ServiceUtil.StopService();
            InstallStatus installed = jobs.Install();
            if (upgradeNeeded && upgradeDownloaded == StatusCodeEnum.Success && installed != InstallStatus.Fail && installed != InstallStatus.ExtractFailuare)
            {
                InstallStatus upgraded = upgrade.Install();
                if (upgraded != InstallStatus.Pass)
                {
                    installed = upgraded;
                }
            }
            ServiceUtil.StartService();

            jobs.Close();
            if (upgrade != null)
            {
                upgrade.Close();
            }
            if (installed == InstallStatus.Reboot)
            {
                HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.RebootPending, 0);
            }

            if (downloaded != StatusCodeEnum.Success)
            {
                return downloaded;
            }
            if (upgradeDownloaded != StatusCodeEnum.Success)
            {
                return upgradeDownloaded;
            }
            return InstallResult(installed);
        }

        /// <summary>
        /// The status a report carries for an install result.
        /// </summary>
        internal static StatusCodeEnum InstallResult(InstallStatus installed)
        {
            switch (installed)
            {
                case InstallStatus.Fail:
                    return StatusCodeEnum.ProcessRunFail;
                case InstallStatus.ExtractFailuare:
                    return StatusCodeEnum.ExtractFailuare;
                case InstallStatus.Timeout:
                    return StatusCodeEnum.TimeoutPostAction;
                default:
                    return StatusCodeEnum.Success;
            }
        }

        /// <summary>
        /// An old (version 7) install also gets its object-metrics patch and warranty checker. The
        /// first of their failures replaces a Success or NoUpdates status.
        /// </summary>
        private static StatusCodeEnum RunOldInstallFixes(StatusCodeEnum status, bool installAllowed)
        {
            if (!UpgradeUtils.IsHPSA7 || SharedCommon.CheckOnly || !installAllowed)
            {
                return status;
            }
            HPWCUpdater warrantyChecker = new HPWCUpdater();
            StatusCodeEnum[] results = new StatusCodeEnum[]
            {
                HPSFFix.HPSAObjectMetricsPatch(),
                warrantyChecker.IsUpdateNeeded() ? warrantyChecker.Download() : StatusCodeEnum.NoUpdates
            };
            foreach (StatusCodeEnum result in results)
            {
                if (result != StatusCodeEnum.NoUpdates && (status == StatusCodeEnum.Success || status == StatusCodeEnum.NoUpdates))
                {
                    status = result;
                }
            }
            return status;
        }
    }
}
