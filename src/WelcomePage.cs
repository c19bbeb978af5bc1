/*
 * An exterior wizard page whose welcome text comes from resources, with its product placeholder
 * filled in once at construction. Each time the page becomes active it offers only Next.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;

namespace WindowsInstaller
{
	/// <summary>
	/// First page of the wizard. Next goes on to the agreement.
	/// </summary>
	public class WelcomePage : ExternalWizardPage
	{
		private System.ComponentModel.IContainer components;

		public WelcomePage ()
		{
			InitializeComponent ();

			// Platform.ProductName must be set before the page is built, because later changes do
			// not reach the text. Example: "Welcome to @PRODUCT_NAME@" with ProductName "Demo"
			// becomes "Welcome to Demo". A null name simply removes the placeholder.
			WelcomeText.Text = WelcomeText.Text.Replace ("@PRODUCT_NAME@", Platform.ProductName);
		}

		/// <summary>
		/// Buttons are set again on each activation, so coming back to this page leaves Next alone,
		/// with no Back.
		/// </summary>
		void WelcomePage_SetActive (object sender, CancelEventArgs e)
		{
			SetWizardButtons (WizardButtons.Next);
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose ();
			base.Dispose (disposing);
		}

		/// <summary>
		/// The sidebar image and the text's placement and content come from the project's
		/// resources.
		/// </summary>
		void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WelcomePage));
			this.WelcomeText = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// Sidebar
			// 
			this.Sidebar.BackgroundImage = global::WindowsInstaller.Properties.Resources.Welcome;
			// 
			// WelcomeText
			// 
			resources.ApplyResources(this.WelcomeText, "WelcomeText");
			this.WelcomeText.Name = "WelcomeText";
			// 
			// WelcomePage
			// 
			this.Caption = "Welcome";
			this.Controls.Add(this.WelcomeText);
			this.Name = "WelcomePage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.WelcomePage_SetActive);
			this.ResumeLayout(false);
		}
		private System.Windows.Forms.Label WelcomeText;
	}
}
