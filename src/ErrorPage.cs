/*
 * Rebuilds the page's read-only text from the shared installation state each time the page becomes
 * active, so errors posted since the last visit show up. The current error context comes first, as
 * its detail and then its exception text. After it comes every posted error, as its summary and
 * exception, and each block ends with a blank line. The context's summary goes to the banner
 * instead of the text box. The buttons follow ReturnToPage, read at activation, and that property
 * is read again when Back or Next is clicked.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Wizard.UI;

using Xamarin.Web.Installer;

namespace WindowsInstaller
{
	/// <summary>
	/// Shows InstallationState's error context (summary, detail and exception) and the posted
	/// errors. Back and Next return to the page named by ErrorContext.ReturnToPage; without one
	/// only Finish is left.
	/// </summary>
	public class ErrorPage : Wizard.UI.InternalWizardPage
	{
		private System.ComponentModel.IContainer components = null;

		public ErrorPage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Read fresh on each access, so activation and the click handler each see the context
		/// current at that moment. It is null when there is no context or the context names no
		/// page.
		/// </summary>
		string ReturnToPage {
			get {
				var context = InstallationState.Instance.ErrorContext;
				return context == null ? null : context.ReturnToPage;
			}
		}

		private void ErrorPage_SetActive (object sender, CancelEventArgs e)
		{
			var state = InstallationState.Instance;
			var context = state.ErrorContext;
			var text = new StringBuilder ();

			// A null context or summary sets an empty subtitle, which clears any subtitle left
			// from an earlier visit.
			Banner.Subtitle = context == null ? String.Empty : context.ErrorSummary ?? String.Empty;
			// Example: detail "Disk full" plus an exception gives "Disk full", a blank line, the
			// exception's ToString (type, message and stack), and another blank line.
			if (context != null && !String.IsNullOrEmpty (context.ErrorDetail))
				text.AppendLine (context.ErrorDetail).AppendLine ();
			if (context != null && context.Exception != null)
				text.AppendLine (context.Exception.ToString ()).AppendLine ();

			// The list's lock is held while reading it, so a writer that takes the same lock
			// cannot change the list mid-loop, which would make foreach throw.
			lock (state.PostedErrors) {
				foreach (var error in state.PostedErrors) {
					// Posted errors contribute only their summary and exception; their detail text
					// is not shown.
					text.AppendLine (error.ErrorSummary);
					if (error.Exception != null)
						text.AppendLine (error.Exception.ToString ());
					text.AppendLine ();
				}
			}
			ErrorDetails.Text = text.ToString ();

			if (ReturnToPage == null) {
				SetWizardButtons (WizardButtons.Finish);
				return;
			}
			SetWizardButtons (WizardButtons.Back | WizardButtons.Next);
			// Shows the Back button as well as enabling it. This step is skipped when GetWizard
			// finds no wizard.
			var wizard = GetWizard ();
			if (wizard != null)
				wizard.BackButton.Show ();
		}

		/// <summary>
		/// Shared by both WizardNext and WizardBack, so either button leads to the same page, read
		/// again at click time.
		/// </summary>
		private void ErrorPage_Return (object sender, WizardPageEventArgs e)
		{
			e.NewPage = ReturnToPage;
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose ();
			base.Dispose (disposing);
		}

		private System.Windows.Forms.TextBox ErrorDetails;

		/// <summary>
		/// The text box's and the page's placement come from resources. The two SetChildIndex calls
		/// end with Banner at index 0, the front of the z-order, above ErrorDetails.
		/// </summary>
		private void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorPage));
			this.ErrorDetails = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// Banner
			// 
			this.Banner.Subtitle = "";
			this.Banner.Title = "An error occurred";
			// 
			// ErrorDetails
			// 
			this.ErrorDetails.BackColor = System.Drawing.SystemColors.Window;
			resources.ApplyResources(this.ErrorDetails, "ErrorDetails");
			this.ErrorDetails.Name = "ErrorDetails";
			this.ErrorDetails.ReadOnly = true;
			// 
			// ErrorPage
			// 
			this.Controls.Add(this.ErrorDetails);
			this.Name = "ErrorPage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.ErrorPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.ErrorPage_Return);
			this.WizardBack += new Wizard.UI.WizardPageEventHandler(this.ErrorPage_Return);
			this.Controls.SetChildIndex(this.ErrorDetails, 0);
			this.Controls.SetChildIndex(this.Banner, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
