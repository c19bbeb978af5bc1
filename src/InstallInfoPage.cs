/*
 * Lists the software that still has to be installed and starts its downloads. On activation it
 * queues downloads for items that need installing and are either required or selected, then calls
 * TasksManager.StartDownloads. If that fails, it goes to the disk-space page or the error page;
 * otherwise it fills the panel with one ComponentItem per such item. Next goes to LicensePage
 * while an unseen license remains, else to ProgressPage. All state is read from the shared
 * InstallationState.Instance.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Wizard.UI;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	public class InstallInfoPage : InstallerInternalWizardPage
	{
		public InstallInfoPage()
			: base()
		{
			InitializeComponent();
		}

		private void InstallInfoPage_SetActive(object sender, CancelEventArgs e)
		{
			InstallationState installationState = InstallationState.Instance;
			ISoftwareItem si;

			// Items are queued before StartDownloads so the run covers them; selectable items the
			// user deselected are not. DownloadsEnqueued stops an item being queued twice when the
			// page is shown again.
			foreach (var kvp in installationState.SoftwareItems) {
				si = kvp.Value;
				if (si != null && si.NeedsInstall && (!si.IsSelectable || si.SelectedForInstallation) && !si.DownloadsEnqueued)
					si.EnqueueDownloads ();
			}
			
			string title = null, subtitle = null, imageFile = null;
			ComponentItem item;
		
			var wizard = GetWizard();

			// Start the downloads
			var result = TasksManager.Instance.StartDownloads();
			
			if (!result) {
				Log.Error("Downloads failed to start");
				// When StartDownloads fails, a non-null drive list means a lack of space, so the
				// disk-space page is shown; otherwise the generic error page is. Both set
				// ReturnToPage so those pages can come back here.
				if (Utilities.GetDrivesWithoutEnoughSpace () != null) {
					InstallationState.Instance.ErrorContext = new ErrorContext {
						ReturnToPage = "InstallInfoPage"
					};
					wizard.SetActivePage("NotEnoughDiskSpacePage");
				} else {
					InstallationState.Instance.ErrorContext = new ErrorContext {
						ReturnToPage = "InstallInfoPage",
						ErrorSummary = "Failed to start downloads",
						ErrorDetail = "Installer failed to start download of required software for unknown reason"
					};
					wizard.SetActivePage("ErrorPage");
				}
				// Returning here skips the button setup and the item list, since another page is
				// now active.
				return;
			}

			// Next is offered only while no failure is recorded in the shared state.
			if (!installationState.Failure) {
				SetWizardButtons(WizardButtons.Next);
			}

			// Hide back button since user can't go back to change selections.
			if (wizard != null) {
				wizard.BackButton.Hide();
				// Licenses will get clicked through if they opt to install items that don't need it.
				wizard.NextButton.Enabled = true;
			}

			// Clearing first stops entries from piling up when the page is activated more than
			// once.
			ComponentItemsPanel.Controls.Clear ();
			foreach (var kvp in installationState.SoftwareItems) {
				try {
					si = kvp.Value;
					if (si == null)
						continue;
		
					if (!si.NeedsInstall || (si.IsSelectable && !si.SelectedForInstallation))
						continue;
					
					// title, subtitle and imageFile are reused across iterations, so they are
					// reset to null whenever an item gives no extra info. Without that, an item
					// would show the previous item's text and image.
					if (!si.HasAdditionalInfo || !si.GetAdditionalInfo(ref title, ref subtitle, ref imageFile)) {
						subtitle = null;
						imageFile = null;
						title = null;
					}

					item = new ComponentItem (si.Name, si.VersionFull, si.RequirementIcon, title, subtitle, imageFile);
					ComponentItemsPanel.Controls.Add (item);
				} catch (Exception ex) {
					// The catch is per item, so one item that throws only loses its own entry and
					// the rest of the list is still built.
					Log.Exception ("Failed to add software item '{0}' to InstallInfoPage component list", ex, kvp.Value == null ? "NULL" : kvp.Value.Name);
				}
			}
		}

		private void InstallInfoPage_WizardNext(object sender, WizardPageEventArgs e)
		{
			var licences = InstallationState.Instance.LicenseItems;
			var showLicense = false;
			// The license page is chosen only if at least one item needs installing, has not had
			// its license shown, and has non-blank license text. For example, with two items where
			// one has LicenseShown true and the other has NeedsInstall false, Next goes straight
			// to ProgressPage.
			if (licences != null && licences.Count > 0) {
				foreach (var si in licences) {
					if (si != null && si.NeedsInstall && !si.LicenseShown && !string.IsNullOrWhiteSpace (si.License)) {
						showLicense = true;
						break;
					}
				}
			}
			if (!showLicense)
				Log.Debug ("No software item needs its license to be accepted. Skipping the licenses page.");
			e.NewPage = showLicense ? "LicensePage" : "ProgressPage";
		}

		private void InstallInfoPage_WizardBack(object sender, WizardPageEventArgs e)
		{
			// Going back asks TasksManager to run component detection again before the earlier
			// page is shown.
			TasksManager.Instance.DetectComponents ();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.FlowLayoutPanel ComponentItemsPanel;

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallInfoPage));
			this.ComponentItemsPanel = new System.Windows.Forms.FlowLayoutPanel();
			this.SuspendLayout();
			// 
			// Banner
			// 
			resources.ApplyResources(this.Banner, "Banner");
			this.Banner.Subtitle = "It appears there are a few things that need to be downloaded and installed.";
			this.Banner.Title = "Requirements";
			// 
			// ComponentItemsPanel
			// 
			resources.ApplyResources(this.ComponentItemsPanel, "ComponentItemsPanel");
			this.ComponentItemsPanel.BackColor = System.Drawing.SystemColors.Window;
			this.ComponentItemsPanel.Name = "ComponentItemsPanel";
			// 
			// InstallInfoPage
			// 
			this.Controls.Add(this.ComponentItemsPanel);
			this.Name = "InstallInfoPage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.InstallInfoPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.InstallInfoPage_WizardNext);
			this.WizardBack += new Wizard.UI.WizardPageEventHandler(this.InstallInfoPage_WizardBack);
			this.Controls.SetChildIndex(this.ComponentItemsPanel, 0);
			this.Controls.SetChildIndex(this.Banner, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
