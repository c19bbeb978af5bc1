/*
 * Final page of the installer wizard. The constructor puts the product name and the detected IDE
 * name into two resource texts. Each time the page becomes active, it reads the shared
 * InstallationState and shows one of three messages: errors occurred, nothing needed installing,
 * or installation finished. When no failure was recorded, activation also logs success and opens
 * the welcome page. Launching an IDE goes through RunIDE, which shows a notice, starts the process
 * and logs any launch error instead of rethrowing it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Wizard.UI;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;

namespace WindowsInstaller
{
	public class CompletedPage : ExternalWizardPage
	{
		/// <summary>
		/// Display names: GetAvailableIDEName returns one of these four, and the constructor
		/// compares against XamarinStudioName to decide whether to add " in &lt;IDE&gt;".
		/// </summary>
		const string VS2012Name = "Visual Studio 2012";
		const string VS2013Name = "Visual Studio 2013";
		const string VS2015Name = "Visual Studio 2015";
		const string XamarinStudioName = "Xamarin Studio";

		private System.ComponentModel.IContainer components;
		
		public CompletedPage ()
		{
			InitializeComponent();
			
			string availableIDE = GetAvailableIDEName ();
			string product = Platform.ProductName;
			// For a product name P with Visual Studio 2015 present, producttext becomes "P in
			// Visual Studio 2015". With no Visual Studio found it is just P.
			string producttext = availableIDE == XamarinStudioName ? product : string.Format ("{0} in {1}", product, availableIDE);

			// Replace only does something while the label still holds the placeholder text applied
			// from resources in InitializeComponent.
			HaveEverythingAlready.Text = HaveEverythingAlready.Text.Replace ("@PRODUCT_NAME@", producttext);
			YouAreNowReady.Text = YouAreNowReady.Text.Replace ("@IDE@", availableIDE);
		}

		/// <summary>
		/// Runs on every activation. Finish is the only wizard button left, and Back and Cancel are
		/// hidden.
		/// </summary>
		void CompletedPage_SetActive (object sender, CancelEventArgs e)
		{
			this.SetWizardButtons(WizardButtons.Finish);
			
			var wizard = this.GetWizard();
			if (wizard != null) {
				wizard.BackButton.Hide();
				wizard.CancelButton.Hide();
			}
			
			string monoDevelopPath = InstallationState.Instance.MonoDevelopPath;
			
			// Hides the launch button up front when no IDE path is recorded or the file is
			// missing. The success branch below checks the file again.
			if (string.IsNullOrEmpty (monoDevelopPath) || !File.Exists (monoDevelopPath))
				this.LaunchMonoDevelop.Hide ();
			
			var instance = InstallationState.Instance;

			// Exactly one message label ends up visible. Failure is checked before the count, so a
			// failed run with zero installations still shows the error label.
			if (instance.Failure) {
				this.HaveEverythingAlready.Hide ();
				this.YouAreNowReady.Hide ();
				this.LaunchMonoDevelop.Hide ();
				this.ErrorsOccuredLabel.Show ();
			} else if (instance.NumberOfInstallations <= 0) {
				this.HaveEverythingAlready.Show ();
				this.YouAreNowReady.Hide ();
				this.LaunchMonoDevelop.Hide ();
				this.ErrorsOccuredLabel.Hide ();
			} else {
				this.HaveEverythingAlready.Hide ();
				this.YouAreNowReady.Show ();
				this.LaunchMonoDevelop.Visible = File.Exists (monoDevelopPath);
				this.ErrorsOccuredLabel.Hide ();
			}

			// Happens on every activation without a failure, including when nothing was installed.
			if (!instance.Failure) {
				Utilities.LogStatus (InstallationStatus.Success, InstallationFailureCause.None, null, true);
				instance.OpenWelcomePage ();
			}
		}

		/// <summary>
		/// Starts the newest detected Visual Studio (2015, then 2013, then 2012) through RunIDE,
		/// and does nothing when none is present.
		/// </summary>
		void StartVisualStudio ()
		{
			string devenv;
			string version;
			if (VisualStudioDetector.VS2015.IsPresent) {
				devenv = VisualStudioDetector.VS2015.DevenvPath;
				version = VisualStudioDetector.VS2015.Version;
			} else if (VisualStudioDetector.VS2013.IsPresent) {
				devenv = VisualStudioDetector.VS2013.DevenvPath;
				version = VisualStudioDetector.VS2013.Version;
			} else if (VisualStudioDetector.VS2012.IsPresent) {
				devenv = VisualStudioDetector.VS2012.DevenvPath;
				version = VisualStudioDetector.VS2012.Version;
			} else
				return;
			
			RunIDE ("VisualStudio " + version, devenv);
		}

		/// <summary>
		/// Uses the same newest-first order as StartVisualStudio. Xamarin Studio is the fallback
		/// name when no Visual Studio is detected.
		/// </summary>
		string GetAvailableIDEName ()
		{
			if (VisualStudioDetector.VS2015.IsPresent)
				return VS2015Name;
			if (VisualStudioDetector.VS2013.IsPresent)
				return VS2013Name;
			if (VisualStudioDetector.VS2012.IsPresent)
				return VS2012Name;
			
			return XamarinStudioName;
		}

		/// <summary>
		/// Checks the path again at click time and only logs if it is empty or the file is gone.
		/// The button is disabled during RunIDE and re-enabled afterward whatever the outcome,
		/// because RunIDE never rethrows.
		/// </summary>
		void LaunchMonoDevelop_Click (object sender, EventArgs e)
		{
			string mdpath = InstallationState.Instance.MonoDevelopPath;

			if (string.IsNullOrEmpty (mdpath) || !File.Exists (mdpath)) {
				Log.Error ("Cannot launch MonoDevelop. Path: '{0}'", mdpath);
				return;
			}
			
			LaunchMonoDevelop.Enabled = false;
			RunIDE ("MonoDevelop", mdpath);
			LaunchMonoDevelop.Enabled = true;
		}

		/// <summary>
		/// Shows the wait cursor and a notice with name put in place of the [IDE] placeholder, then
		/// starts the program at path. A process that has already exited is only logged. Win32
		/// errors are logged with their native code and other exceptions with their details, and
		/// none propagate. The finally block restores the default cursor on every path, including
		/// the early returns.
		/// </summary>
		void RunIDE (string name, string path)
		{
			try {
				Cursor = Cursors.WaitCursor;
				LaunchingNotice.Text = LaunchingNotice.Text.Replace ("[IDE]", name);
				LaunchingNotice.Visible = false; // Trigger relayout
				LaunchingNotice.Show ();

				var process = System.Diagnostics.Process.Start (path);
				if (process != null && process.HasExited)
					Log.Info ("{0} has exited immediately after starting. Exit code: {1}", name, process.ExitCode);
			} catch (System.ComponentModel.Win32Exception ex) {
				Log.Exception ("Failed to launch {0} ({1}). Win32 error code: {2}", ex, name, path, ex.NativeErrorCode);
				return;
			} catch (Exception ex) {
				Log.Exception ("Failed to launch {0} ({1}). Exception was thrown.", ex, name, path);
				return;
			} finally {
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Only a left-button click opens the installation log.
		/// </summary>
		void ViewLog_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (e.Button != System.Windows.Forms.MouseButtons.Left)
				return;

			Utilities.OpenInstallationLog ();
		}
		
		protected override void Dispose( bool disposing )
		{
			if ( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		/// <summary>
		/// Creates the controls and applies their layout and text from resources. Each
		/// SetChildIndex call moves a control to index 0, so LaunchingNotice, set last, ends up
		/// frontmost.
		/// </summary>
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompletedPage));
			this.label1 = new System.Windows.Forms.Label();
			this.HaveEverythingAlready = new System.Windows.Forms.Label();
			this.YouAreNowReady = new System.Windows.Forms.Label();
			this.LaunchMonoDevelop = new System.Windows.Forms.Button();
			this.ViewLog = new System.Windows.Forms.LinkLabel();
			this.ErrorsOccuredLabel = new System.Windows.Forms.Label();
			this.LaunchingNotice = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// Sidebar
			// 
			this.Sidebar.BackgroundImage = global::WindowsInstaller.Properties.Resources.Welcome;
			resources.ApplyResources(this.Sidebar, "Sidebar");
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// HaveEverythingAlready
			// 
			resources.ApplyResources(this.HaveEverythingAlready, "HaveEverythingAlready");
			this.HaveEverythingAlready.Name = "HaveEverythingAlready";
			// 
			// YouAreNowReady
			// 
			resources.ApplyResources(this.YouAreNowReady, "YouAreNowReady");
			this.YouAreNowReady.Name = "YouAreNowReady";
			// 
			// LaunchMonoDevelop
			// 
			resources.ApplyResources(this.LaunchMonoDevelop, "LaunchMonoDevelop");
			this.LaunchMonoDevelop.Image = global::WindowsInstaller.Properties.Resources.XamarinStudio48;
			this.LaunchMonoDevelop.Name = "LaunchMonoDevelop";
			this.LaunchMonoDevelop.UseVisualStyleBackColor = true;
			this.LaunchMonoDevelop.Click += new System.EventHandler(this.LaunchMonoDevelop_Click);
			// 
			// ViewLog
			// 
			this.ViewLog.ActiveLinkColor = System.Drawing.SystemColors.ControlDarkDark;
			resources.ApplyResources(this.ViewLog, "ViewLog");
			this.ViewLog.DisabledLinkColor = System.Drawing.SystemColors.ControlDark;
			this.ViewLog.LinkColor = System.Drawing.SystemColors.ControlDark;
			this.ViewLog.Name = "ViewLog";
			this.ViewLog.TabStop = true;
			this.ViewLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ViewLog_LinkClicked);
			// 
			// ErrorsOccuredLabel
			// 
			resources.ApplyResources(this.ErrorsOccuredLabel, "ErrorsOccuredLabel");
			this.ErrorsOccuredLabel.Name = "ErrorsOccuredLabel";
			// 
			// LaunchingNotice
			// 
			resources.ApplyResources(this.LaunchingNotice, "LaunchingNotice");
			this.LaunchingNotice.Name = "LaunchingNotice";
			// 
			// CompletedPage
			// 
			this.Caption = "Installation complete";
			this.Controls.Add(this.LaunchingNotice);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.HaveEverythingAlready);
			this.Controls.Add(this.ViewLog);
			this.Controls.Add(this.LaunchMonoDevelop);
			this.Controls.Add(this.YouAreNowReady);
			this.Controls.Add(this.ErrorsOccuredLabel);
			this.Name = "CompletedPage";
			resources.ApplyResources(this, "$this");
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.CompletedPage_SetActive);
			this.Controls.SetChildIndex(this.ErrorsOccuredLabel, 0);
			this.Controls.SetChildIndex(this.YouAreNowReady, 0);
			this.Controls.SetChildIndex(this.LaunchMonoDevelop, 0);
			this.Controls.SetChildIndex(this.ViewLog, 0);
			this.Controls.SetChildIndex(this.HaveEverythingAlready, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.Sidebar, 0);
			this.Controls.SetChildIndex(this.LaunchingNotice, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		/// <summary>
		/// Controls whose visibility CompletedPage_SetActive and RunIDE switch.
		/// </summary>
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label HaveEverythingAlready;
		private System.Windows.Forms.Label YouAreNowReady;
		private System.Windows.Forms.Button LaunchMonoDevelop;
		private System.Windows.Forms.LinkLabel ViewLog;
		private System.Windows.Forms.Label ErrorsOccuredLabel;
		private System.Windows.Forms.Label LaunchingNotice;
	}
}
