/*
 * A user control telling the user that Visual Studio must not be running. Its button kills
 * "devenv" processes through Utilities.KillProcess, and the resize handler keeps the note and the
 * button centred horizontally.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	public class KillVSInteraction : UserControl
	{
		#region Implementation
		public KillVSInteraction()
		{
			InitializeComponent();
		}

		void ForceVSQuit_Click (object sender, EventArgs e)
		{
			Utilities.KillProcess ("devenv");
		}

		void KillVSInteraction_Resize (object sender, EventArgs e)
		{
			var width = this.Width;
			// This centres horizontally. For example, a width of 409 and a note width of 325 give
			// Left = 42.
			Note.Left = (width - Note.Width) / 2;
			ForceVSQuit.Left = (width - ForceVSQuit.Width) / 2;
		}
		#endregion

		#region User Interaction Helpers

		// We don't need to store anything per instance of each software item so no need to override GetHashCode to give each a
		// unique value, a type-based one is enough.
		int hash = typeof(KillVSInteraction).Name.GetHashCode ();
		/// <summary>
		/// Every instance returns the same hash, taken from the type name, so all instances hash
		/// alike.
		/// </summary>
		public override int GetHashCode ()
		{
			return hash;
		}
		#endregion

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
		private System.Windows.Forms.Label Note;
		private System.Windows.Forms.Button ForceVSQuit;

		private void InitializeComponent()
		{
			this.Note = new System.Windows.Forms.Label();
			this.ForceVSQuit = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// Note
			// 
			this.Note.AutoSize = true;
			this.Note.Location = new System.Drawing.Point(37, 0);
			this.Note.Name = "Note";
			this.Note.Size = new System.Drawing.Size(325, 39);
			this.Note.TabIndex = 0;
			this.Note.Text = "Visual Studio on your system needs to be modified and and thus it is\r\nrequired that no instance of Visual Studio is running until the\r\ninstallation process is complete.";
			// 
			// ForceVSQuit
			// 
			this.ForceVSQuit.Location = new System.Drawing.Point(123, 53);
			this.ForceVSQuit.Name = "ForceVSQuit";
			this.ForceVSQuit.Size = new System.Drawing.Size(153, 23);
			this.ForceVSQuit.TabIndex = 1;
			this.ForceVSQuit.Text = "Force Visual Studio to quit.";
			this.ForceVSQuit.UseVisualStyleBackColor = true;
			this.ForceVSQuit.Click += new System.EventHandler(this.ForceVSQuit_Click);
			// 
			// KillVSInteraction
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.ForceVSQuit);
			this.Controls.Add(this.Note);
			this.Name = "KillVSInteraction";
			this.Size = new System.Drawing.Size(409, 292);
			this.Resize += new System.EventHandler(this.KillVSInteraction_Resize);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
