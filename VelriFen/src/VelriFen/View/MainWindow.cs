using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common.Utilities;
using SolutionsFrameworkService.HPDIA.Controls;
using VelriFen.Utilities;

namespace VelriFen.View
{
    /// <summary>
    /// The upgrade offer for an old install. It asks UpgradeUpdater whether a new version is
    /// published, shows its title, description and version text, and on "Upgrade now" (at once
    /// when silent) downloads and installs it, then hands over to a new updater run. The run's
    /// status is reported and left in Report.CurrentStatus.
    /// </summary>
    public class MainWindow : Form
    {
        /// <summary>
        /// True for an automatic run, which upgrades without waiting for a click.
        /// </summary>
        internal static bool IsSilent { get; private set; }

        private readonly UpgradeUpdater _upgrader = new UpgradeUpdater();
        private readonly Label _title = new Label();
        private readonly Label _description = new Label();
        private readonly Label _version = new Label();
        private readonly Label _progressText = new Label();
        private readonly HPProgressBar _progressBar = new HPProgressBar();
        private readonly HPButton _upgradeButton = new HPButton();
        private readonly HPButton _cancelButton = new HPButton();
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        private bool _finished;
        private bool _installing;

        public MainWindow(bool isSilent)
        {
            IsSilent = isSilent;

            ClientSize = new Size(520, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            if (SharedCommon.IsBidirectionalLanguage)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }

            _title.SetBounds(20, 20, 480, 30);
            _title.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            _title.Text = Localization.Instance.GetTranslationFromKey("UPGWelcomeTitle");
            _description.SetBounds(20, 60, 480, 90);
            _description.Text = Localization.Instance.GetTranslationFromKey("UPGChecking");
            _version.SetBounds(20, 155, 480, 20);
            _progressText.SetBounds(20, 185, 480, 20);
            _progressBar.SetBounds(20, 210, 480, 16);
            _progressBar.Visible = false;
            _upgradeButton.SetBounds(260, 250, 130, 32);
            _upgradeButton.Text = Localization.Instance.GetTranslationFromKey("UPGUpgradeNow");
            _upgradeButton.Enabled = false;
            _upgradeButton.Click += UpgradeButton_Click;
            _cancelButton.SetBounds(400, 250, 100, 32);
            _cancelButton.Text = Localization.Instance.GetTranslationFromKey("Cancel");
            _cancelButton.IsRedButton = true;
            _cancelButton.Click += CancelButton_Click;
            Controls.AddRange(new Control[] { _title, _description, _version, _progressText, _progressBar, _upgradeButton, _cancelButton });

            _upgrader.OnDownloadProgressChanged += (sender, e) => BeginInvoke(new Action(() => _progressBar.Value = e.ProgressPercentage));
            _worker.DoWork += (sender, e) => e.Result = _upgrader.IsUpdateNeeded();
            _worker.RunWorkerCompleted += CheckCompleted;
            Load += MainWindow_Load;
        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            WindowForeground.BringToFront(this);
            _worker.RunWorkerAsync();
        }

        private void CheckCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_finished)
            {
                return;
            }
            if (e.Error != null || !(bool)e.Result)
            {
                Finish(_upgrader.serverFail ? StatusCodeEnum.ConfigFileError : StatusCodeEnum.NoUpdates);
                return;
            }

            // IsUpdateNeeded has saved the offer in the local HPSA_Upgrade.xml.
            UpgradeXMLParser offer = new UpgradeXMLParser();
            _title.Text = offer.NewHPSATitle ?? _title.Text;
            _description.Text = offer.NewHPSADescription ?? string.Empty;
            _version.Text = offer.NewHPSAVersion ?? string.Empty;
            _upgradeButton.Enabled = true;
            if (IsSilent && UpgradeUpdater.AutoUpgradeAllowed)
            {
                StartUpgrade();
            }
        }

        private void UpgradeButton_Click(object sender, EventArgs e)
        {
            StartUpgrade();
        }

        private void StartUpgrade()
        {
            _upgradeButton.Enabled = false;
            _progressBar.Visible = true;
            _progressText.Text = Localization.Instance.GetTranslationFromKey("UPGDownloading");
            BackgroundWorker upgrade = new BackgroundWorker();
            upgrade.DoWork += Upgrade_DoWork;
            upgrade.RunWorkerCompleted += (sender, e) =>
            {
                _installing = false;
                Finish(e.Error != null ? StatusCodeEnum.UnKnownException : (StatusCodeEnum)e.Result);
            };
            upgrade.RunWorkerAsync();
        }

        private void Upgrade_DoWork(object sender, DoWorkEventArgs e)
        {
            StatusCodeEnum status = _upgrader.Download();
            if (status == StatusCodeEnum.Success && !_finished && (bool)Invoke(new Func<bool>(StartInstall)))
            {
                InstallStatus installed = _upgrader.Install();
                status = ExecuteCommand.InstallResult(installed);
                if (installed == InstallStatus.Reboot)
                {
                    HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.RebootPending, 0);
                }
                // The new version takes over in an updater run of its own.
                if (status == StatusCodeEnum.Success && !new UpgradeEngine().ExecuteUpgrade() && DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("MainWindow: no updater to hand over to", DebugLog.IndentType.None);
                }
            }
            _upgrader.Close();
            e.Result = status;
        }

        /// <summary>
        /// As in the setup window, the install step cannot be cancelled: Cancel is disabled and a
        /// close is refused until it ends. False when the run was cancelled before it.
        /// </summary>
        private bool StartInstall()
        {
            if (_finished)
            {
                return false;
            }
            _installing = true;
            _cancelButton.Enabled = false;
            _progressText.Text = Localization.Instance.GetTranslationFromKey("UPGInstalling");
            return true;
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing the window before the run finished cancels it, but for a close during the
        /// install, which only minimizes the window.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_installing && e.CloseReason != CloseReason.WindowsShutDown)
            {
                WindowState = FormWindowState.Minimized;
                e.Cancel = true;
            }
            else if (!_finished)
            {
                _finished = true;
                if (WebUtil.downloader != null)
                {
                    WebUtil.downloader.CancelDownload();
                }
                _upgrader.OnUpdateCanceled();
                PostReport(StatusCodeEnum.UserCanceled);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Reports the run once and closes the window.
        /// </summary>
        private void Finish(StatusCodeEnum status)
        {
            if (!_finished)
            {
                _finished = true;
                PostReport(status);
                Close();
            }
        }

        /// <summary>
        /// The report also sets Report.CurrentStatus, which the run returns.
        /// </summary>
        private static void PostReport(StatusCodeEnum status)
        {
            Report.PostIISLog(status, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
        }
    }
}
