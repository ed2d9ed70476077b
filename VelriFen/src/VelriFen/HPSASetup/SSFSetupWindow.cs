/*
 * Shows a setup window that runs a chain of background steps. It can first download .NET Framework
 * 4.5 and install it silently, then it updates the framework, downloads a cab archive, unpacks it
 * and runs the setup.exe inside. Each step runs in a new BackgroundWorker. That worker's
 * completion handler checks the result and then either starts the next worker or replaces the
 * panel with a failure, reboot or completion message. Download progress reaches the progress bar
 * through WebUtil.downloader's event. SharedCommon.NeededUpdates and AppliedUpdates gain
 * UpdateType flags as steps start and succeed, and outcomes are posted through Report.PostIISLog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using VelriFen.HPResources;
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.Utilities;

namespace VelriFen.HPSASetup
{
	public class SSFSetupWindow : Form
	{
		/// <summary>
		/// Path.GetTempPath ends with a directory separator, so the file names below are joined to
		/// it by plain concatenation, for example tempFolder + "NetFramework45.exe".
		/// </summary>
		private string tempFolder = Path.GetTempPath();
		/// <summary>
		/// Replaced by a new worker for each step. Only the handlers attached to the current
		/// instance decide what runs next.
		/// </summary>
		private BackgroundWorker _bgWorker;
		/// <summary>
		/// True only between SetStatus(true) and SetStatus(false). While it is true, OnFormClosing
		/// minimizes the window instead of closing it.
		/// </summary>
		private bool _isInstallInProgress = false;
		/// <summary>
		/// Written by a DoWork handler on the worker thread and read by the matching completion
		/// handler. Both the .NET download and the cab download reuse it.
		/// </summary>
		private bool _downloadSuccess = false;
		/// <summary>
		/// Set only by ShowReboot. It makes both closing and the restart button register the logon
		/// task.
		/// </summary>
		private bool _rebootNeeded = false;
		/// <summary>
		/// Set on the worker thread when the setup exit code is 3010. The install completion
		/// handler then reads it to launch the executable with "/reboot".
		/// </summary>
		private bool _showHPSAReboot = false;
		private TaskScheduleManager taskMgr = new TaskScheduleManager();

		private IContainer components = null;
		private TableLayoutPanel tableLayoutPanel1;
		private Button buttonCancel;
		private PictureBox pictureBox1;
		private FlowLayoutPanel flowLayoutPanel1;
		private Label label_ProgressTitle;
		private ProgressBar progressBar;
		private FlowLayoutPanel flowLayoutPanel2;
		private Button button_Restart;

		public SSFSetupWindow()
		{
			InitializeComponent();

			if (SharedCommon.IsBidirectionalLanguage)
			{
				this.RightToLeft = RightToLeft.Yes;
				this.RightToLeftLayout = true;
			}

			buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Cancel");

			Load += SSFSetupWindow_Load;

			//Update the current status to Start Setup SSF - 6
			Report.CurrentStatus = 6;

			// The downloader is created with the progress handler already attached, so the first
			// download drives the progress bar.
			WebUtil.downloader = new WebDownloader( SharedCommon.ManulMode);
			WebUtil.downloader.OnDownloadProgress += new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgress);

			// When 4.5 or higher is present and no forced .NET install is requested, the .NET step
			// is skipped. In every other case the .NET download runs first, and the later steps
			// depend on its completion handler.
			if (NetVersion.Is45orHigherInstalled() && (SharedCommon.Net45DownloadAndInstall == false))
			{
				DownloandAndInstallHPSALight();
			}
			else
			{
				label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("DownloadingNet45");
				button_Restart.Text = Localization.Instance.GetTranslationFromKey("RestartNow");

				// The flag is recorded before the attempt, so a report can compare what was needed
				// against what was applied.
				SharedCommon.NeededUpdates |= UpdateType.Net45Install;            

				_bgWorker = new BackgroundWorker();
				_bgWorker.DoWork += _bgWorkerNetFrameork_DoWork;
				_bgWorker.RunWorkerCompleted += _bgWorkerNetFrameork_RunWorkerCompleted;
				_bgWorker.RunWorkerAsync();
			}
		}

		private void SSFSetupWindow_Load(object sender, EventArgs e)
		{
			WindowForeground.BringToFront(this);
		}

		/// <summary>
		/// Closing during an install is turned into minimizing, except at Windows shutdown. The
		/// logon task is registered first, whether or not the close is later cancelled.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (_rebootNeeded)
			{                
				CreateLogonTask();
			}           

			if (e.CloseReason != CloseReason.WindowsShutDown)
			{
				if (_isInstallInProgress)
				{
					this.WindowState = FormWindowState.Minimized;
					e.Cancel = true;
				}
			}
		}

		private void _bgWorkerNetFrameork_DoWork(object sender, DoWorkEventArgs e)
		{
			_downloadSuccess = WebUtil.DownloadFileFromServer2("https://go.microsoft.com/fwlink/?LinkId=225702", tempFolder + "NetFramework45.exe", false);
		}

		void downloader_OnDownloadProgress(object sender, WebDownloader.DownloadProgress e)
		{
			// This event will be raised so an application can update a progress indicator when a download
			// has progressed. It will NOT be raised on the UI thread so the handler must correctly marshal
			// back to the UI thread for updates.
			int percentage = e.ProgressPercentage;
			// The existing comment explains the catch: Invoke can throw once the form is gone.
			try
			{
				progressBar.Invoke(new Action(() => { progressBar.Value = percentage; }));
			}
			catch
			{
				// Ignore; this is called on a different thread and the form might already be gone.
			}
		}

		/// <summary>
		/// Runs on the UI thread after the .NET download. On success it switches to a marquee bar,
		/// locks closing and starts the installer worker. On failure it shows the retry message and
		/// reports the download failure.
		/// </summary>
		private void _bgWorkerNetFrameork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (_downloadSuccess)
			{
				label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("InstallingNet45");
				progressBar.Style = ProgressBarStyle.Marquee;
				progressBar.Value = 0;
				progressBar.Refresh();
				SetStatus(true);

				_bgWorker = new BackgroundWorker();
				_bgWorker.DoWork += _bgWorkerInstallNet45_DoWork;
				_bgWorker.RunWorkerCompleted += _bgWorkerInstallNet45_RunWorkerCompleted;
				_bgWorker.RunWorkerAsync();
			}
			else
			{
				ShowInstallFail();
				Report.PostIISLog(StatusCodeEnum.DownloadNet45Failure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
			}

		}

		/// <summary>
		/// e.Result carries the installer's exit code. 0 means success, and 3010 is treated as
		/// installed but needing a reboot. Any other code counts as a failed install.
		/// </summary>
		private void _bgWorkerInstallNet45_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			SetStatus(false);

			int exitCode = (int)e.Result;
			if (exitCode == 0)
			{
				SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
				if (DebugLog.IsDebug)
					DebugLog.LogDebugMessage("SSF: Install .Net Framework 4.5 sucessfully");

				// In the normal flow the downloader is rebuilt with the progress handler and the
				// program goes on to the next step. In the .NET-only mode it reports success and
				// closes instead.
				if (SharedCommon.Net45DownloadAndInstall == false)
				{
					WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
					WebUtil.downloader.OnDownloadProgress += new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgress);

					DownloandAndInstallHPSALight();
				}
				else
				{
					Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
					this.Close();
				}
			}
			else if (exitCode == 3010)
			{
				SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
				if (DebugLog.IsDebug)
					DebugLog.LogDebugMessage("SSF: install .Net Framework 4.5 requires reboot");
				
				button_Restart.Visible = true;
				Report.PostIISLog(StatusCodeEnum.Net45RequireReboot, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);

				// In the .NET-only mode the window closes without showing the reboot panel, so
				// _rebootNeeded stays false and no logon task is created.
				if (!SharedCommon.Net45DownloadAndInstall)
				{
					ShowReboot();
				}
				else
				{
					this.Close();
				}

			}
			else
			{
				//install fail
				// exit program for .Net Framework install failure
				if (DebugLog.IsDebug)
					DebugLog.LogDebugMessage("SSF: Fail to install .Net Framework 4.5");
				ShowInstallFail();
				Report.PostIISLog(StatusCodeEnum.InstallNet45Failure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
			}
		}

		private void _bgWorkerInstallNet45_DoWork(object sender, DoWorkEventArgs e)
		{
			//Install Net 4.5
			e.Result = SharedCommon.RunProcess(tempFolder + "NetFramework45.exe", true, "/q /norestart", 0, false, true);
		}

		/// <summary>
		/// Sets the label after RunWorkerAsync. This order is harmless because the completion
		/// handler runs on the UI thread only after this method returns.
		/// </summary>
		private void DownloandAndInstallHPSALight()
		{
			progressBar.Value = 0;
			progressBar.Style = ProgressBarStyle.Marquee;
			progressBar.Refresh();

			_bgWorker = new BackgroundWorker();

			_bgWorker.DoWork += _bgWorkerHPSALight_DoWork;
			_bgWorker.RunWorkerCompleted += _bgWorkerHPSALight_RunWorkerCompleted;
			_bgWorker.RunWorkerAsync();
			label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("DownloadingHPSA");
			SharedCommon.NeededUpdates |= UpdateType.HPSALight;
		}

		/// <summary>
		/// The cab download is attempted only when UpdateFramework returns true. Otherwise the
		/// download counts as failed, so the completion handler shows the failure.
		/// </summary>
		private void _bgWorkerHPSALight_DoWork(object sender, DoWorkEventArgs e)
		{
			ExecuteCommand ecmd = new ExecuteCommand(Mode.f);
			bool bresult = ecmd.UpdateFramework();
			if (bresult)
				_downloadSuccess = WebUtil.DownloadFileFromServer2(UpdaterConfig.HPSALightDownloadFile, tempFolder + "HPSupportAssistant.cab", true);
			else
				_downloadSuccess = false;
		}

		private void _bgWorkerHPSALight_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (_downloadSuccess)
			{
				label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("InstallingHPSA");
				progressBar.Style = ProgressBarStyle.Marquee;
				progressBar.Value = 0;
				progressBar.Refresh();
				SetStatus(true);

				_bgWorker = new BackgroundWorker();

				_bgWorker.DoWork += _bgWorkerHPSALightInstall_DoWork;
				_bgWorker.RunWorkerCompleted += _bgWorkerHPSALightInstall_RunWorkerCompleted;
				_bgWorker.RunWorkerAsync();
			}
			else
			{
				ShowInstallFail();
				Report.PostIISLog(StatusCodeEnum.DownloadHPSALightFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
			}

		}

		/// <summary>
		/// e.Result is the hasError flag, so true here means the install failed. The retry task is
		/// then scheduled and the retry registry value is removed.
		/// </summary>
		private void _bgWorkerHPSALightInstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if ((bool)e.Result)
			{
				ShowInstallFail();
				//schedule task to install hpsa later
				taskMgr.CreateInstallHPSATask();
				//reset the installation retry trigger in registry
				RegistryHelper.DeleteValue(RegPaths.Local_HPSSF, "HPSAInstallRetry", false);
				Report.PostIISLog(StatusCodeEnum.InstallHPSALightFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
			}
			else
			{
				ShowInstallComplete();
			}
			SetStatus(false);

			if (_showHPSAReboot)
			{
				SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/reboot", -1, true, true);
			}
		}

		private void _bgWorkerHPSALightInstall_DoWork(object sender, DoWorkEventArgs e)
		{
			// Starts as true and is cleared in only one case: IsHPSA8OrHigher holds and the setup
			// exit code is 0 or 3010. Every other path, an exception included, reports an error.
			bool hasError = true;
			try
			{
				// Removes any earlier extraction so that File.Exists finds only files from this
				// unpack.
				SharedCommon.DeleteFolder(tempFolder + "HPSALight");
				bool result = WebUtil.UnzipFile(tempFolder + "HPSupportAssistant.cab", tempFolder);
				if (result)
				{
					// Stays -1 when neither setup.exe location exists, and then it counts as an
					// error.
					int resultCode = -1;
					string setupExe = tempFolder + "HPSALight\\setup.exe";
					// The setup is looked for first under the HPSALight subfolder and then
					// directly in the temp folder.
					if (File.Exists(setupExe))
					{
						resultCode = SharedCommon.RunProcess(setupExe, true, "-s", 1800000, true, true);//30 min
						if (DebugLog.IsDebug)
							DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + resultCode);
					}
					else if (File.Exists(tempFolder + "setup.exe"))
					{
						resultCode = SharedCommon.RunProcess(tempFolder + "setup.exe", true, "-s", 1800000, true, true);//30 min
						if (DebugLog.IsDebug)
							DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + resultCode);
					}

					if (SharedCommon.IsHPSA8OrHigher)
					{
						//if HPSA upgraded, remove the HPSA installation task schedule
						if (resultCode == 0 || resultCode == 3010)
						{
							if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
							{
								taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
							}
							hasError = false;
							_showHPSAReboot = resultCode == 3010;
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
					DebugLog.LogDebugMessage("SSF: " + ex.Message);
			}
			finally
			{
				// Setting the result in finally guarantees the completion handler always gets a
				// bool to cast.
				e.Result = hasError;
			}
		}

		/// <summary>
		/// Also disables Cancel, so during an install the only way out is the close box, which
		/// OnFormClosing turns into minimizing.
		/// </summary>
		private void SetStatus(bool installNow)
		{
			_isInstallInProgress = installNow;
			buttonCancel.Enabled = !installNow;
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void buttonRestart_Click(object sender, EventArgs e)
		{
			// Without _rebootNeeded the button only closes the window. With it, the logon task is
			// registered before shutdown.exe restarts the machine.
			if (_rebootNeeded)
			{
				CreateLogonTask();
				try
				{
					Process.Start("shutdown.exe", "-r -t 0");
				}
				// No shutdown.exe on this system (Mono).
				catch (Win32Exception) { }
			}
			this.Close();
		}

		/// <summary>
		/// Replaces any pending install task with a logon task that reruns the updater. Its
		/// arguments depend on the .NET-only mode. It then stamps the registry: RestartTrigger is
		/// day-hour, so the 5th at 14:00 gives "5-14", and LastUpdaterRunTime uses the invariant
		/// culture.
		/// </summary>
		private void CreateLogonTask()
		{
			TaskScheduleManager t = new TaskScheduleManager();

			if (t.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
			{
				t.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
			}

			string updatePath = SharedCommon.UpdaterPath + "VelriFen.exe";
			if (SharedCommon.Net45DownloadAndInstall)
				t.CreateInstallLogonTask(updatePath, "/net45 /m /logon");
			else
				t.CreateInstallLogonTask(updatePath, "/l /m /logon");
			//Update the registry entries
			RegistryHelper.SetValue(RegPaths.Local_HPSSF, "RestartTrigger", DateTime.Now.Day.ToString() + "-" + DateTime.Now.Hour.ToString(), false);
			RegistryHelper.SetValue(RegPaths.Local_HPSSF, "LastUpdaterRunTime", DateTime.Now.ToString(CultureInfo.InvariantCulture), false);
		}

		/// <summary>
		/// Replaces the progress controls with a single message and relabels Cancel as Finish. It
		/// also marks HPSALight as applied before the success report is posted.
		/// </summary>
		private void ShowInstallComplete()
		{
			flowLayoutPanel1.Controls.Clear();
			Label label1 = new Label();
			label1.AutoSize = true;
			label1.Font = new Font("Tahoma", 9, FontStyle.Regular);
			label1.Margin = new Padding(15, 35, 10, 0);
			label1.Text = Localization.Instance.GetTranslationFromKey("InstallComplete");
			buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Finish");

			flowLayoutPanel1.Controls.Add(label1);
			SharedCommon.AppliedUpdates |= UpdateType.HPSALight;
			Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);

		}

		/// <summary>
		/// Replaces the progress controls with two messages and relabels Cancel as Finish.
		/// Reporting is left to the callers.
		/// </summary>
		private void ShowInstallFail()
		{
			buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Finish");
			flowLayoutPanel1.Controls.Clear();
			Label label1 = new Label();
			label1.AutoSize = true;
			label1.Font = new Font("Tahoma", 9, FontStyle.Regular);
			label1.Margin = new Padding(15, 35, 10, 0);
			label1.Text = Localization.Instance.GetTranslationFromKey("HPSSFInstallSuccess");

			Label label2 = new Label();
			label2.AutoSize = true;
			label2.Font = new Font("Tahoma", 9, FontStyle.Regular);
			label2.Margin = new Padding(15, 25, 10, 0);
			label2.Text = Localization.Instance.GetTranslationFromKey("AttemptLater");


			flowLayoutPanel1.Controls.Add(label1);
			flowLayoutPanel1.Controls.Add(label2);
		}

		/// <summary>
		/// Sets _rebootNeeded first, so any later close registers the logon task.
		/// </summary>
		private void ShowReboot()
		{
			_rebootNeeded = true;
			buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Close");
			flowLayoutPanel1.Controls.Clear();
			Label label1 = new Label();
			label1.AutoSize = true;
			label1.Font = new Font("Tahoma", 9, FontStyle.Regular);
			label1.Margin = new Padding(15, 35, 10, 0);
			label1.Text = Localization.Instance.GetTranslationFromKey("HPSSFInstallSuccess");

			Label label2 = new Label();
			label2.AutoSize = true;
			label2.Font = new Font("Tahoma", 9, FontStyle.Regular);
			label2.Margin = new Padding(15, 25, 10, 0);
			label2.Text = Localization.Instance.GetTranslationFromKey("RestartDesc");

			flowLayoutPanel1.Controls.Add(label1);
			flowLayoutPanel1.Controls.Add(label2);

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout: a 168-pixel image column beside a top-down panel holding the label
		/// and progress bar, with a 40-pixel button row below. The Restart button starts hidden.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(SSFSetupWindow));
			this.tableLayoutPanel1 = new TableLayoutPanel();
			this.pictureBox1 = new PictureBox();
			this.flowLayoutPanel1 = new FlowLayoutPanel();
			this.label_ProgressTitle = new Label();
			this.progressBar = new ProgressBar();
			this.flowLayoutPanel2 = new FlowLayoutPanel();
			this.buttonCancel = new Button();
			this.button_Restart = new Button();
			this.tableLayoutPanel1.SuspendLayout();
			((ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.flowLayoutPanel1.SuspendLayout();
			this.flowLayoutPanel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 2;
			this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
			this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			this.tableLayoutPanel1.Controls.Add(this.pictureBox1, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel2, 1, 1);
			this.tableLayoutPanel1.Dock = DockStyle.Fill;
			this.tableLayoutPanel1.Location = new Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 2;
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
			this.tableLayoutPanel1.Size = new Size(494, 357);
			this.tableLayoutPanel1.TabIndex = 0;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = DockStyle.Fill;
			this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new Point(0, 0);
			this.pictureBox1.Margin = new Padding(0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(168, 317);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// flowLayoutPanel1
			// 
			this.flowLayoutPanel1.BackColor = SystemColors.Control;
			this.flowLayoutPanel1.Controls.Add(this.label_ProgressTitle);
			this.flowLayoutPanel1.Controls.Add(this.progressBar);
			this.flowLayoutPanel1.Dock = DockStyle.Fill;
			this.flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
			this.flowLayoutPanel1.Location = new Point(171, 3);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			this.flowLayoutPanel1.Size = new Size(320, 311);
			this.flowLayoutPanel1.TabIndex = 2;
			// 
			// label_ProgressTitle
			// 
			this.label_ProgressTitle.AutoSize = true;
			this.label_ProgressTitle.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.label_ProgressTitle.Location = new Point(15, 120);
			this.label_ProgressTitle.Margin = new Padding(15, 120, 3, 0);
			this.label_ProgressTitle.Name = "label_ProgressTitle";
			this.label_ProgressTitle.Size = new Size(196, 14);
			this.label_ProgressTitle.TabIndex = 0;
			this.label_ProgressTitle.Text = "Downloading IXVEVO Support Assistant";
			// 
			// progressBar
			// 
			this.progressBar.Location = new Point(15, 149);
			this.progressBar.Margin = new Padding(15, 15, 3, 3);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new Size(255, 23);
			this.progressBar.TabIndex = 1;
			// 
			// flowLayoutPanel2
			// 
			this.flowLayoutPanel2.Controls.Add(this.buttonCancel);
			this.flowLayoutPanel2.Controls.Add(this.button_Restart);
			this.flowLayoutPanel2.Dock = DockStyle.Fill;
			this.flowLayoutPanel2.FlowDirection = FlowDirection.RightToLeft;
			this.flowLayoutPanel2.Location = new Point(171, 320);
			this.flowLayoutPanel2.Name = "flowLayoutPanel2";
			this.flowLayoutPanel2.Size = new Size(320, 34);
			this.flowLayoutPanel2.TabIndex = 3;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.buttonCancel.Location = new Point(235, 3);
			this.buttonCancel.Margin = new Padding(3, 3, 10, 10);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new Size(75, 23);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
			// 
			// button_Restart
			// 
			this.button_Restart.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.button_Restart.AutoSize = true;
			this.button_Restart.Location = new Point(137, 3);
			this.button_Restart.Margin = new Padding(3, 3, 20, 10);
			this.button_Restart.Name = "button_Restart";
			this.button_Restart.Size = new Size(75, 23);
			this.button_Restart.TabIndex = 0;
			this.button_Restart.Text = "Restart now";
			this.button_Restart.UseVisualStyleBackColor = true;
			this.button_Restart.Visible = false;
			this.button_Restart.Click += new EventHandler(this.buttonRestart_Click);
			// 
			// SSFSetupWindow
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Control;
			this.ClientSize = new Size(494, 357);
			this.Controls.Add(this.tableLayoutPanel1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SSFSetupWindow";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.tableLayoutPanel1.ResumeLayout(false);
			((ISupportInitialize)(this.pictureBox1)).EndInit();
			this.flowLayoutPanel1.ResumeLayout(false);
			this.flowLayoutPanel1.PerformLayout();
			this.flowLayoutPanel2.ResumeLayout(false);
			this.flowLayoutPanel2.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
