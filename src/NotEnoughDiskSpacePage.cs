/*
 * Wizard page listing drives whose free space falls short of what the installation needs, holding
 * the user there unless they tick "Continue installation anyway". FillDiskSpace rebuilds the list
 * from Utilities.GetDrivesWithoutEnoughSpace and InstallationState's per-drive requirements, and
 * its result steers both SetActive and WizardNext. The checkbox is mirrored into
 * InstallationState.IgnoreDiskSpace and into the Next button's enabled state. Once the user may
 * move on, the page goes to the page recorded in the error context, or else to the install info
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Wizard.UI;
using Xamarin.Web.Installer;

namespace WindowsInstaller
{
	public class NotEnoughDiskSpacePage : InstallerInternalWizardPage
	{
		IContainer components;
		CheckBox ContinueAnyway;
		Label label1;
		ListView DiskSpace;
		ColumnHeader Disk;
		ColumnHeader RequiredSpace;
		ColumnHeader AvailableSpace;

		public NotEnoughDiskSpacePage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Runs each time the page becomes active; copies the checkbox into the shared state first,
		/// so the two match even when no drive is short.
		/// </summary>
		void NotEnoughDiskSpacePage_SetActive (object sender, CancelEventArgs e)
		{
			InstallationState.Instance.IgnoreDiskSpace = ContinueAnyway.Checked;

			// When no drive is short, the Next button is left as it is; otherwise it follows the box.
			if (!FillDiskSpace ())
				return;

			WizardSheet sheet = GetWizard ();
			if (sheet != null)
				sheet.NextButton.Enabled = ContinueAnyway.Checked;
		}

		/// <summary>
		/// Returns false, with the list left empty, when no drive lacks space; otherwise true, even
		/// if no row was added.
		/// </summary>
		bool FillDiskSpace ()
		{
			DiskSpace.Items.Clear ();

			var requiredDiskSpace = InstallationState.Instance.RequiredDiskSpace;
			var drives = Utilities.GetDrivesWithoutEnoughSpace ();
			if (drives == null || drives.Count == 0)
				return false;

			string availableSpaceUnit, sizeStr;
			decimal amount;
			string required;
			long size;
			foreach (var drive in drives) {
				Utilities.FormatAmount ((UInt64)drive.AvailableFreeSpace, out amount, out availableSpaceUnit);
				sizeStr = FormatSize (amount, availableSpaceUnit);

				// A drive gets a row only when RequiredDiskSpace has an entry under its Name;
				// other short drives are skipped. Columns are name, required space, available
				// space.
				if (requiredDiskSpace.TryGetValue (drive.Name, out size)) {
					// The unit variable is reused for the required amount, since the available
					// text was already built.
					Utilities.FormatAmount ((UInt64)size, out amount, out availableSpaceUnit);
					required = FormatSize (amount, availableSpaceUnit);

					DiskSpace.Items.Add (new ListViewItem (new [] { drive.Name, required, sizeStr }));
				}
			}

			return true;
		}

		/// <summary>
		/// Joins amount and unit with no space, so 1.5 and "GB" give "1.5GB".
		/// </summary>
		string FormatSize (decimal size, string unit)
		{
			return String.Format ("{0}{1}", size, unit);
		}

		/// <summary>
		/// Re-checks the drives, refreshing the list, before letting the user on; a drive that is
		/// still short cancels the step unless the checkbox is ticked.
		/// </summary>
		void NotEnoughDiskSpacePage_WizardNext (Object sender, WizardPageEventArgs e)
		{
			if (!ContinueAnyway.Checked && FillDiskSpace ()) {
				e.Cancel = true;
				return;
			}

			ErrorContext ctx = InstallationState.Instance.ErrorContext;
			// The return target is used only when ReturnToPage is a non-empty string; a missing
			// context or an empty name sends the wizard to "InstallInfoPage".
			string returnTo = ctx?.ReturnToPage;
			if (String.IsNullOrEmpty (returnTo)) {
				e.NewPage = "InstallInfoPage";
				return;
			}

			e.NewPage = returnTo;
		}

		void ContinueAnyway_CheckedChanged (object sender, EventArgs e)
		{
			// Next is enabled exactly while the box is ticked, and the same value goes into
			// IgnoreDiskSpace.
			bool check = ContinueAnyway.Checked;

			WizardSheet sheet = GetWizard ();
			if (sheet != null)
				sheet.NextButton.Enabled = check;

			InstallationState.Instance.IgnoreDiskSpace = check;
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Lays out the fixed page and wires SetActive and WizardNext; the explanatory label's text
		/// comes from the form's resources.
		/// </summary>
		void InitializeComponent ()
		{
			ComponentResourceManager resources = new ComponentResourceManager (typeof (NotEnoughDiskSpacePage));
			this.ContinueAnyway = new CheckBox ();
			this.label1 = new Label ();
			this.DiskSpace = new ListView ();
			this.Disk = new ColumnHeader ();
			this.RequiredSpace = new ColumnHeader ();
			this.AvailableSpace = new ColumnHeader ();
			this.SuspendLayout ();
			// 
			// Banner
			// 
			this.Banner.Size = new Size (660, 72);
			this.Banner.Subtitle = "";
			this.Banner.Title = "Not enough disk space";
			// 
			// ContinueAnyway
			// 
			this.ContinueAnyway.AutoSize = true;
			this.ContinueAnyway.Font = new Font ("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.ContinueAnyway.Location = new Point (9, 226);
			this.ContinueAnyway.Name = "ContinueAnyway";
			this.ContinueAnyway.Size = new Size (194, 20);
			this.ContinueAnyway.TabIndex = 3;
			this.ContinueAnyway.Text = "Continue installation anyway";
			this.ContinueAnyway.UseVisualStyleBackColor = true;
			this.ContinueAnyway.CheckedChanged += new EventHandler (this.ContinueAnyway_CheckedChanged);
			// 
			// label1
			// 
			this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			this.label1.Font = new Font ("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new Point (6, 71);
			this.label1.Name = "label1";
			this.label1.Size = new Size (647, 48);
			this.label1.TabIndex = 4;
			this.label1.Text = resources.GetString ("label1.Text");
			// 
			// DiskSpace
			// 
			this.DiskSpace.Columns.AddRange (new ColumnHeader [] {
				this.Disk,
				this.RequiredSpace,
				this.AvailableSpace});
			this.DiskSpace.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			this.DiskSpace.Location = new Point (9, 123);
			this.DiskSpace.MultiSelect = false;
			this.DiskSpace.Name = "DiskSpace";
			this.DiskSpace.ShowGroups = false;
			this.DiskSpace.Size = new Size (644, 97);
			this.DiskSpace.TabIndex = 5;
			this.DiskSpace.UseCompatibleStateImageBehavior = false;
			this.DiskSpace.View = View.Details;
			// 
			// Disk
			// 
			this.Disk.Text = "Disk path";
			this.Disk.Width = 148;
			// 
			// RequiredSpace
			// 
			this.RequiredSpace.Text = "Required space";
			this.RequiredSpace.Width = 156;
			// 
			// AvailableSpace
			// 
			this.AvailableSpace.Text = "Available space";
			this.AvailableSpace.Width = 190;
			// 
			// NotEnoughDiskSpacePage
			// 
			this.AutoScaleDimensions = new SizeF (6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add (this.DiskSpace);
			this.Controls.Add (this.label1);
			this.Controls.Add (this.ContinueAnyway);
			this.Name = "NotEnoughDiskSpacePage";
			this.Size = new Size (660, 476);
			this.SetActive += new CancelEventHandler (this.NotEnoughDiskSpacePage_SetActive);
			this.WizardNext += new WizardPageEventHandler (this.NotEnoughDiskSpacePage_WizardNext);
			// Each SetChildIndex call moves a control to the front, so the last one, the disk
			// list, ends on top of the z-order.
			this.Controls.SetChildIndex (this.Banner, 0);
			this.Controls.SetChildIndex (this.ContinueAnyway, 0);
			this.Controls.SetChildIndex (this.label1, 0);
			this.Controls.SetChildIndex (this.DiskSpace, 0);
			this.ResumeLayout (false);
			this.PerformLayout ();
		}
	}
}
