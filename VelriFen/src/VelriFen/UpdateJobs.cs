/*
 * Groups several UpdateBase jobs behind the same interface and applies each operation to them in
 * the order they were added. Update checks visit every job and collect serverFail from all of
 * them, downloads and installs stop at the first failing job, and Close closes every child.
 */
using System.Collections.Generic;

namespace VelriFen
{
    /// <summary>
    /// This class is central place to control all of the update items,
    /// which all inherit from UpdateBase
    /// </summary>
    public class UpdateJobs : UpdateBase
    {
        /// <summary>
        /// Order of addition is the order of checking, downloading, installing and closing.
        /// </summary>
        private List<UpdateBase> _jobs = new List<UpdateBase>();

        #region Public methods

        public void AddJob(UpdateBase job)
        {
            // List.Contains uses the job's Equals, so the same instance is added once.
            if (!_jobs.Contains(job))
            {
                _jobs.Add(job);
            }
        }
        #endregion Public methods

        internal override bool IsUpdateNeeded()
        {
            bool isUpdateNeeded = false;

            // No early exit: every job is checked so that each one's serverFail and patch state
            // are evaluated.
            foreach (UpdateBase job in _jobs)
            {
                var innerJob = job as PatchUpdater;

                if (job.IsUpdateNeeded())
                {
                    isUpdateNeeded = true;

                    // Records the version present before the update when a patch job for it needs
                    // updating.
                    if (innerJob != null && innerJob.IsHpsaPatch)
                    {
                        Report.HpsaOld = SharedCommon.HPSAVersion;
                    }
                }

                if (job.serverFail)
                {
                    serverFail = true;
                }
            }
            return isUpdateNeeded;
        }

        internal override StatusCodeEnum Download()
        {
            StatusCodeEnum ret = StatusCodeEnum.Success;

            foreach (UpdateBase job in _jobs)
            {
                StatusCodeEnum tempret = job.Download();

                // The first non-Success code is returned and later jobs are not downloaded.
                if (tempret != StatusCodeEnum.Success)
                {
                    ret = tempret;
                    break;
                }
            }

            return ret;
        }

        #region Install
        internal override InstallStatus Install()
        {
            InstallStatus ret = InstallStatus.Pass;

            foreach (UpdateBase job in _jobs)
            {
                InstallStatus tempret = job.Install();

                // Fail or ExtractFailuare stop the loop; Reboot is kept while later jobs install,
                // and other statuses such as Timeout do not change the result. For [Reboot, Pass]
                // the result is Reboot.
                if (tempret == InstallStatus.Fail || tempret == InstallStatus.ExtractFailuare)
                {
                    ret = tempret;
                    break;
                }
                else if (tempret == InstallStatus.Reboot)
                {
                    ret = tempret; //Still break when meets Fail or Extract failuare
                }
            }

            return ret;
        }
        #endregion Install

        /// <summary>
        /// Closes every child job; the base Close is not called here.
        /// </summary>
        internal override bool Close()
        {
            foreach (UpdateBase job in _jobs)
            {
                job.Close();
            }

            return true;
        }
    }
}
