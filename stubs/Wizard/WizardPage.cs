/*
 * Stand-in for the outside wizard framework (Wizard.UI): the page types the installer's pages
 * derive from, the banner across the top of internal pages and the event arguments of Next and
 * Back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
	public class WizardPageEventArgs : CancelEventArgs
	{
		public string NewPage { get; set; }
	}

	public delegate void WizardPageEventHandler (object sender, WizardPageEventArgs e);

	public class WizardPage : UserControl
	{
		public event CancelEventHandler SetActive;
		public event WizardPageEventHandler WizardNext;
		public event WizardPageEventHandler WizardBack;

		public WizardPage ()
		{
			Size = new Size (660, 476);
		}

		public WizardSheet GetWizard ()
		{
			return FindForm () as WizardSheet;
		}

		public void SetWizardButtons (WizardButtons buttons)
		{
			GetWizard ()?.SetWizardButtons (buttons);
		}

		public void PressButton (WizardButtons button)
		{
			GetWizard ()?.PressButton (button);
		}

		internal void RaiseSetActive (CancelEventArgs e)
		{
			SetActive?.Invoke (this, e);
		}

		internal void RaiseWizardNext (WizardPageEventArgs e)
		{
			WizardNext?.Invoke (this, e);
		}

		internal void RaiseWizardBack (WizardPageEventArgs e)
		{
			WizardBack?.Invoke (this, e);
		}
	}

	public class WizardBanner : UserControl
	{
		readonly Label title = new Label { Location = new Point (12, 10), AutoSize = true, Font = new Font (SystemFonts.DefaultFont, FontStyle.Bold) };
		readonly Label subtitle = new Label { Location = new Point (24, 32), Size = new Size (620, 32) };

		public WizardBanner ()
		{
			BackColor = SystemColors.Window;
			Size = new Size (660, 72);
			Controls.Add (title);
			Controls.Add (subtitle);
			Controls.Add (new Wizard.Controls.EtchedLine { Dock = DockStyle.Bottom, Height = 2 });
		}

		public string Title {
			get { return title.Text; }
			set { title.Text = value; }
		}

		public string Subtitle {
			get { return subtitle.Text; }
			set { subtitle.Text = value; }
		}
	}

	public class InternalWizardPage : WizardPage
	{
		public WizardBanner Banner;
		public LinkLabel MoreErrorInfoLink;
		readonly Label errorMessage = new Label { Dock = DockStyle.Bottom, Height = 20, ForeColor = Color.Red, Visible = false };

		public InternalWizardPage ()
		{
			Banner = new WizardBanner { Name = "Banner", Dock = DockStyle.Top };
			MoreErrorInfoLink = new LinkLabel { Dock = DockStyle.Bottom, Height = 20, Text = "More information", Visible = false };
			Controls.Add (Banner);
			Controls.Add (errorMessage);
			Controls.Add (MoreErrorInfoLink);
		}

		public void ShowErrorMessage (string message)
		{
			errorMessage.Text = message;
			errorMessage.Show ();
		}

		public void HideErrorMessage ()
		{
			errorMessage.Hide ();
		}
	}

	public class ExternalWizardPage : WizardPage
	{
		public Panel Sidebar;
		readonly Label caption = new Label { Location = new Point (176, 16), Size = new Size (470, 32), Font = new Font (SystemFonts.DefaultFont.FontFamily, 12F, FontStyle.Bold) };

		public ExternalWizardPage ()
		{
			BackColor = SystemColors.Window;
			Sidebar = new Panel { Name = "Sidebar", Dock = DockStyle.Left, Width = 164, BackgroundImageLayout = ImageLayout.Stretch };
			Controls.Add (Sidebar);
			Controls.Add (caption);
		}

		public string Caption {
			get { return caption.Text; }
			set { caption.Text = value; }
		}
	}
}
