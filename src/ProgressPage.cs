/*
 * Runs the install step of the wizard. On activation it shows one icon per pending software item,
 * subscribes to the shared download service and starts a background task that installs the items
 * in the enumeration order of the shared item collection. The worker makes up to three attempts
 * per item, marks the item's icon as finished or errored, posts an error message when every
 * attempt fails, and stops at the first item that fails. Download and item-status events reach the
 * controls only through Invoke onto the UI thread. When the worker ends, a continuation on the UI
 * thread either shows the retry button with a failure line or presses Next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xamarin.Web.Installer;
using WindowsInstaller.resources;
using Wizard.UI;

using Installer = Xamarin.Web.Installer.Installer;
using Reporting = Xamarin.Web.Installer.Reporting;

namespace WindowsInstaller
{
	public partial class ProgressPage : InstallerInternalWizardPage
	{
		/// <summary>
		/// Read from the wizard on every activation and written back by SetWizardTitle.
		/// </summary>
		string originalWizardTitle;
		WizardSheet wizard;
		/// <summary>
		/// Built on the first progress event and reused for later ones, so each update does not
		/// create a new delegate.
		/// </summary>
		Action<DownloadServiceProgressUpdateEventArgs> progressUpdateHandler;
		/// <summary>
		/// Both delegates are set in the constructor so the InvokeRequired branches below have a
		/// delegate to pass to Invoke.
		/// </summary>
		Action<int?> setWizardTitle;
		Action<string> setCurrentItemStatusText;

		public ProgressPage ()
		{
			setCurrentItemStatusText = SetCurrentItemStatusText;
			setWizardTitle = SetWizardTitle;

			InitializeComponent ();
			DownloadStatus.Text = String.Empty;
		}

		/// <summary>
		/// The page must be hosted in a wizard; otherwise wizard is null and reading its Text
		/// throws. All wizard buttons are disabled while installing, but Cancel stays visible.
		/// </summary>
		void ProgressPage_SetActive (object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.SetWizardButtons (WizardButtons.None);
			wizard = GetWizard ();
			originalWizardTitle = wizard.Text;
			wizard.CancelButton.Show ();

			ProcessSoftwareItems ();
		}

		/// <summary>
		/// Runs on the UI thread, both on activation and from the retry button, so it first resets
		/// the shared failure state and clears the icons from any earlier run. The download
		/// handlers are removed again in InstallationComplete, so a retry does not leave two of
		/// them attached.
		/// </summary>
		void ProcessSoftwareItems ()
		{
			Log.Info ("Installation of software items starting.");

			RetryOperations.Hide ();

			DownloadProgress.Show ();
			DownloadProgress.Minimum = 0;
			DownloadProgress.Maximum = 100;
			DownloadProgress.Value = 0;
			DownloadProgress.Style = ProgressBarStyle.Blocks;

			DownloadStatus.Text = String.Empty;

			var installationState = InstallationState.Instance;
			installationState.Failure = false;
			installationState.ErrorContext = null;

			Installer.ISoftwareItem softwareItem;
			ProgressPanel.Controls.Clear ();

			var service = TasksManager.Instance.DownloadService;

			service.ProgressUpdate += DownloadProgressUpdate;
			service.DownloadStart += DownloadService_DownloadStart;
			service.DownloadEnd += DownloadService_DownloadEnd;
			// Applies the same filter as InstallationWorker, so the icons shown match the items
			// the worker will attempt. Items that succeeded earlier are skipped, and failed ones
			// are shown again for another attempt.
			foreach (var kvp in installationState.SoftwareItems) {
				softwareItem = kvp.Value;
				if (softwareItem == null)
					continue;

				Log.Debug ("Checking software item '{0}'", softwareItem.Name);

				if (!softwareItem.NeedsInstall) {
					Log.Info ("Software item '{0}' does not need to be installed", softwareItem.Name);
					continue;
				}

				if (softwareItem.InstallationCompleted) {
					if (softwareItem.InstallationFailed)
						Log.Error ("Component '{0}' installation was attempted and failed. Will try again.",
									softwareItem.Name);
					else {
						Log.Info ("Component '{0}' installation was attempted and succeeded. Skipping it this time.",
								softwareItem.Name);
						continue;
					}
				}

				// The control is kept in the item's State so a retry reuses it and the worker can
				// find it without touching the panel.
				var pwo = softwareItem.State.AssociatedControl as PictureWithOverlay;
				if (pwo == null) {
					pwo = new PictureWithOverlay ();
					softwareItem.State.AssociatedControl = pwo;
				}

				pwo.SetMainPicture (softwareItem.StepIcon, $"{softwareItem.Name} {softwareItem.VersionFull}");
				pwo.HideOverlay ();
				ProgressPanel.Controls.Add (pwo);
			}

			// The installation runs off the UI thread. If the shared cancellation token is already
			// cancelled, the task does not run.
			var task = Task.Factory.StartNew (() => {
				Log.Debug ("Starting installation task.");
				InstallationWorker ();
			}, installationState.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Current);

			// This continuation runs whether the worker finished or threw. It is cancelled with
			// the same token, and in that case InstallationComplete is never called. Invoke moves
			// InstallationComplete onto the UI thread.
			task.ContinueWith (t => {
				Log.Debug ("Starting installation complete task.");
				Invoke (new Action (InstallationComplete));
			}, installationState.CancellationToken, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LongRunning, TaskScheduler.Current);
		}

		/// <summary>
		/// Fills the bar before hiding it and clears both status lines, leaving room for the item
		/// status text.
		/// </summary>
		void DownloadService_DownloadEnd (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			var action = new Action<DownloadServiceProgressUpdateEventArgs> (e => {
				DownloadProgress.Minimum = 0;
				DownloadProgress.Maximum = 100;
				DownloadProgress.Value = 100;
				DownloadProgress.Hide ();

				HideStatusMessageLine1 ();
				HideStatusMessageLine2 ();
			});

			Invoke (action, args);
		}

		void DownloadService_DownloadStart (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			var action = new Action<DownloadServiceProgressUpdateEventArgs> (e => {
				DownloadProgress.Minimum = 0;
				DownloadProgress.Maximum = 100;
				DownloadProgress.Value = 0;
				DownloadProgress.Show ();

				ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_DownloadsStarting);
			});

			Invoke (action, args);
		}

		/// <summary>
		/// Invoke waits until the UI thread has drawn the update, so the download service's calling
		/// thread is held until then.
		/// </summary>
		void DownloadProgressUpdate (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			if (progressUpdateHandler == null) {
				progressUpdateHandler = delegate (DownloadServiceProgressUpdateEventArgs e) {
					int downloadPercent = (int)Utilities.CalculatePercent (e.Downloaded, e.TotalToDownload);

					// ProgressBar.Value throws ArgumentOutOfRangeException outside
					// Minimum..Maximum, so a percent outside 0..100 leaves the bar unchanged.
					if (downloadPercent >= DownloadProgress.Minimum && downloadPercent <= DownloadProgress.Maximum)
						DownloadProgress.Value = downloadPercent;

					decimal downloaded,
						totalToDownload,
						downloadSpeed,
						currentArchiveDownloadSize;
					string downloadedSuffix,
						totalToDownloadSuffix,
						downloadSpeedSuffix,
						currentArchiveDownloadSuffix;

					Utilities.FormatAmount (e.Downloaded, out downloaded, out downloadedSuffix);
					Utilities.FormatAmount (e.TotalToDownload, out totalToDownload, out totalToDownloadSuffix);
					Utilities.FormatAmount (e.UrlDownloadSize, out currentArchiveDownloadSize, out currentArchiveDownloadSuffix);
					Utilities.FormatSpeed (e.Speed, out downloadSpeed, out downloadSpeedSuffix);

					bool hasCurrentArchive;
					if (!String.IsNullOrEmpty (e.Url)) {
						string archiveName;
						// The archive name is the text after the last slash, for example
						// "a/b/pkg.zip" gives "pkg.zip". A URL with no slash is used whole.
						int lastSlashIdx = e.Url.LastIndexOf ('/');
						if (lastSlashIdx >= 0)
							archiveName = e.Url.Substring (lastSlashIdx + 1);
						else
							archiveName = e.Url;

						ShowStatusMessageLine1 (
							WindowsInstaller_ProgressPage.DownloadProgressCurrentArchive,
							archiveName,
							currentArchiveDownloadSize,
							currentArchiveDownloadSuffix
						);
						hasCurrentArchive = true;
					} else
						hasCurrentArchive = false;

					string message = String.Format (WindowsInstaller_ProgressPage.DownloadProgressSpeed,
												downloaded,
												downloadedSuffix,
												totalToDownload,
												totalToDownloadSuffix,
												downloadSpeed,
												downloadSpeedSuffix);
					if (hasCurrentArchive) {
						ShowStatusMessageLine2 (message);
						return;
					}

					ShowStatusMessageLine1 (message);
					HideStatusMessageLine2 ();
				};
			}

			Invoke (progressUpdateHandler, args);
		}
		
		/// <summary>
		/// The item raises this event with itself as sender. Any other sender, or an item without
		/// an icon control, is ignored.
		/// </summary>
		void InstallationStarted (object sender, EventArgs e)
		{
			Invoke (new Action (() => {
				var item = sender as Installer.ISoftwareItem;
				if (item == null)
					return;

				var pwo = item.State.AssociatedControl as PictureWithOverlay;
				if (pwo != null)
					pwo.SetInstalling ();
			}));
		}

		void ItemStatusUpdate (object sender, Installer.SoftwareItemStatusUpdateEventArgs args)
		{
			if (args == null)
				return;

			UpdateCurrentItemStatus (args.StatusText);
		}

		void SetWizardTitle (int? percent = null)
		{
			wizard.Text = originalWizardTitle;
		}

		void SetCurrentItemStatusText (string statusMessage)
		{
			DownloadStatus.Text = statusMessage;
		}

		/// <summary>
		/// Called from the worker thread (in its finally block) and from item events, so it checks
		/// whether the call must be passed to the UI thread.
		/// </summary>
		void UpdateCurrentItemStatus (string statusMessage)
		{
			if (InvokeRequired) {
				Invoke (setCurrentItemStatusText, statusMessage);
				return;
			}

			setCurrentItemStatusText (statusMessage);
		}
	
		/// <summary>
		/// Runs on the UI thread after the worker. Next is enabled in both outcomes. On failure,
		/// DownloadFailure chooses which message to show, and the user can retry or press Next. On
		/// success, Next is pressed here, and ProgressPage_WizardNext lets it pass because Failure
		/// is false.
		/// </summary>
		void InstallationComplete ()
		{
			Log.Info ("Background installation worker completed.");
			this.SetWizardButtons (WizardButtons.Next);
			SetWizardTitle ();

			DownloadProgress.Hide ();

			HideStatusMessageLine1 ();
			HideStatusMessageLine2 ();
			TasksManager.Instance.DownloadService.ProgressUpdate -= DownloadProgressUpdate;
			TasksManager.Instance.DownloadService.DownloadStart -= DownloadService_DownloadStart;
			TasksManager.Instance.DownloadService.DownloadEnd -= DownloadService_DownloadEnd;

			var installationState = InstallationState.Instance;

			if (installationState.Failure) {
				Log.Info ("Installation completed with failure");

				Utilities.LogStatus (Reporting.InstallationStatus.Failure);
				RetryOperations.Show ();

				if (installationState.DownloadFailure) { 
					ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_DownloadFailure);
					return;
				}

				ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_InstallationFailure);

				return;
			}

			Log.Info ("Installation completed successfully");
			Utilities.LogStatus (Reporting.InstallationStatus.Success);
			ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_AllDone);
			PressButton (WizardButtons.Next);
		}		

		void InstallationProgressChanged (int percentDone)
		{
			if (InvokeRequired) {
				Invoke (setWizardTitle, percentDone);
				return;
			}

			setWizardTitle (percentDone);
		}

		/// <summary>
		/// percentStep uses integer division. For example, 3 installations give 33 per item, so the
		/// bar reads 33, 66 and 99, and the final call sets 100.
		/// </summary>
		void InstallationWorker ()
		{
			Log.Info ("Background installation worker called.");
			var installationState = InstallationState.Instance;
			installationState.Failure = false;

			Installer.ISoftwareItem softwareItem;
			PictureWithOverlay pwo = null;
			bool result = false;
			int percentStep = 100 / installationState.NumberOfInstallations;
			int currentPercent = 0;
			string softwareItemName = null;

			// Invoke blocks the worker until the UI thread has run the title update.
			Invoke (new Action (() => SetWizardTitle (0)));

			Log.Info ("Processing software items");
			foreach (var kvp in installationState.SoftwareItems) {
				softwareItem = kvp.Value;
				if (softwareItem == null)
					continue;

				if (!softwareItem.NeedsInstall || (softwareItem.InstallationCompleted && !softwareItem.InstallationFailed)) {
					Log.Info ("Skipping installation of software item '{0}'", softwareItem.Name);
					continue;
				}
				// Flags left over from an earlier run are cleared before the first attempt.
				softwareItem.InstallationCompleted = false;
				softwareItem.InstallationFailed = false;

				softwareItemName = softwareItem.Name;
				pwo = softwareItem.State.AssociatedControl as PictureWithOverlay;
				if (pwo != null)
					pwo.SetDownloading ();

				// The attempt number (1 to 3) is passed to Install. Handlers are attached at the
				// start of each attempt and removed in finally, so every attempt has exactly one
				// subscription.
				int attempt = 1;
				bool retry;
				List <Exception> exceptions = null;

				Log.Info ("Installing software item '{0}'", softwareItem.Name);
				while (attempt <= 3) {
					softwareItem.InstallationStart += InstallationStarted;
					softwareItem.StatusUpdate += ItemStatusUpdate;

					if (Platform.PostInstallationTasksSetupHandler != null)
						Platform.PostInstallationTasksSetupHandler (softwareItem);
					retry = false;
					try {
						softwareItem.InstallationCompleted = false;
						softwareItem.InstallationFailed = false;
						result = softwareItem.Install ((uint)attempt);
						// A false result marks the item failed and asks for another pass. Three
						// false results raise the attempt number to 4, which ends the loop.
						softwareItem.InstallationFailed = retry = !result;

						if (result)
							Log.Info ("Software item '{0}' installed successfully.", softwareItemName);
						else
							Log.Error ("Software item '{0}' not installed.", softwareItemName);

						if (!result) {
							Utilities.LogStatus (Reporting.InstallationStatus.Failure);
							installationState.Failure = true;
						} else {
							Utilities.LogStatus (Reporting.InstallationStatus.Success);
							installationState.ErrorContext = null;
							installationState.Failure = false;
							// break still runs the finally block before leaving the loop.
							break;
						}
					} catch (Exception ex) {
						Utilities.LogStatus (Reporting.InstallationStatus.Failure);
						Log.Exception ("Installation of software item '{0}' failed with exception.", ex, softwareItem.Name);
						if (exceptions == null)
							exceptions = new List <Exception> ();
						exceptions.Add (ex);
						if (attempt >= 3) {
							result = false;
							softwareItem.InstallationFailed = true;
							installationState.Failure = true;
							break;
						}
						retry = true;
					} finally {
						// Runs after every attempt, including the breaks, so the item is always
						// marked as attempted and the status line is cleared.
						softwareItem.InstallationCompleted = true;
						softwareItem.InstallationStart -= InstallationStarted;
						softwareItem.StatusUpdate -= ItemStatusUpdate;

						if (Platform.PostInstallationTasksCleanupHandler != null)
							Platform.PostInstallationTasksCleanupHandler (softwareItem);
						UpdateCurrentItemStatus (String.Empty);
					}

					if (retry) {
						attempt++;
						Log.Info ("Retrying installation (attempt #{0}, {1} to go)", attempt, 3 - attempt);
					}
				}
				// Three false results leave the attempt number one past the last attempt.
				attempt = Math.Min (attempt, 3);
				// One exception is reported as is, and several are wrapped in an
				// AggregateException. The format arguments are the item name, then the exception
				// type for a single exception, then the attempt number for the "attempts" templates.
				if (!result) {
					Utilities.LogStatus (Reporting.InstallationStatus.Failure);

					Exception exception;
					if (exceptions != null && exceptions.Count > 0) {
						if (exceptions.Count == 1)
							exception = exceptions [0];
						else
							exception = new AggregateException (WindowsInstaller_ProgressPage.Installation_ErrorsPresent, exceptions.ToArray ());
					} else
						exception = null;

					string message;
					if (exception != null) {
						string template;
						bool isFirstAttempt = attempt <= 1;
						var formatParams = new List <object> ();
						formatParams.Add (softwareItem.Name);

						if (exception is AggregateException)
							template = isFirstAttempt ? WindowsInstaller_ProgressPage.Installation_ErrorDetailManyExceptions : WindowsInstaller_ProgressPage.Installation_ErrorDetailManyExceptionsAttempts;
						else {
							template = isFirstAttempt ? WindowsInstaller_ProgressPage.Installation_ErrorDetailSingleException : WindowsInstaller_ProgressPage.Installation_ErrorDetailSingleExceptionAttempts;
							formatParams.Add (exception.GetType ());
						}

						if (!isFirstAttempt)
							formatParams.Add (attempt);
						message = String.Format (template, formatParams.ToArray ());
					} else {
						message = String.Format (
							attempt <= 1 ? WindowsInstaller_ProgressPage.Installation_ErrorDetailNoException : WindowsInstaller_ProgressPage.Installation_ErrorDetailNoExceptionAttempts,
							softwareItem.Name,
							attempt
						);
					}
					// The message and exception go to the shared ErrorService for later display.
					ErrorService.Instance.Post (message, exception: exception);
				} else
					Utilities.LogStatus (Reporting.InstallationStatus.Success);

				if (pwo != null) {
					if (result)
						pwo.InvokeSetFinished ();
					else
						pwo.InvokeSetError ();
				}
				
				// The cap keeps the title percent at or below 100.
				currentPercent += percentStep;
				if (currentPercent > 100)
					currentPercent = 100;
				InstallationProgressChanged (currentPercent);

				// The first failed item ends the run, so later items are not attempted and the
				// progress jumps to 100 below.
				if (!result)
					break;
			}

			InstallationProgressChanged (100);
		}

		/// <summary>
		/// Restarts the whole flow. Items that already succeeded are skipped by the filters, so
		/// only failed and untried items run again.
		/// </summary>
		void RetryOperations_Click (object sender, EventArgs e)
		{
			Log.Info ("User requested to retry installation of software items.");
			// As on activation, the buttons stay disabled until InstallationComplete.
			this.SetWizardButtons (WizardButtons.None);
			ProcessSoftwareItems ();
		}

		void ProgressPage_WizardNext (object sender, WizardPageEventArgs e)
		{
			var installationState = InstallationState.Instance;
			if (installationState.Failure) {
				// ReturnToPage lets the error page send the user back to this step.
				installationState.ErrorContext = new ErrorContext { ReturnToPage = "ProgressPage" };
				e.NewPage = "ErrorPage";
			}
		}

		void ShowStatusMessageLine1 (string format, params object[] args)
		{
			ShowStatusMessage (StatusMessageLine1, format, args);
		}

		void ShowStatusMessageLine2 (string format, params object[] args)
		{
			ShowStatusMessage (StatusMessageLine2, format, args);
		}

		/// <summary>
		/// Text without arguments is shown as it is, so braces in an already formatted line stay.
		/// </summary>
		static void ShowStatusMessage (Label line, string format, object[] args)
		{
			line.Text = args.Length == 0 ? format : String.Format (format, args);
			line.Show ();
		}

		void HideStatusMessageLine1 ()
		{
			StatusMessageLine1.Hide ();
		}

		void HideStatusMessageLine2 ()
		{
			StatusMessageLine2.Hide ();
		}

		void SubtitleLabel_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			Utilities.OpenUrlInDefaultBrowser ("https://developer.example");
		}
	}
}
