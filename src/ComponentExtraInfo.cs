/*
 * Small fixed-border tool window that shows a banner subtitle and read-only detail text, with a
 * Close button. The two-argument constructor first runs the control setup, then overwrites the
 * placeholder subtitle and the detail text. A null argument is treated as an empty string.
 */
using System;
using System.Windows.Forms;

namespace WindowsInstaller
{
	public class ComponentExtraInfo : Form
	{
		private System.ComponentModel.IContainer components;

		public ComponentExtraInfo ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// A null subtitle or detail becomes empty, so the banner and text box never receive null.
		/// </summary>
		public ComponentExtraInfo (string subtitle, string detail)
			: this ()
		{
			if (subtitle == null)
				subtitle = String.Empty;
			if (detail == null)
				detail = String.Empty;

			Banner.Subtitle = subtitle;
			Details.Text = detail;
		}

		/// <summary>
		/// The button field named Close hides Form.Close, so the form's own Close is called through
		/// base.
		/// </summary>
		private void Close_Click (object sender, EventArgs e)
		{
			base.Close ();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComponentExtraInfo));
			this.Banner = new Wizard.UI.WizardBanner();
			this.etchedLine1 = new Wizard.Controls.EtchedLine();
			this.Close = new System.Windows.Forms.Button();
			this.Details = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// Banner
			// 
			this.Banner.BackColor = System.Drawing.SystemColors.Window;
			resources.ApplyResources(this.Banner, "Banner");
			this.Banner.Name = "Banner";
			// Placeholder text that the two-argument constructor replaces. The parameterless
			// constructor keeps it.
			this.Banner.Subtitle = "More info here";
			this.Banner.Title = "Component Information";
			// 
			// etchedLine1
			// 
			this.etchedLine1.Edge = Wizard.Controls.EtchEdge.Top;
			resources.ApplyResources(this.etchedLine1, "etchedLine1");
			this.etchedLine1.Name = "etchedLine1";
			// 
			// Close
			// 
			resources.ApplyResources(this.Close, "Close");
			this.Close.Name = "Close";
			this.Close.UseVisualStyleBackColor = true;
			this.Close.Click += new System.EventHandler(this.Close_Click);
			// 
			// Details
			// 
			this.Details.BackColor = System.Drawing.SystemColors.Window;
			this.Details.Cursor = System.Windows.Forms.Cursors.Default;
			resources.ApplyResources(this.Details, "Details");
			this.Details.Name = "Details";
			// The text can be read and scrolled but not edited. With ShortcutsEnabled off, the
			// box's shortcut keys and context menu are also turned off.
			this.Details.ReadOnly = true;
			this.Details.ShortcutsEnabled = false;
			// 
			// ComponentExtraInfo
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.Details);
			this.Controls.Add(this.Close);
			this.Controls.Add(this.etchedLine1);
			this.Controls.Add(this.Banner);
			// The fixed tool-window border means the user cannot resize the window.
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "ComponentExtraInfo";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		private Wizard.UI.WizardBanner Banner;
		private Wizard.Controls.EtchedLine etchedLine1;
		private System.Windows.Forms.Button Close;
		private System.Windows.Forms.TextBox Details;
	}
}
