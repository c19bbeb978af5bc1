/*
 * Wizard page that scans for required software components and then moves on by itself. On
 * activation it clears the list, starts DetectionUI as a task and chains DetectionComplete after
 * it, both under the installation's cancellation token. DetectionUI adds one row per software item
 * in the shared InstallationState and subscribes to progress and result events. Every control
 * update goes through Invoke, so rows, icons and the message label change on the page's thread.
 * When detection ends, GetNextPageName picks the next page, and the Next button uses the same
 * choice.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Xamarin.Web.Installer;
using Wizard.UI;
using DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult;
using ISoftwareItem = Xamarin.Web.Installer.Installer.ISoftwareItem;
using Resources = WindowsInstaller.resources.WindowsInstaller_ComponentDetectionPage;

namespace WindowsInstaller
{
	public class ComponentDetectionPage : InstallerInternalWizardPage
	{
		/// <summary>
		/// Cached delegates passed to Invoke when rows and icons are updated from the detection
		/// task.
		/// </summary>
		private Action<ISoftwareItem, DetectionResult> addSoftwareItemToPanel;
		private Action<ComponentItem, Bitmap> setComponentItemImage;
		/// <summary>
		/// Icons for a row's state. SetComponentItemImageFromResult decides which result picks
		/// which icon.
		/// </summary>
		private Bitmap missing;
		private Bitmap present;
		private Bitmap inProgress;
		private Bitmap notice;
		/// <summary>
		/// Maps each software item to its row so result-change events can find the icon to update.
		/// Adding an item again on a later activation overwrites its entry instead of throwing on a
		/// duplicate key.
		/// </summary>
		private Dictionary<ISoftwareItem, ComponentItem> componentItems;
		private System.ComponentModel.IContainer components;

		public ComponentDetectionPage ()
		{
			InitializeComponent ();

			addSoftwareItemToPanel = new Action<ISoftwareItem, DetectionResult> (AddSoftwareItemToPanel);
			setComponentItemImage = new Action<ComponentItem, Bitmap> (SetComponentItemImage);

			missing = Properties.Resources.action_missing;
			present = Properties.Resources.action_present;
			notice = Properties.Resources.action_notice;
			inProgress = Properties.Resources.detection_spinner;
			componentItems = new Dictionary<ISoftwareItem, ComponentItem> ();
		}

		private void ComponentDetectionPage_SetActive (object sender, CancelEventArgs e)
		{
			var iis = InstallationState.Instance;

			// After a recorded failure the buttons are left as they are. Otherwise all are
			// disabled until DetectionComplete enables Next.
			if (!iis.Failure) // only enable next after a successful detection
				SetWizardButtons (WizardButtons.None);

			Cursor = Cursors.WaitCursor;
			// Removes rows from an earlier activation; DetectionUI adds them again.
			ComponentItemsPanel.Controls.Clear ();
			var detectionTask = Task.Factory.StartNew (
				() => DetectionUI (),
				iis.CancellationToken,
				TaskCreationOptions.PreferFairness,
				TaskScheduler.Current
			);
			// The continuation takes the same token, so once cancellation is requested before
			// detection finishes, it is cancelled and DetectionComplete does not run.
			detectionTask.ContinueWith (
				t => DetectionComplete (),
				iis.CancellationToken,
				TaskContinuationOptions.PreferFairness,
				TaskScheduler.Current
			);
		}
		  
		/// <summary>
		/// Ignores a null row or image. It touches a control, so it is only reached through Invoke.
		/// </summary>
		private void SetComponentItemImage (ComponentItem item, Bitmap image)
		{
			if (item == null || image == null)
				return;
			item.Icon.Image = image;
		}

		private void SetComponentItemImageFromResult (ComponentItem item, DetectionResult detectionResult)
		{
			if (item == null)
				return;

			Bitmap image;
			// Checking shows the spinner, MissingOrInvalid the missing icon, Valid the present
			// icon, and any other result the notice icon.
			switch (detectionResult) {
			case DetectionResult.Checking:
				image = inProgress;
				break;

			case DetectionResult.MissingOrInvalid:
				image = missing;
				break;

			case DetectionResult.Valid:
				image = present;
				break;
			default:
				image = notice;
				break;
			}

			// Invoke blocks the caller until the icon has been set on the page's thread.
			Invoke (setComponentItemImage, item, image);
		}

		/// <summary>
		/// Overload used by result events. Results for items that have no row yet, including any
		/// that arrive before the first row is added, are dropped.
		/// </summary>
		private void SetComponentItemImageFromResult (ISoftwareItem si, DetectionResult detectionResult)
		{
			if (si == null || componentItems == null || componentItems.Count == 0)
				return;

			ComponentItem item;
			if (!componentItems.TryGetValue (si, out item))
				return;

			SetComponentItemImageFromResult (item, detectionResult);
		}

		/// <summary>
		/// Called through Invoke from DetectionUI. Builds a row from the item's name and full
		/// version and stores it in componentItems before setting its icon, so the item's current
		/// result shows at once.
		/// </summary>
		private void AddSoftwareItemToPanel (ISoftwareItem si, DetectionResult detectionResult)
		{
			if (si == null)
				return;
			var item = new ComponentItem (si.Name, si.VersionFull, null, null, null, null);
			componentItems [si] = item;
			ComponentItemsPanel.Controls.Add (item);
			SetComponentItemImageFromResult (item, detectionResult);
		}

		private void SetDetectionMessage (string message)
		{
			this.DetectionMessage.Text = message;
		}

		/// <summary>
		/// Body of the detection task. After adding the rows it blocks until the shared initial
		/// task finishes. With no initial task it returns at once and DetectionComplete follows
		/// directly.
		/// </summary>
		private void DetectionUI ()
		{
			Log.Debug ("Waiting for initial task to complete.");
			var iis = InstallationState.Instance;
			var tasksManager = TasksManager.Instance;
			// Progress messages come from the detection thread and are marshalled to the label;
			// showing the page again does not add a second handler.
			tasksManager.InitialTaskProgress -= InitialTaskProgressChanged;
			tasksManager.InitialTaskProgress += InitialTaskProgressChanged;
			// Each item gets a row before detection runs; its icon follows the detection results.
			iis.DetectionResultChanged -= SoftwareItemResultChanged;
			iis.DetectionResultChanged += SoftwareItemResultChanged;
			foreach (var si in iis.SoftwareItems.Values)
				Invoke (addSoftwareItemToPanel, si, si.DetectionResult);
			var task = tasksManager.InitialTask;
			if (task != null)
				tasksManager.WaitForTask (task, "Initial");
		}
		
		private void InitialTaskProgressChanged (string message)
		{
			this.Invoke (new Action<string> (SetDetectionMessage), message);
		}

		/// <summary>
		/// Logs the new result, then updates the matching row. The result is read from the item
		/// itself.
		/// </summary>
		private void SoftwareItemResultChanged (object sender, Xamarin.Web.Installer.Installer.SoftwareItemDetectionResultChangeEventArgs args)
		{
			Log.Debug ("Detection result for software item '{0}' changed to '{1}'", args.SoftwareItem.Name, args.SoftwareItem.DetectionResult);
			SetComponentItemImageFromResult (args.SoftwareItem, args.SoftwareItem.DetectionResult);
		}

		/// <summary>
		/// Continuation of the detection task. On the page's thread it resets the cursor and
		/// enables Next unless a failure was recorded. If cancellation was requested meanwhile, the
		/// page stays put; otherwise it switches to the page GetNextPageName picks without waiting
		/// for a click.
		/// </summary>
		private void DetectionComplete ()
		{
			var wizard = GetWizard () as InstallerWizard;
			if (wizard != null) {
				wizard.EnableManualInstructionsMenu ();
			}

			Log.Debug ("Detection completed.");
			var iis = InstallationState.Instance;

			Invoke (new Action (() => {
				Cursor = Cursors.Default;

				if (!iis.Failure) // only enable next after a successful detection
					this.SetWizardButtons (WizardButtons.Next);
			}));

			if (iis.CancellationTokenSource.IsCancellationRequested)
				return;
			
			Invoke (new Action (() => {
				if (wizard != null)
					wizard.SetActivePage (GetNextPageName ());
			}));
		}

		/// <summary>
		/// Clicking Next uses the same decision as the automatic switch.
		/// </summary>
		private void ComponentDetectionPage_WizardNext (object sender, WizardPageEventArgs e)
		{
			e.NewPage = GetNextPageName ();
		}

		/// <summary>
		/// Checks in a fixed order and returns at the first match: a detection exception leads to
		/// ErrorPage with this page as the return target; zero installations lead to CompletedPage;
		/// any selectable item needing install leads to ProductSelectionPage; needed user
		/// interaction leads to InteractionsPage; otherwise InstallInfoPage. For example, three
		/// installations, no selectable items and interaction needed give InteractionsPage.
		/// </summary>
		private string GetNextPageName ()
		{
			var iis = InstallationState.Instance;
			if (iis.DetectionException != null) {
				Log.Exception ("Detection completed with exception.", iis.DetectionException);
				InstallationState.Instance.ErrorContext = new ErrorContext {ReturnToPage = "ComponentDetectionPage", ErrorSummary = Resources.DetectionFailed_Summary};
				return "ErrorPage";
			}

			if (InstallationState.Instance.NumberOfInstallations == 0) {
				Log.Info ("No software needs to be installed.");
				return "CompletedPage";
			}

			var selectableItems = iis.SoftwareItems.Values.Where (si => si != null && si.IsSelectable && si.NeedsInstall).ToList ();

			if (selectableItems != null && selectableItems.Count > 0)
				return "ProductSelectionPage";

			if (InstallationState.Instance.UserInteractionNeeded) {
				return "InteractionsPage";
			}

			return "InstallInfoPage";
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComponentDetectionPage));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label1 = new System.Windows.Forms.Label();
			this.DetectionMessage = new System.Windows.Forms.Label();
			this.ComponentItemsPanel = new System.Windows.Forms.FlowLayoutPanel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// Banner
			// 
			resources.ApplyResources(this.Banner, "Banner");
			// Set after ApplyResources, so these banner texts replace any from the resources.
			this.Banner.Subtitle = "Scanning for required components. This might take a few minutes...";
			this.Banner.Title = "Components";
			// 
			// pictureBox1
			// 
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Image = global::WindowsInstaller.Properties.Resources.detection_spinner_big;
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// DetectionMessage
			// 
			resources.ApplyResources(this.DetectionMessage, "DetectionMessage");
			this.DetectionMessage.Name = "DetectionMessage";
			// Progress messages show literally, so an ampersand is not turned into a mnemonic
			// underline.
			this.DetectionMessage.UseMnemonic = false;
			// 
			// ComponentItemsPanel
			// 
			resources.ApplyResources(this.ComponentItemsPanel, "ComponentItemsPanel");
			this.ComponentItemsPanel.BackColor = System.Drawing.SystemColors.Window;
			this.ComponentItemsPanel.Name = "ComponentItemsPanel";
			// 
			// ComponentDetectionPage
			// 
			this.Controls.Add(this.ComponentItemsPanel);
			this.Controls.Add(this.DetectionMessage);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.Name = "ComponentDetectionPage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.ComponentDetectionPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.ComponentDetectionPage_WizardNext);
			// Each SetChildIndex call moves a control to index 0, so Banner, set last, ends up
			// frontmost.
			this.Controls.SetChildIndex(this.pictureBox1, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.DetectionMessage, 0);
			this.Controls.SetChildIndex(this.Banner, 0);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label DetectionMessage;
		private System.Windows.Forms.FlowLayoutPanel ComponentItemsPanel;
	}
}
