/*
 * Walks the user through each visible user interaction in InstallationState, one at a time. Each
 * interaction's UI comes from Platform.GetInteractionUI and is placed in a panel.
 * currentInteraction indexes the filtered list, starting at -1. Next and Back call
 * InteractWithUser with +1 or -1; it returns true to let the wizard leave the page and false to
 * stay on it. Leaving forward queues downloads for the items that need installing and are required
 * or selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using Wizard.UI;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace WindowsInstaller
{
	public class InteractionsPage : InstallerInternalWizardPage
	{
		private List<IUserInteractionState> interactions;
		/// <summary>
		/// -1 means no interaction has been displayed yet.
		/// </summary>
		private int currentInteraction = -1;

		public InteractionsPage()
			: base()
		{
			InitializeComponent();

			interactions = null;
			
			Banner.Title = String.Empty;
			Banner.Subtitle = String.Empty;
		}
		
		private void InteractionsPage_SetActive(object sender, CancelEventArgs e)
		{
			interactions = null;
			currentInteraction = -1;
			
			InstallationState state = InstallationState.Instance;
			// When no interaction is needed, interactions stays null, so InteractWithUser later
			// returns true and the page lets Next through.
			if (!state.UserInteractionNeeded) {
				return;
			}

			interactions = new List<IUserInteractionState>();
			foreach (IUserInteractionState interaction in state.UserInteractions) {
				if (interaction == null || !interaction.IsVisible()) {
					continue;
				}
				
				interactions.Add(interaction);
			}

			// This is called before the count check so that Back is hidden even when the filtered
			// list is empty.
			ToggleNavButtons ();
			if (interactions.Count == 0) {
				return;
			}

			// A missing UI provider is only an error once at least one visible interaction exists.
			if (Platform.GetInteractionUI == null) {
				throw new InvalidOperationException ("Interaction required but no interaction UI provider found");
			}

			// Moves from -1 to the first interaction whose owner qualifies.
			InteractWithUser (1);
		}
		
		private void ActivateInteraction(IUserInteractionState state)
		{
			if (state == null || !state.IsVisible()) {
				return;
			}
			
			InteractionUI ui = Platform.GetInteractionUI (state);
			// Only a UserControl can be hosted; anything else leaves the panel and banner
			// unchanged.
			UserControl control = ui == null || ui.Control == null ? null : ui.Control as UserControl;
			if (control == null) {
				return;
			}

			Banner.Title = ui.Title ?? String.Empty;
			Banner.Subtitle = ui.Subtitle ?? String.Empty;
			
			// The control is sized to the placeholder and replaces whatever control was shown
			// before.
			control.Width = InteractionPlaceholder.Width;
			control.Height = InteractionPlaceholder.Height;
			
			InteractionPlaceholder.Controls.Clear ();
			InteractionPlaceholder.Controls.Add (control);
		}

		private void ToggleNavButtons ()
		{
			var wizard = GetWizard();
			if (wizard == null)
				return;
			
			// Back is shown only past the first index; at index 0 it is hidden.
			var showBackButton = currentInteraction > 0;
			wizard.BackButton.Enabled = showBackButton;
			wizard.BackButton.Visible = showBackButton;
		}

		private void InteractionsPage_WizardBack(object sender, WizardPageEventArgs e)
		{
			if (!InteractWithUser (-1)) {
				e.Cancel = true;
			}
		}

		private void NotifyOwner (IUserInteractionState interaction)
		{
			if (interaction == null || interaction.Owner == null)
				return;

			interaction.Owner.UserInteractionComplete (interaction);
		}
		
		/// <summary>
		/// Stays on the page while the current interaction is incomplete. Otherwise it steps by
		/// direction, skipping invisible interactions and those whose owner does not require
		/// interaction or was not selected, and notifies the owner of each interaction it moves
		/// off. Running past either end returns true. For example, with three interactions at index
		/// 1 and index 2 invisible, Next moves to 2 and then to 3, and returns true.
		/// </summary>
		private bool InteractWithUser (int direction)
		{
			if (interactions == null || interactions.Count == 0 || currentInteraction >= interactions.Count) {
				return true;
			}

			ToggleNavButtons ();
			
			IUserInteractionState interaction = currentInteraction < 0 ? null : interactions [currentInteraction];
			if (interaction != null && !interaction.IsCompleted ())
				return false;
			
			ISoftwareItem si;
			
			do {
				if (currentInteraction < 0) {
					// Going Back from the start (-1) returns true at once, so the wizard may leave
					// the page.
					if (direction < 0)
						return true;
					currentInteraction = 0;
				} else
					currentInteraction += direction;
				
				ToggleNavButtons ();

				if (currentInteraction < 0 || currentInteraction >= interactions.Count) {
					NotifyOwner (interaction);
					return true;
				}
				
				if (interactions [currentInteraction] != interaction) {
					NotifyOwner (interaction);
					interaction = interactions [currentInteraction];
					if (!interaction.IsVisible ())
						continue;
					
					si = interaction.Owner;
					if (si != null && si.UserInteractionRequired && (!si.IsSelectable || si.SelectedForInstallation))
						break;
				}
			} while (true);
			
			// If the interaction it lands on is already complete, its owner is notified right
			// away, but the interaction is still displayed.
			if (interaction.IsCompleted ())
				NotifyOwner (interaction);
			
			InstallationState state = InstallationState.Instance;
			try {
				ActivateInteraction (interaction);
			} catch (Exception ex) {
				// If showing the UI throws, the installation is marked Failed, the error is posted
				// to ErrorService, and true is returned so navigation is not blocked.
				Log.Exception ("Exception during user interaction for software item {0}", ex, si.Name);
				state.Status = InstallationStatus.Failed;
				Utilities.LogStatus (InstallationStatus.Failed);
				ErrorService.Instance.Post (String.Format ("Exception while interacting with user in software item {0}", si.Name), ErrorLocation.Interactive, ex);
				return true;
			}

			return false;
		}
		
		private void InteractionsPage_WizardNext(object sender, WizardPageEventArgs e)
		{
			InstallationState installationState = InstallationState.Instance;
			
			// Next stays on this page until every qualifying interaction is done. Only then are
			// downloads queued, using the same filter as InstallInfoPage, and DownloadsEnqueued
			// prevents queuing twice.
			if (!InteractWithUser (1)) {
				e.Cancel = true;
				return;
			}

			ISoftwareItem si;
			foreach (var kvp in installationState.SoftwareItems) {
				si = kvp.Value;
				if (si != null && si.NeedsInstall && (!si.IsSelectable || si.SelectedForInstallation) && !si.DownloadsEnqueued)
					si.EnqueueDownloads ();
			}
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
		private System.Windows.Forms.Panel InteractionPlaceholder;

		private void InitializeComponent()
		{
			this.InteractionPlaceholder = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// Banner
			// 
			this.Banner.Size = new System.Drawing.Size(517, 72);
			// 
			// InteractionPlaceholder
			// 
			this.InteractionPlaceholder.Location = new System.Drawing.Point(6, 79);
			this.InteractionPlaceholder.Name = "InteractionPlaceholder";
			this.InteractionPlaceholder.Size = new System.Drawing.Size(504, 256);
			this.InteractionPlaceholder.TabIndex = 3;
			// 
			// InteractionsPage
			// 
			this.Controls.Add(this.InteractionPlaceholder);
			this.Name = "InteractionsPage";
			this.Size = new System.Drawing.Size(517, 389);
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.InteractionsPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.InteractionsPage_WizardNext);
			this.WizardBack += new Wizard.UI.WizardPageEventHandler(this.InteractionsPage_WizardBack);
			this.Controls.SetChildIndex(this.Banner, 0);
			this.Controls.SetChildIndex(this.InteractionPlaceholder, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
