/*
 * Stand-in for the outside wizard framework (Wizard.UI), which is not in the project and not
 * served by any registry. WizardSheet is the form that hosts the pages in the order added and
 * moves between them with Back, Next, Finish and Cancel as the pages' own handlers say.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
	[Flags]
	public enum WizardButtons
	{
		None = 0,
		Back = 1,
		Next = 2,
		Finish = 4,
	}

	public class WizardSheet : Form
	{
		public Button BackButton;
		public Button NextButton;
		public Button FinishButton;
		public new Button CancelButton;
		public Label VersionLabel;

		readonly Panel pagePanel;
		readonly Stack<WizardPage> history = new Stack<WizardPage> ();
		WizardPage activePage;
		bool finishing;

		public WizardSheet ()
		{
			pagePanel = new Panel { Location = new Point (0, 0), Size = new Size (660, 476) };
			var line = new Wizard.Controls.EtchedLine { Location = new Point (0, 476), Size = new Size (660, 8) };
			VersionLabel = new Label { Location = new Point (12, 494), AutoSize = true };
			BackButton = NewButton ("< &Back", 333, (s, e) => MoveBack ());
			NextButton = NewButton ("&Next >", 414, (s, e) => MoveNext ());
			FinishButton = NewButton ("&Finish", 495, (s, e) => { finishing = true; Close (); });
			CancelButton = NewButton ("Cancel", 576, (s, e) => Close ());
			ClientSize = new Size (660, 524);
			Controls.AddRange (new Control [] { pagePanel, line, VersionLabel, BackButton, NextButton, FinishButton, CancelButton });
			Pages = new PageCollection (pagePanel);
		}

		Button NewButton (string text, int left, EventHandler click)
		{
			var button = new Button { Text = text, Location = new Point (left, 489), Size = new Size (75, 23) };
			button.Click += click;
			return button;
		}

		public Collection<WizardPage> Pages { get; private set; }

		public WizardPage GetActivePage ()
		{
			return activePage;
		}

		public void SetActivePage (string name)
		{
			foreach (WizardPage page in Pages) {
				if (page.Name == name) {
					if (activePage != null)
						history.Push (activePage);
					Activate (page);
					return;
				}
			}
			throw new ArgumentException ("No wizard page named " + name, "name");
		}

		void Activate (WizardPage page)
		{
			WizardPage old = activePage;
			activePage = page;
			page.Visible = true;
			if (old != null && old != page)
				old.Visible = false;
			SetWizardButtons (WizardButtons.Back | WizardButtons.Next);
			page.RaiseSetActive (new CancelEventArgs ());
		}

		public void SetWizardButtons (WizardButtons buttons)
		{
			BackButton.Enabled = (buttons & WizardButtons.Back) != 0;
			NextButton.Enabled = (buttons & WizardButtons.Next) != 0;
			FinishButton.Enabled = (buttons & WizardButtons.Finish) != 0;
		}

		public void PressButton (WizardButtons button)
		{
			if (button == WizardButtons.Next)
				MoveNext ();
			else if (button == WizardButtons.Back)
				MoveBack ();
			else if (button == WizardButtons.Finish)
				FinishButton.PerformClick ();
		}

		void MoveNext ()
		{
			if (activePage == null)
				return;
			var e = new WizardPageEventArgs ();
			activePage.RaiseWizardNext (e);
			if (e.Cancel)
				return;
			if (e.NewPage != null) {
				SetActivePage (e.NewPage);
				return;
			}
			int index = Pages.IndexOf (activePage);
			if (index + 1 < Pages.Count) {
				history.Push (activePage);
				Activate (Pages [index + 1]);
			}
		}

		void MoveBack ()
		{
			if (activePage == null)
				return;
			var e = new WizardPageEventArgs ();
			activePage.RaiseWizardBack (e);
			if (e.Cancel)
				return;
			if (e.NewPage != null)
				SetActivePage (e.NewPage);
			else if (history.Count > 0)
				Activate (history.Pop ());
		}

		protected override void OnLoad (EventArgs e)
		{
			base.OnLoad (e);
			if (activePage == null && Pages.Count > 0)
				Activate (Pages [0]);
		}

		protected override void OnFormClosing (FormClosingEventArgs e)
		{
			if (!finishing && e.CloseReason == CloseReason.UserClosing)
				OnQueryCancel (e);
			base.OnFormClosing (e);
		}

		protected virtual bool QueryCancel ()
		{
			return true;
		}

		protected virtual void OnQueryCancel (CancelEventArgs e)
		{
			e.Cancel = !QueryCancel ();
		}

		class PageCollection : Collection<WizardPage>
		{
			readonly Control host;

			public PageCollection (Control host)
			{
				this.host = host;
			}

			protected override void InsertItem (int index, WizardPage page)
			{
				base.InsertItem (index, page);
				page.Visible = false;
				page.Dock = DockStyle.Fill;
				host.Controls.Add (page);
			}
		}
	}
}
