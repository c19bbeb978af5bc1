/*
 * Base for the installer's internal wizard pages that shows errors posted to the shared
 * InstallationState. Each instance subscribes to ErrorPosted when it is constructed. On each
 * activation it shows the first posted error's summary with a link to the error page and reduces
 * the wizard to Finish, or hides both when no errors are posted. A post while the page belongs to
 * an InstallerWizard refreshes the display the same way.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;

using Xamarin.Web.Installer;
using Resources = WindowsInstaller.resources.WindowsInstaller_InstallerInternalWizardPage;

namespace WindowsInstaller
{
	public class InstallerInternalWizardPage : Wizard.UI.InternalWizardPage
	{
		private Action showErrors;

		public InstallerInternalWizardPage()
		{
			showErrors = new Action (ShowErrors);
			// The subscription is made per instance, so every constructed page reacts to each
			// post.
			InstallationState.Instance.ErrorPosted += new EventHandler<ErrorServiceErrorPostedEventArgs> (ErrorService_ErrorPosted);
			this.MoreErrorInfoLink.LinkClicked += new LinkLabelLinkClickedEventHandler (MoreErrorInfoLink_LinkClicked);
			InitializeComponent ();
		}
		
		private void MoreErrorInfoLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// ReturnToPage records this page's Name so ErrorPage knows where to go back. Without a
			// wizard the click throws.
			InstallationState.Instance.ErrorContext = new ErrorContext {ReturnToPage = Name, ErrorSummary = Resources.ErrorsSummary};
			var wizard = this.GetWizard ();
			if (wizard != null) {
				wizard.SetActivePage("ErrorPage");
			} else {
				throw new ApplicationException("Missing wizard.");
			}
		}
		
		/// <summary>
		/// Acts only when the page belongs to an InstallerWizard. It then asks for the
		/// manual-installation window and refreshes the error display.
		/// </summary>
		private void ErrorService_ErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
		{
			InstallerWizard wizard = this.GetWizard () as InstallerWizard;
			if (wizard != null) {
				wizard.ShowManualInstallationWindow (true);
				InvokeShowErrors ();
			}
		}

		/// <summary>
		/// Errors can be posted from another thread, so ShowErrors is marshalled onto the page's
		/// thread when needed.
		/// </summary>
		protected void InvokeShowErrors ()
		{
			if (InvokeRequired) {
				Invoke (showErrors);
				return;
			}
			ShowErrors ();
		}
		
		private void ShowErrors ()
		{
			var errors = InstallationState.Instance.PostedErrors;
			if (errors == null || errors.Count == 0) {
				HideErrorMessage ();
				MoreErrorInfoLink.Hide ();
				return;
			}
			// Only the first posted error's summary is shown; the link leads to the rest.
			var error = errors [0];
			ShowErrorMessage (error.ErrorSummary);
			MoreErrorInfoLink.Show ();
			SetWizardButtons (WizardButtons.Finish);
			var wizard = GetWizard ();
			wizard.FinishButton.Show ();
			wizard.CancelButton.Hide ();
			wizard.BackButton.Hide ();
		}

		private void InitializeComponent ()
		{
			this.SuspendLayout ();
			// 
			// InstallerInternalWizardPage
			// 
			this.Name = "InstallerInternalWizardPage";
			this.SetActive += new System.ComponentModel.CancelEventHandler (this.InstallerInternalWizardPage_SetActive);
			this.ResumeLayout (false);
		}

		private void InstallerInternalWizardPage_SetActive (object sender, CancelEventArgs e)
		{
			ShowErrors ();
		}
	}
}
