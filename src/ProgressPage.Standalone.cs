/*
 * Installs each software item that still needs it on a background task, while showing per-item
 * icons, download progress and status text. On activation or retry, ProcessSoftwareItems builds
 * the icons on the UI thread and subscribes to the download service events. It then starts
 * InstallationWorker, and a continuation marshals InstallationComplete back to the UI thread. The
 * worker tries each item up to three times, records results on the item and in the shared
 * InstallationState, and stops at the first item that still fails. InstallationComplete removes
 * the download handlers, then either shows the retry button or presses Next; the Next handler
 * redirects to the error page while state.Failure is set.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;

using Wizard.UI;
using Xamarin.Web.Installer;
using WindowsInstaller.resources;
using Wizard.Controls;

namespace WindowsInstaller
{
	public class ProgressPage : InstallerInternalWizardPage
	{
		/// <summary>
		/// Captured on each activation and written back by SetWizardTitle, so the title is restored
		/// whatever percent the worker reports.
		/// </summary>
		string originalWizardTitle;
		/// <summary>
		/// Set in ProgressPage_SetActive; SetWizardTitle reads it, so activation must happen before
		/// the worker reports progress.
		/// </summary>
		WizardSheet wizard;

		/// <summary>
		/// Built lazily on the first progress event and reused for every later one, so the lambda
		/// is created only once per page.
		/// </summary>
		Action<DownloadServiceProgressUpdateEventArgs> progressUpdateHandler;
		/// <summary>
		/// Cached in the constructor so Invoke can be handed a ready delegate when marshalling from
		/// the worker thread.
		/// </summary>
		Action<int?> setWizardTitle;
		Action<string> setCurrentItemStatusText;

		IContainer components;
		Button RetryOperations;
		Label label1;
		FlowLayoutPanel flowLayoutPanel1;
		FlowLayoutPanel ProgressPanel;
		FlowLayoutPanel ProgressBarsPanel;
		Label DownloadStatus;
		ProgressBar DownloadProgress;

		public ProgressPage () : base ()
		{
			setCurrentItemStatusText = SetCurrentItemStatusText;
			setWizardTitle = SetWizardTitle;
			InitializeComponent ();

			DownloadStatus.Text = String.Empty;
		}

		void ProgressPage_SetActive (object sender, CancelEventArgs e)
		{
			// Buttons stay disabled while items install; only InstallationComplete re-enables
			// Next.
			SetWizardButtons (WizardButtons.None);

			wizard = GetWizard ();
			originalWizardTitle = wizard.Text;

			var cancelButton = wizard.CancelButton;
			cancelButton.Show ();

			var state = InstallationState.Instance;
			ProcessSoftwareItems ();
		}

		/// <summary>
		/// Resets the bar, the status text and the failure flags, rebuilds the icon row, subscribes
		/// the download handlers and starts the worker. It runs on the UI thread, both on
		/// activation and from the retry button.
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

			var state = InstallationState.Instance;
			state.Failure = false;
			state.ErrorContext = null;

			Installer.ISoftwareItem item;
			var itemPanelParent = ProgressPanel;
			PictureWithOverlay itemIcon;

			//
			// Add the controls BEFORE the background thread starts
			// otherwise handlers will race with internal construction of
			// the UI.
			//

			itemPanelParent.Controls.Clear ();

			TasksManager tasksManager = TasksManager.Instance;
			DownloadService downloadService = tasksManager.DownloadService;

			// These handlers are added on every call, including each retry, and
			// InstallationComplete removes them again.
			downloadService.ProgressUpdate += DownloadProgressUpdate;
			downloadService.DownloadStart += DownloadService_DownloadStart;
			downloadService.DownloadEnd += DownloadService_DownloadEnd;

			// The skip rules here match the ones in InstallationWorker: null items, items that
			// don't need install, and items that completed without failing. Only items the worker
			// will actually process get an icon.
			foreach (var kvp in state.SoftwareItems) {
				item = kvp.Value;
				if (item == null)
					continue;

				Log.Debug ("Checking software item '{0}'", item.Name);
				if (!item.NeedsInstall) {
					Log.Info ("Software item '{0}' does not need to be installed", item.Name);
					continue;
				}

				if (item.InstallationCompleted) {
					if (item.InstallationFailed) {
						Log.Error ("Component '{0}' installation was attempted and failed. Will try again.", item.Name);
					} else {
						Log.Info ("Component '{0}' installation was attempted and succeeded. Skipping it this time.", item.Name);
						continue;
					}
				}

				// The icon is kept on the item's state, so a retry re-adds the same control after
				// Controls.Clear instead of creating a new one.
				itemIcon = item.State.AssociatedControl as PictureWithOverlay;
				if (itemIcon == null) {
					itemIcon = new PictureWithOverlay ();
					item.State.AssociatedControl = itemIcon;
				}
				itemIcon.SetMainPicture (item.StepIcon, String.Format ("{0} {1}", item.Name, item.VersionFull));
				itemIcon.HideOverlay ();
				itemPanelParent.Controls.Add (itemIcon);
			}

			// The worker runs off the UI thread, so it must marshal every UI change through
			// Invoke.
			var task = Task.Factory.StartNew (() => {
				Log.Debug ("Starting installation task.");
				InstallationWorker ();
			}, state.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Current);

			// No OnlyOn option is given, so the continuation runs after the worker finishes,
			// whether it returned or threw. Invoke blocks this continuation until
			// InstallationComplete has finished on the UI thread.
			task.ContinueWith (t2 => {
				Log.Debug ("Starting installation complete task.");
				Invoke (new Action (() => InstallationComplete ()));
			}, state.CancellationToken, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LongRunning, TaskScheduler.Current);
		}

		/// <summary>
		/// Fills the bar to 100 and then hides it and both status lines, marshalled synchronously
		/// to the UI thread.
		/// </summary>
		void DownloadService_DownloadEnd (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			Action<DownloadServiceProgressUpdateEventArgs> action = delegate (DownloadServiceProgressUpdateEventArgs e) {
				DownloadProgress.Minimum = 0;
				DownloadProgress.Maximum = 100;
				DownloadProgress.Value = 100;
				DownloadProgress.Hide ();

				HideStatusMessageLine1 ();
				HideStatusMessageLine2 ();
			};

			Invoke (action, args);
		}

		void DownloadService_DownloadStart (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			Action<DownloadServiceProgressUpdateEventArgs> action = delegate (DownloadServiceProgressUpdateEventArgs e) {
				DownloadProgress.Minimum = 0;
				DownloadProgress.Maximum = 100;
				DownloadProgress.Value = 0;
				DownloadProgress.Show ();

				ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_DownloadsStarting);
			};

			Invoke (action, args);
		}

		/// <summary>
		/// Percent is truncated to an int, and values outside the bar's 0..100 range are ignored
		/// rather than clamped. For example, a computed 37.9 shows as 37.
		/// </summary>
		void DownloadProgressUpdate (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			if (progressUpdateHandler == null)
				progressUpdateHandler = e => {
					double percentageDouble = Utilities.CalculatePercent (e.Downloaded, e.TotalToDownload);
					int percentage = (int) percentageDouble;

					if (percentage >= DownloadProgress.Minimum && percentage <= DownloadProgress.Maximum)
						DownloadProgress.Value = percentage;

					decimal downloadedAmount, totalAmount, speedAmount, archiveSize;
					string downloadedSymbol, totalSymbol, archiveSizeSymbol;

					Utilities.FormatAmount (e.Downloaded, out downloadedAmount, out downloadedSymbol);
					Utilities.FormatAmount (e.TotalToDownload, out totalAmount, out totalSymbol);
					Utilities.FormatAmount (e.UrlDownloadSize, out archiveSize, out archiveSizeSymbol);

					string speedSymbol;
					Utilities.FormatSpeed (e.Speed, out speedAmount, out speedSymbol);

					bool hasFirstLine;
					if (!String.IsNullOrEmpty (e.Url)) {
						int lastSlash = e.Url.LastIndexOf ('/');
						string archiveName;

						if (lastSlash >= 0)
							archiveName = e.Url.Substring (lastSlash + 1);
						else
							archiveName = e.Url;

						ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.DownloadProgressCurrentArchive, archiveName, archiveSize, archiveSizeSymbol);
						hasFirstLine = true;
					} else
						hasFirstLine = false;

					string text = String.Format (
						WindowsInstaller_ProgressPage.DownloadProgressSpeed,
						downloadedAmount, downloadedSymbol,
						totalAmount, totalSymbol,
						speedAmount, speedSymbol
					);

					if (hasFirstLine)
						ShowStatusMessageLine2 (text);
					else {
						ShowStatusMessageLine1 (text);
						HideStatusMessageLine2 ();
					}
				};

			Invoke (progressUpdateHandler, args);
		}

		/// <summary>
		/// Raised by an item when its install begins; it switches that item's icon to the
		/// installing look on the UI thread. Senders that are not software items, or items without
		/// an icon, are ignored.
		/// </summary>
		void InstallationStarted (object sender, EventArgs e)
		{
			Invoke (new Action (() => {
				var item = sender as Installer.ISoftwareItem;

				if (item == null)
					return;

				var itemIcon = item.State.AssociatedControl as PictureWithOverlay;

				if (itemIcon != null)
					itemIcon.SetInstalling ();
			}));
		}

		/// <summary>
		/// Forwards an item's status text to the DownloadStatus label; null args are dropped.
		/// </summary>
		void ItemStatusUpdate (object sender, Installer.SoftwareItemStatusUpdateEventArgs args)
		{
			if (args == null)
				return;

			UpdateCurrentItemStatus (args.StatusText);
		}

		/// <summary>
		/// The percent argument is not used; every call just restores the title saved at
		/// activation.
		/// </summary>
		void SetWizardTitle (int? percent = null)
		{
			wizard.Text = originalWizardTitle;
		}

		void SetCurrentItemStatusText (string statusMessage)
		{
			DownloadStatus.Text = statusMessage;
		}

		/// <summary>
		/// Called from the worker thread, including from its finally block, so it marshals to the
		/// UI thread when needed.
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
		/// Runs on the UI thread via the continuation. The unsubscriptions balance the
		/// subscriptions made in ProcessSoftwareItems, so repeated retries do not stack duplicate
		/// handlers.
		/// </summary>
		void InstallationComplete ()
		{
			Log.Info ("Background installation worker completed.");
			SetWizardButtons (WizardButtons.Next);
			SetWizardTitle ();

			DownloadProgress.Hide ();
			HideStatusMessageLine1 ();
			HideStatusMessageLine2 ();

			TasksManager.Instance.DownloadService.ProgressUpdate -= DownloadProgressUpdate;
			TasksManager.Instance.DownloadService.DownloadStart -= DownloadService_DownloadStart;
			TasksManager.Instance.DownloadService.DownloadEnd -= DownloadService_DownloadEnd;

			var state = InstallationState.Instance;
			Installer.ISoftwareItem item;

			foreach (var kvp in state.SoftwareItems) {
				item = kvp.Value;
				if (item == null || item.InstallationCompleted || item.InstallationFailed || item.State.AssociatedControl == null)
					continue;
			}

			if (state.Failure) {
				Log.Info ("Installation completed with failure");
				Utilities.LogStatus (Installer.Reporting.InstallationStatus.Error);

				RetryOperations.Show ();

				if (state.DownloadFailure)
					ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_DownloadFailure);
				else
					ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_InstallationFailure);
			} else {
				Log.Info ("Installation completed successfully");
				Utilities.LogStatus (Installer.Reporting.InstallationStatus.Success);

				ShowStatusMessageLine1 (WindowsInstaller_ProgressPage.Status_AllDone);
				PressButton (WizardButtons.Next);
			}
		}

		/// <summary>
		/// Marshals a percent update to SetWizardTitle on the UI thread.
		/// </summary>
		void InstallationProgressChanged (int percentDone)
		{
			if (InvokeRequired) {
				Invoke (setWizardTitle, percentDone);
				return;
			}

			setWizardTitle (percentDone);
		}

		/// <summary>
		/// Runs on the background task. It processes items in dictionary order, stops after the
		/// first item that ends unsuccessful, and always finishes by reporting 100.
		/// </summary>
		void InstallationWorker ()
		{
			Log.Info ("Background installation worker called.");
			var state = InstallationState.Instance;

			state.Failure = false;
			Installer.ISoftwareItem item;
			bool lastItemResult = false;

			// Installing two softwares it will steps at 50%, three: 33.3%, four: 25%
			//
			int increment = 100 / state.NumberOfInstallations;
			int currentPercent = 0;
			string itemName = null;
			PictureWithOverlay itemIcon = null;

			Invoke (new Action (() => SetWizardTitle (0)));
			Log.Info ("Processing software items");
			foreach (var kvp in state.SoftwareItems) {
				item = kvp.Value;
				if (item == null)
					continue;

				if (!item.NeedsInstall || (item.InstallationCompleted && !item.InstallationFailed)) {
					Log.Info ("Skipping installation of software item '{0}'", item.Name);
					continue;
				}

				// Flags are cleared before trying again, so an item that failed earlier is retried
				// from a clean state.
				item.InstallationCompleted = false;
				item.InstallationFailed = false;
				itemName = item.Name;
				itemIcon = item.State.AssociatedControl as PictureWithOverlay;
				if (itemIcon != null)
					itemIcon.SetDownloading ();

				int attempt;
				const int maxAttempts = 3;
				List<Exception> occurredExceptions = null;

				Log.Info ("Installing software item '{0}'", item.Name);
				// The handlers are added at the start of each attempt and removed in finally, so
				// no attempt leaves a subscription behind. Install receives the attempt number,
				// counting from 1.
				for (attempt = 1; attempt <= maxAttempts; attempt++) {
					item.InstallationStart += InstallationStarted;
					item.StatusUpdate += ItemStatusUpdate;

					if (Platform.PostInstallationTasksSetupHandler != null)
						Platform.PostInstallationTasksSetupHandler (item);

					bool retry = false;
					try {
						item.InstallationCompleted = false;
						item.InstallationFailed = false;

						lastItemResult = item.Install ((uint)attempt);
						// A false result marks the item failed and sets Failure, and the loop
						// moves on to the next attempt. After a third false, the loop condition
						// ends it with attempt at 4.
						item.InstallationFailed = retry = !lastItemResult;
						if (lastItemResult)
							Log.Info ("Software item '{0}' installed successfully.", itemName);
						else
							Log.Error ("Software item '{0}' not installed.", itemName);
						if (!lastItemResult) {
							Utilities.LogStatus (Installer.Reporting.InstallationStatus.Error);
							state.Failure = true;
						} else {
							Utilities.LogStatus (Installer.Reporting.InstallationStatus.Success);
							state.ErrorContext = null;
							state.Failure = false;
							break;
						}
					} catch (Exception ex) {
						Utilities.LogStatus (Installer.Reporting.InstallationStatus.Error);
						Log.Exception ("Installation of software item '{0}' failed with exception.", ex, item.Name);
						if (occurredExceptions == null)
							occurredExceptions = new List<Exception> ();
						occurredExceptions.Add (ex);

						if (attempt >= maxAttempts) {
							lastItemResult = false;
							item.InstallationFailed = true;
							state.Failure = true;
							break;
						}

						retry = true;
					} finally {
						item.InstallationCompleted = true;
						item.InstallationStart -= InstallationStarted;
						item.StatusUpdate -= ItemStatusUpdate;

						if (Platform.PostInstallationTasksCleanupHandler != null)
							Platform.PostInstallationTasksCleanupHandler (item);

						UpdateCurrentItemStatus (String.Empty);
					}

					if (retry) {
						Log.Info ("Retrying installation (attempt #{0}, {1} to go)", attempt + 1, maxAttempts - attempt - 1);
						continue;
					}
				}

				// The loop leaves attempt one past maxAttempts when it ran out by its condition.
				attempt = Math.Min (attempt, maxAttempts);
				// Only the final outcome is reported here, after all attempts. One exception is
				// reported as is, and several are wrapped in a single AggregateException.
				if (!lastItemResult) {
					Utilities.LogStatus (Installer.Reporting.InstallationStatus.Error);
					Exception exToReport;
					if (occurredExceptions != null && occurredExceptions.Count > 0) {
						if (occurredExceptions.Count == 1)
							exToReport = occurredExceptions [0];
						else
							exToReport = new AggregateException (WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorsPresent, occurredExceptions.ToArray ());
					} else
						exToReport = null;

					var errorService = ErrorService.Instance;
					if (exToReport != null) {
						// attempt was brought back to maxAttempts after the loop, so the count
						// shown is the number of attempts made.
						bool singleAttempt = attempt <= 1;
						var args = new List<object> ();
						args.Add (item.Name);
						string msgFormat;

						if (exToReport is AggregateException)
							msgFormat = singleAttempt ? WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailManyExceptions : WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailManyExceptionsAttempts;
						else {
							msgFormat = singleAttempt ? WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailSingleException : WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailSingleExceptionAttempts;
							args.Add (exToReport.GetType ());
						}

						if (!singleAttempt)
							args.Add (attempt);
						errorService.Post (String.Format (msgFormat, args.ToArray ()), Installer.ErrorLocation.Software, exToReport, null);
					} else
						errorService.Post (String.Format (attempt <= 1 ? WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailNoException : WindowsInstaller.resources.WindowsInstaller_ProgressPage.Installation_ErrorDetailNoExceptionAttempts, item.Name, attempt), Installer.ErrorLocation.Software, exToReport, null);
				} else
					Utilities.LogStatus (Installer.Reporting.InstallationStatus.Success);

				if (itemIcon != null) {
					if (lastItemResult)
						itemIcon.InvokeSetFinished ();
					else
						itemIcon.InvokeSetError ();
				}

				// Clamped so that rounding can never push the reported percent over 100.
				currentPercent += increment;
				if (currentPercent > 100)
					currentPercent = 100;
				InstallationProgressChanged (currentPercent);

				// Later items are left untouched, still not completed, so a retry picks them up
				// along with the failed one.
				if (!lastItemResult)
					break;
			}

			InstallationProgressChanged (100);
		}

		void RetryOperations_Click (object sender, EventArgs e)
		{
			Log.Info ("User requested to retry installation of software items.");
			// As on activation, the buttons stay disabled until InstallationComplete.
			SetWizardButtons (WizardButtons.None);
			// Clears and rebuilds the icons, resets Failure, re-subscribes the download handlers
			// and starts a fresh worker.
			ProcessSoftwareItems ();
		}

		void ProgressPage_WizardNext (object sender, WizardPageEventArgs e)
		{
			var state = InstallationState.Instance;

			// While the last run failed, Next goes to the error page instead, with this page's
			// name recorded as ReturnToPage in the shared state.
			if (state.Failure) {
				state.ErrorContext = new ErrorContext () {
					ReturnToPage = "ProgressPage"
				};

				e.NewPage = "ErrorPage";
			}
		}

		protected override void Dispose (bool disposing)
		{
			// Disposes the designer component container, if there is one, before the base class
			// cleans up.
			if (disposing && components != null)
				components.Dispose ();

			base.Dispose (disposing);
		}

		/// <summary>
		/// Creates the controls, applies localized layout and text from the page's resources, and
		/// wires the SetActive, WizardNext and retry handlers.
		/// </summary>
		void InitializeComponent ()
		{
			var resources = new ComponentResourceManager (typeof (ProgressPage));
			RetryOperations = new Button ();
			label1 = new Label ();
			flowLayoutPanel1 = new FlowLayoutPanel ();
			ProgressPanel = new FlowLayoutPanel ();
			ProgressBarsPanel = new FlowLayoutPanel ();
			DownloadStatus = new Label ();
			DownloadProgress = new ProgressBar ();
			// Layout is suspended until every control is added and configured, then resumed once
			// at the end.
			flowLayoutPanel1.SuspendLayout ();
			SuspendLayout ();

			resources.ApplyResources (Banner, "Banner");
			Banner.Subtitle = "";
			Banner.Title = "Installing software";

			resources.ApplyResources (RetryOperations, "RetryOperations");
			RetryOperations.Name = "RetryOperations";
			RetryOperations.UseVisualStyleBackColor = true;
			RetryOperations.Click += RetryOperations_Click;

			resources.ApplyResources (label1, "label1");
			label1.Name = "label1";

			flowLayoutPanel1.Controls.Add (ProgressPanel);
			flowLayoutPanel1.Controls.Add (ProgressBarsPanel);
			flowLayoutPanel1.Controls.Add (DownloadStatus);
			flowLayoutPanel1.Controls.Add (DownloadProgress);
			resources.ApplyResources (flowLayoutPanel1, "flowLayoutPanel1");
			flowLayoutPanel1.Name = "flowLayoutPanel1";

			resources.ApplyResources (ProgressPanel, "ProgressPanel");
			ProgressPanel.Name = "ProgressPanel";

			resources.ApplyResources (ProgressBarsPanel, "ProgressBarsPanel");
			ProgressBarsPanel.Name = "ProgressBarsPanel";

			resources.ApplyResources (DownloadStatus, "DownloadStatus");
			DownloadStatus.Name = "DownloadStatus";

			resources.ApplyResources (DownloadProgress, "DownloadProgress");
			DownloadProgress.Name = "DownloadProgress";

			Controls.Add (label1);
			Controls.Add (flowLayoutPanel1);
			Controls.Add (RetryOperations);
			Name = "ProgressPage";
			resources.ApplyResources (this, "$this");
			SetActive += ProgressPage_SetActive;
			WizardNext += ProgressPage_WizardNext;
			// Each call moves a control to index 0, the front of the z-order. Banner ends
			// frontmost, followed by label1, flowLayoutPanel1 and RetryOperations.
			Controls.SetChildIndex (RetryOperations, 0);
			Controls.SetChildIndex (flowLayoutPanel1, 0);
			Controls.SetChildIndex (label1, 0);
			Controls.SetChildIndex (Banner, 0);
			flowLayoutPanel1.ResumeLayout (false);
			flowLayoutPanel1.PerformLayout ();
			ResumeLayout (false);
			PerformLayout ();
		}
	}
}
