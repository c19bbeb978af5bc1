/*
 * Shows manual install instructions for the software still to be installed, rendered as HTML into
 * an embedded browser inside a fixed-size dialog. The constructor renders the documents through
 * InstallationDocsRenderer and loads them with LoadHTML. If rendering fails or yields nothing, it
 * loads a static apology page instead. BrowserNavigating then screens every navigation: only links
 * the renderer recognises are acted on, and of those the "fileopen" and "run" kinds are cancelled
 * and handled locally by OpenInExplorer or RunExecutable. The renderer field is shared state: once
 * it is null, no link counts as known and every navigation proceeds unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	public class ManualInstallationWindow : Form
	{
		/// <summary>
		/// Schemes that a recognised link may keep navigating with, compared without regard to
		/// case; a recognised link with any other scheme is cancelled in BrowserNavigating.
		/// </summary>
		static readonly HashSet<string> downloadableSchemas = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
			"http",
			"https",
			"ftp",
		};

		[DllImport ("wininet.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "InternetSetOption")]
		static extern bool InternetSetOption (int hInternet, int dwOption, string lpBuffer, int dwBufferLength);

		/// <summary>
		/// Created in the constructor, sized to BrowserPanel at that moment and added to it.
		/// </summary>
		WebBrowser browser;
		/// <summary>
		/// Stays null when rendering throws, which makes IsKnownUrl return false for every link.
		/// </summary>
		InstallationDocsRenderer docRenderer;

		IContainer components;
		Label IntroLabel;
		Panel BrowserPanel;
		Button CloseButton;
		Button OpenLogButton;

		public ManualInstallationWindow (bool error)
		{
			InitializeComponent ();

			Log.Debug ("Showing manual installation window because of {0}", error ? "error" : "user action");

			StringBuilder intro = new StringBuilder ();
			// The error flag only adds a leading line to the intro text.
			if (error) {
				intro.AppendLine ("An error has occurred.");
			}
			intro.Append ("Please follow the steps outlined below in order to install the missing software.");
			IntroLabel.Text = intro.ToString ();

			this.browser = new WebBrowser {
				Location = new Point (0, 0),
				Size = new Size (BrowserPanel.Width, BrowserPanel.Height),
				AllowNavigation = true
			};
			this.browser.Navigating += BrowserNavigating;
			this.BrowserPanel.Controls.Add (this.browser);

			string htmlContent = null;
			try {
				docRenderer = new InstallationDocsRenderer ();
				StringWriter sw = new StringWriter ();
				if (InstallationState.Instance.SoftwareItems != null) {
					// Before detection has finished it is not known which items need installing,
					// so every non-null item is rendered; afterwards only items with NeedsInstall
					// set. For example, with detection complete and three items of which one needs
					// installing, one item is rendered.
					bool needAllItems = !InstallationState.Instance.DetectionComplete;
					docRenderer.Render (InstallationState.Instance.SoftwareItems.Values.Where (s => s != null && (needAllItems || s.NeedsInstall)).ToList (), sw, null);
				}
				htmlContent = sw.ToString ();
			} catch (Exception ex) {
				Log.Exception ("Warning: Doc render failed", ex);
				// Clearing the renderer makes every later link unknown, so navigation from the
				// fallback page is never intercepted.
				docRenderer = null;
			}
			// Both a failed render, which leaves htmlContent null, and a render that wrote nothing
			// lead to the fallback page.
			if (!String.IsNullOrEmpty (htmlContent)) {
				LoadHTML (browser, htmlContent);
			} else {
				LoadHTML (browser, String.Format ("\n<html>\n<head><title>Manual installation instructions not available</title></head>\n<body>\n<p>We apologize but manual installation instructions cannot be generated at this point.</p>\n<p>Please contact <strong>Fabrikam Support &lt;{0}&gt;</strong> for help. Thank you!</p>\n</body>\n", "help@installer.example"));
			}
		}

		/// <summary>
		/// Loads about:blank first and pumps the message loop until its document body exists,
		/// because OpenNew and Write need a live document; the call blocks until then.
		/// </summary>
		void LoadHTML (WebBrowser browser, string html)
		{
			if (browser == null) {
				throw new ArgumentNullException ("browser");
			}

			browser.Navigate ("about:blank");
			while (browser.Document == null || browser.Document.Body == null) {
				Application.DoEvents ();
			}
			browser.Document.OpenNew (true).Write (html);
		}

		/// <summary>
		/// Checks run in order: local about and res pages, and links the renderer does not
		/// recognise, pass untouched. Recognised links are matched by a substring of the scheme:
		/// "fileopen" first, then "run", with navigation cancelled and the action done here.
		/// Remaining recognised links proceed only with http, https or ftp.
		/// </summary>
		void BrowserNavigating (object sender, WebBrowserNavigatingEventArgs e)
		{
			if (e.Url.Scheme.Equals ("about") || e.Url.Scheme.Equals ("res")) {
				// Probably local navigation, let it through
				e.Cancel = false;
				return;
			}

			if (!IsKnownUrl (e.Url)) {
				// Unknown URL, let it through
				e.Cancel = false;
				return;
			}

			if (e.Url.Scheme.Contains ("fileopen")) {
				e.Cancel = true;
				OpenInExplorer (e.Url);
				return;
			}

			if (e.Url.Scheme.Contains ("run")) {
				e.Cancel = true;
				RunExecutable (e.Url);
				return;
			}

			// A recognised link with any other scheme is swallowed without action.
			if (!downloadableSchemas.Contains (e.Url.Scheme)) {
				e.Cancel = true;
				return;
			}

			// OK, probably a download link, let it through
			e.Cancel = false;
		}

		bool IsKnownUrl (Uri url)
		{
			return docRenderer != null && docRenderer.IsKnownUrl (url.ToString ());
		}

		/// <summary>
		/// Drops one leading '/' from the URI's local path, so "/C:/Tools/setup.exe" becomes
		/// "C:/Tools/setup.exe"; an empty path is returned as is.
		/// </summary>
		string UrlToLocalPath (Uri url)
		{
			string path = url.LocalPath;
			if (!String.IsNullOrEmpty (path) && path [0] == '/') {
				return path.Substring (1);
			}
			return path;
		}

		void RunExecutable (Uri url)
		{
			string exe = UrlToLocalPath (url);
			if (!String.IsNullOrEmpty (exe) && exe [0] == '/') {
				exe = exe.Substring (1);
			}

			// Logs and gives up when the path names no existing file.
			if (!File.Exists (exe)) {
				Log.Warning ("File {0} doesn't exist or is not executable", exe);
				return;
			}

			// Each query variable becomes one argument, in order; the list stays null when there
			// are none, so RunCommand gets null args rather than an empty array.
			List<string> args = null;
			Utilities.ForEachQueryVariable (url.Query, arg => {
				if (args == null) {
					args = new List<string> ();
				}
				args.Add (arg);
			});

			int exitCode;
			// The exit code is ignored.
			CommonUtilities.RunCommand (exe, out exitCode, quiet: true, args: args?.ToArray ());
		}

		/// <summary>
		/// Opens Explorer on the folder the link names, or on the containing folder when the link
		/// names an existing file or, in file mode, a missing one.
		/// </summary>
		void OpenInExplorer (Uri url)
		{
			string path = UrlToLocalPath (url);
			bool isFile = File.Exists (path);
			bool isDir = !isFile && Directory.Exists (path);
			// Directory mode is the default; a "dir" variable equal to "0" clears it and a "file"
			// variable equal to "1" sets file mode.
			bool shouldBeDir = true;
			bool shouldBeFile = false;

			Utilities.ForEachQueryVariable (url.Query, arg => {
				if (arg.StartsWith ("dir=", StringComparison.Ordinal)) {
					shouldBeDir &= !Utilities.QueryVariableEquals (arg, "0");
				} else if (arg.StartsWith ("file=", StringComparison.Ordinal)) {
					shouldBeFile |= Utilities.QueryVariableEquals (arg, "1");
				}
			});

			// When both modes or neither are set, the link is treated as a directory.
			if ((shouldBeDir && shouldBeFile) || (!shouldBeDir && !shouldBeFile)) {
				shouldBeDir = true;
				shouldBeFile = false;
			}

			string explorerPath;
			int unused;

			// A missing target is created as a directory: its parent in file mode, the path itself
			// otherwise. A failure to create is only logged; the method stops only when
			// GetDeepestExistingDir finds no existing ancestor.
			if (!isFile && !isDir) {
				// If passed a directory that doesn't exist, try creating it
				if (shouldBeFile) {
					explorerPath = Path.GetDirectoryName (path);
				} else {
					explorerPath = path;
				}

				try {
					Directory.CreateDirectory (explorerPath);
				} catch (Exception ex) {
					Log.Exception ("Failed to create directory '{0}'.", ex, explorerPath);
				}

				if (Utilities.GetDeepestExistingDir (explorerPath) == null) {
					Log.Warning ("Unable to reveal {0} in Finder. File or directory does not exist", path);
					return;
				}
			}

			// isFile reflects the file system as it was before any directory was created above; a
			// missing file in file mode is revealed through the parent created for it.
			if (isFile || (!isDir && shouldBeFile)) {
				explorerPath = Path.GetDirectoryName (path);
			} else {
				explorerPath = path;
			}

			// Appends a trailing separator when absent, so "C:\Tools" becomes "C:\Tools\";
			// explorerPath must be non-empty here.
			if (explorerPath [explorerPath.Length - 1] != Path.DirectorySeparatorChar) {
				explorerPath += Path.DirectorySeparatorChar;
			}

			// Explorer is started from the Windows folder with the folder path as its single
			// argument; its exit code is ignored.
			CommonUtilities.RunCommand (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Windows), "explorer.exe"), out unused, quiet: true, args: new [] { explorerPath });
		}

		void OpenLogButton_Click (object sender, EventArgs e)
		{
			Utilities.OpenInstallationLog ();
		}

		void CloseButton_Click (object sender, EventArgs e)
		{
			this.Close ();
		}

		/// <summary>
		/// Disposes the designer-created components along with the form.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Builds the fixed layout. BrowserPanel's size set here decides the browser's size,
		/// because the constructor reads it after this call. The Close button is the AcceptButton,
		/// so Enter closes the window.
		/// </summary>
		void InitializeComponent ()
		{
			ComponentResourceManager resources = new ComponentResourceManager (typeof (ManualInstallationWindow));
			this.IntroLabel = new Label ();
			this.BrowserPanel = new Panel ();
			this.CloseButton = new Button ();
			this.OpenLogButton = new Button ();
			this.SuspendLayout ();
			// 
			// IntroLabel
			// 
			this.IntroLabel.Location = new Point (12, 9);
			this.IntroLabel.Name = "IntroLabel";
			this.IntroLabel.Size = new Size (1013, 50);
			this.IntroLabel.TabIndex = 0;
			this.IntroLabel.Text = "Intro";
			// 
			// BrowserPanel
			// 
			this.BrowserPanel.Location = new Point (15, 62);
			this.BrowserPanel.Name = "BrowserPanel";
			this.BrowserPanel.Size = new Size (1010, 643);
			this.BrowserPanel.TabIndex = 1;
			// 
			// CloseButton
			// 
			this.CloseButton.Location = new Point (953, 711);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new Size (75, 23);
			this.CloseButton.TabIndex = 2;
			this.CloseButton.Text = "&Close";
			this.CloseButton.UseVisualStyleBackColor = true;
			this.CloseButton.Click += new EventHandler (this.CloseButton_Click);
			// 
			// OpenLogButton
			// 
			this.OpenLogButton.Location = new Point (872, 711);
			this.OpenLogButton.Name = "OpenLogButton";
			this.OpenLogButton.Size = new Size (75, 23);
			this.OpenLogButton.TabIndex = 3;
			this.OpenLogButton.Text = "Open Log";
			this.OpenLogButton.UseVisualStyleBackColor = true;
			this.OpenLogButton.Click += new EventHandler (this.OpenLogButton_Click);
			// 
			// ManualInstallationWindow
			// 
			this.AcceptButton = this.CloseButton;
			this.AutoScaleDimensions = new SizeF (6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size (1037, 746);
			this.Controls.Add (this.OpenLogButton);
			this.Controls.Add (this.CloseButton);
			this.Controls.Add (this.BrowserPanel);
			this.Controls.Add (this.IntroLabel);
			this.Icon = (Icon) resources.GetObject ("$this.Icon");
			this.Name = "ManualInstallationWindow";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Fabrikam Manual Installation Instructions";
			this.ResumeLayout (false);
		}
	}
}
