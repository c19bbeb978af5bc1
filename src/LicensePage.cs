/*
 * Shows one license per activation: the first license item whose license has not been shown yet,
 * as RTF or plain text. Next stays disabled until the agree box is ticked. Ticking marks the item
 * as shown and accepted. Next reopens this page while any license is still unshown, and moves to
 * ProgressPage otherwise.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Wizard.UI;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	public class LicensePage : InstallerInternalWizardPage
	{
		ISoftwareItem currentLicenseItem;

		public LicensePage()
			: base()
		{
			InitializeComponent();
		}

		private void AgreeCheckBox_Click(object sender, EventArgs e)
		{
			var buttons = WizardButtons.Back;

			// Back is always enabled; Next is enabled only while the box is ticked.
			if (AgreeCheckBox.Checked) {
				buttons |= WizardButtons.Next;
			}

			SetWizardButtons(buttons);

			// Unticking sets both LicenseAccepted and LicenseShown back to false, so the item
			// counts as unshown and is offered again.
			if (currentLicenseItem != null)
				currentLicenseItem.LicenseAccepted = currentLicenseItem.LicenseShown = AgreeCheckBox.Checked;
		}

		private void LicensePage_SetActive(object sender, CancelEventArgs e)
		{
			currentLicenseItem = null;
			// The checkbox is reset on each activation, and Next stays off until the user ticks it
			// again.
			AgreeCheckBox.Checked = false;

			var licences = InstallationState.Instance.LicenseItems;
			if (licences == null) {
				LicenseText.Text = resources.WindowsInstaller_LicensePage.PageShouldNotBeShown;
				return;
			}

			string title = null;
			foreach (var si in licences) {
				if (si != null && !si.LicenseShown) {
					title = si.Name;
					currentLicenseItem = si;
					// Acceptance is reset until the user ticks the box for this item.
					si.LicenseAccepted = false;
					if (si.LicenseIsRtf) {
						LicenseText.Rtf = si.License;
					} else {
						LicenseText.Text = si.License;
					}
					break;
				}
			}

			if (String.IsNullOrEmpty (title)) {
				LicenseText.Text = resources.WindowsInstaller_LicensePage.NoLicenseFound;
				return;
			}
	
			Banner.Subtitle = String.Format (resources.WindowsInstaller_LicensePage.PageSubtitle, title);
			SetWizardButtons (WizardButtons.Back);
		}

		private void LicensePage_WizardNext (object sender, WizardPageEventArgs e)
		{
			bool showLicense = true;
			var licenses = InstallationState.Instance.LicenseItems;
			// The page re-targets itself while unshown items remain. For example, with two
			// licenses and the first accepted, the count is 1, so LicensePage shows the second. A
			// null or empty list leaves showLicense true, and SetActive then shows its fallback
			// text.
			if (licenses != null && licenses.Count > 0) {
				showLicense = licenses.Count (si => si != null && !si.LicenseShown) > 0;
			}

			e.NewPage = showLicense ? "LicensePage" : "ProgressPage";
		}

		void LicenseText_LinkClicked (object sender, LinkClickedEventArgs e)
		{
			// A clicked link is opened by passing its text to Process.Start; empty link text is
			// ignored.
			if (!String.IsNullOrEmpty (e.LinkText))
				Process.Start (e.LinkText);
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
		private System.Windows.Forms.RichTextBox LicenseText;
		private System.Windows.Forms.CheckBox AgreeCheckBox;

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicensePage));
			this.LicenseText = new System.Windows.Forms.RichTextBox();
			this.AgreeCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// Banner
			// 
			resources.ApplyResources(this.Banner, "Banner");
			this.Banner.Subtitle = "Review and accept XYZ Agreement";
			this.Banner.Title = "Agreements";
			// 
			// LicenseText
			// 
			this.LicenseText.BackColor = System.Drawing.SystemColors.Window;
			this.LicenseText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.LicenseText.Cursor = System.Windows.Forms.Cursors.Default;
			resources.ApplyResources(this.LicenseText, "LicenseText");
			this.LicenseText.Name = "LicenseText";
			this.LicenseText.ReadOnly = true;
			this.LicenseText.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.LicenseText_LinkClicked);
			// 
			// AgreeCheckBox
			// 
			resources.ApplyResources(this.AgreeCheckBox, "AgreeCheckBox");
			this.AgreeCheckBox.Name = "AgreeCheckBox";
			this.AgreeCheckBox.UseVisualStyleBackColor = true;
			this.AgreeCheckBox.Click += new System.EventHandler(this.AgreeCheckBox_Click);
			// 
			// LicensePage
			// 
			this.Controls.Add(this.LicenseText);
			this.Controls.Add(this.AgreeCheckBox);
			this.Name = "LicensePage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.LicensePage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.LicensePage_WizardNext);
			this.Controls.SetChildIndex(this.AgreeCheckBox, 0);
			this.Controls.SetChildIndex(this.LicenseText, 0);
			this.Controls.SetChildIndex(this.Banner, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
