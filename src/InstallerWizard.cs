/*
 * Hosts the installer wizard: it registers every page and adds a grayed "Manual installation
 * instructions" entry to the window's system menu once the handle exists. Choosing that entry, or
 * calling ShowManualInstallationWindow, shows a single reused ManualInstallationWindow.
 * ShowErrorPage stores an ErrorContext in InstallationState and switches to ErrorPage. Cancel
 * requests are confirmed once and the answer is cached for the rest of that request. The menu and
 * window work is wrapped in Invoke so it runs on the form's thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Wizard.UI;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;

namespace WindowsInstaller
{
	public class InstallerWizard : WizardSheet
	{
		/// <summary>
		/// These are Win32 menu flags for AppendMenu and EnableMenuItem. MF_STRING and MF_ENABLED
		/// are both zero, so ORing them in changes nothing and only the other flags take effect.
		/// </summary>
		private const int MF_STRING = 0x0;
		private const int MF_ENABLED = 0x0;
		private const int MF_GRAYED = 0x1;
		private const int MF_SEPARATOR = 0x800;

		private const int WM_SYSCOMMAND = 0x112;

		/// <summary>
		/// This is the command id given to the custom system-menu item; WndProc compares
		/// WM_SYSCOMMAND's WParam against it.
		/// </summary>
		private const int SHOW_MANUAL_INSTRUCTIONS_MENU_ID = 1;

		[DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false, SetLastError = true)]
		static extern bool AppendMenu (IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

		[DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false, SetLastError = true)]
		static extern bool EnableMenuItem (IntPtr hMenu, int uIDEnableItem, int uEnable);

		[DllImport ("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false, SetLastError = true)]
		static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

		[DllImport ("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false, SetLastError = true)]
		static extern bool InsertMenu (IntPtr hMenu, int uPosition, int uFlags, int uIDNewItem, string lpNewItem);

		/// <summary>
		/// Passing false to GetSystemMenu returns the window's current system menu without
		/// resetting it. The property calls it again on every read, so it needs a created Handle.
		/// </summary>
		private IntPtr SystemMenu { get { return GetSystemMenu (Handle, false); } }

		/// <summary>
		/// This pair caches a confirmed cancel, so repeated QueryCancel calls within one cancel
		/// request do not show the dialog again. OnQueryCancel clears the flag afterwards.
		/// </summary>
		private bool queryCancelCalled;
		private bool queryCancelResult;
		
		public InstallerWizard ()
		{
			InitializeComponent();

			this.DoubleBuffered = true;

			// Substitutes the platform's product name into the placeholder in the window title.
			this.Text = this.Text.Replace ("@PRODUCT_NAME@", Platform.ProductName);

			// Pages are added in wizard order. Other pages jump between them by Name strings such
			// as "ErrorPage" and "ProgressPage".
			Pages.Add(new WelcomePage());
			Pages.Add(new XamarinEulaPage());
			Pages.Add(new ComponentDetectionPage());
			Pages.Add(new ProductSelectionPage());
			Pages.Add(new InteractionsPage());
			Pages.Add(new InstallInfoPage());
			Pages.Add(new LicensePage());
			Pages.Add(new ProgressPage());
			Pages.Add(new CompletedPage());
			Pages.Add(new NotEnoughDiskSpacePage());
			Pages.Add(new ErrorPage());

			VersionLabel.Hide ();
		}

		/// <summary>
		/// This runs from OnHandleCreated because the system menu needs a window handle. It appends
		/// a separator and then the item, which starts grayed out until
		/// EnableManualInstructionsMenu enables it.
		/// </summary>
		private void InitializeSystemMenu ()
		{
			Invoke ((Action)(() => {
				var systemMenu = SystemMenu;
				AppendMenu (systemMenu, MF_SEPARATOR, 0, String.Empty);
				AppendMenu (systemMenu, MF_STRING | MF_GRAYED, SHOW_MANUAL_INSTRUCTIONS_MENU_ID, "&Manual installation instructions");
			}));
		}

		public void EnableManualInstructionsMenu ()
		{
			Invoke ((Action)(() => {
				EnableMenuItem (SystemMenu, SHOW_MANUAL_INSTRUCTIONS_MENU_ID, MF_ENABLED);
			}));
		}

		private ManualInstallationWindow manualInstallationWindow;

		/// <summary>
		/// An existing window is reused. Calling Refresh on one that was already disposed throws
		/// ObjectDisposedException, which clears the field so a new window is made. The window is
		/// shown only if it is not already visible.
		/// </summary>
		public void ShowManualInstallationWindow (bool error)
		{
			Invoke ((Action) delegate {
				try {
					if (manualInstallationWindow != null) {
						manualInstallationWindow.Refresh();
					}
				} catch (ObjectDisposedException) {
					manualInstallationWindow = null;
				}
				
				if (manualInstallationWindow == null) {
					manualInstallationWindow = new ManualInstallationWindow (error);
					manualInstallationWindow.FormClosed += manualInstallationWindow_FormClosed;
				}
				
				if (!manualInstallationWindow.Visible) {
					manualInstallationWindow.Show ();
				}
			});
		}

		/// <summary>
		/// Clearing the field on close makes the next ShowManualInstallationWindow call create a
		/// fresh window.
		/// </summary>
		void manualInstallationWindow_FormClosed (object sender, FormClosedEventArgs e)
		{
			Invoke((Action) delegate {
				manualInstallationWindow = null;
			});
		}

		protected override void WndProc (ref Message m)
		{
			// Base processing runs first; afterwards only WM_SYSCOMMAND carrying the custom item
			// id opens the manual-instructions window.
			base.WndProc (ref m);

			if (m.Msg != WM_SYSCOMMAND) { return; }
			if ((int)m.WParam != SHOW_MANUAL_INSTRUCTIONS_MENU_ID) { return; }

			ShowManualInstallationWindow (false);
		}

		protected override void OnHandleCreated (EventArgs e)
		{
			base.OnHandleCreated (e);

			InitializeSystemMenu ();
		}

		#region Displaying an Error to the User

		/// <summary>
		/// Displays a generic error message to the user. The preferred method to give the user
		/// the error is use that screen.
		/// </summary>
		public void ShowErrorPage(Exception ex, string title)
		{
			// ReturnToPage holds the active page's Name, or null if no page is active.
			WizardPage currentPage = GetActivePage ();

			InstallationState.Instance.ErrorContext = new ErrorContext {
				ErrorSummary = title,
				Exception = ex,
				ReturnToPage = currentPage == null ? null : currentPage.Name
			};

			SetActivePage("ErrorPage");
		}
		#endregion

		/// <summary>
		/// On Yes, it records the page name as AbortedPageName (or "unknown"), logs it, reports a
		/// Cancelled status and caches true. On No, it clears the cache and returns false so the
		/// wizard stays open.
		/// </summary>
		protected override bool QueryCancel ()
		{
			if (queryCancelCalled)
				return queryCancelResult;

			var cancelConfirm = MessageBox.Show(
				resources.WindowsInstaller_InstallerWizard.ConfirmCancelText,
				resources.WindowsInstaller_InstallerWizard.ConfirmCancelTitle,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Hand);
			
			if (cancelConfirm == DialogResult.Yes)
			{
				var wp = GetActivePage();
				InstallationState.Instance.AbortedPageName = wp == null? "unknown" : wp.Name;
				Log.Info("User cancelled the installation while on page: {0}", wp == null ? "<no active page>" : wp.Name);
				queryCancelResult = true;
				queryCancelCalled = true;
				Utilities.LogStatus(InstallationStatus.Cancelled, InstallationFailureCause.NoError);
				return true;
			}

			queryCancelResult = false;
			queryCancelCalled = false;
			return false;
		}
	
		protected override void OnQueryCancel (System.ComponentModel.CancelEventArgs e)
		{
			if (!QueryCancel ())
				e.Cancel = true;
			else
				e.Cancel = false;	
			// The flag is reset after every request so that the next cancel request asks the user
			// again.
			queryCancelCalled = false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		 
		private System.ComponentModel.IContainer components = null;
		
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallerWizard));
			this.SuspendLayout();
			// 
			// VersionLabel
			// 
			resources.ApplyResources(this.VersionLabel, "VersionLabel");
			// 
			// BackButton
			// 
			resources.ApplyResources(this.BackButton, "BackButton");
			// 
			// FinishButton
			// 
			resources.ApplyResources(this.FinishButton, "FinishButton");
			// 
			// CancelButton
			// 
			resources.ApplyResources(this.CancelButton, "CancelButton");
			// 
			// NextButton
			// 
			resources.ApplyResources(this.NextButton, "NextButton");
			// 
			// InstallerWizard
			// 
			resources.ApplyResources(this, "$this");
			this.Name = "InstallerWizard";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
