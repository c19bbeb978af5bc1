/*
 * Shows a read-only rich text agreement from resources, with a check box that gates progress. One
 * method computes the buttons from the box's state. It runs on every click and on every
 * activation, so the buttons match the box even when the user returns with it already checked.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;

namespace WindowsInstaller
{
	/// <summary>
	/// Shows the installer's own agreement from the page's resources. Next is offered only while
	/// the agreement box is checked.
	/// </summary>
	public class XamarinEulaPage : InstallerInternalWizardPage
	{
		private System.ComponentModel.IContainer components = null;

		public XamarinEulaPage ()
			: base ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Back is always offered and Next is added only while the box is checked. Example: checked
		/// gives Back plus Next, unchecked gives Back alone, so unchecking takes Next away again.
		/// </summary>
		private void AgreeCheckBox_Click (object sender, EventArgs e)
		{
			var buttons = WizardButtons.Back;

			// CheckBox toggles Checked before it raises Click, so this reads the new state.
			if (AgreeCheckBox.Checked)
				buttons |= WizardButtons.Next;

			SetWizardButtons (buttons);
		}

		private void XamarinEulaPage_SetActive (object sender, CancelEventArgs e)
		{
			// Reuses the click handler, passing the CancelEventArgs as plain EventArgs. The
			// handler ignores both arguments.
			AgreeCheckBox_Click (sender, e);
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose ();
			base.Dispose (disposing);
		}

		private System.Windows.Forms.RichTextBox LicenseText;
		private System.Windows.Forms.CheckBox AgreeCheckBox;

		/// <summary>
		/// The text, bounds and strings come from resources. The three SetChildIndex calls leave
		/// Banner at the front, then LicenseText, then AgreeCheckBox.
		/// </summary>
		private void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XamarinEulaPage));
			this.LicenseText = new System.Windows.Forms.RichTextBox();
			this.AgreeCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// Banner
			// 
			this.Banner.Subtitle = "Review and accept the installer agreement";
			this.Banner.Title = "Agreement";
			// 
			// LicenseText
			// 
			this.LicenseText.BackColor = System.Drawing.SystemColors.Window;
			this.LicenseText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(this.LicenseText, "LicenseText");
			this.LicenseText.Name = "LicenseText";
			// Read-only, so the agreement can be scrolled and selected but not edited.
			this.LicenseText.ReadOnly = true;
			// 
			// AgreeCheckBox
			// 
			resources.ApplyResources(this.AgreeCheckBox, "AgreeCheckBox");
			this.AgreeCheckBox.Name = "AgreeCheckBox";
			this.AgreeCheckBox.UseVisualStyleBackColor = true;
			this.AgreeCheckBox.Click += new System.EventHandler(this.AgreeCheckBox_Click);
			// 
			// XamarinEulaPage
			// 
			this.Controls.Add(this.LicenseText);
			this.Controls.Add(this.AgreeCheckBox);
			this.Name = "XamarinEulaPage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.XamarinEulaPage_SetActive);
			this.Controls.SetChildIndex(this.AgreeCheckBox, 0);
			this.Controls.SetChildIndex(this.LicenseText, 0);
			this.Controls.SetChildIndex(this.Banner, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
