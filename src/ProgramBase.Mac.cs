/*
 * Shared startup and shutdown for the installer executable. CommonMain installs a UI-thread
 * exception handler, initializes utilities and the platform, and parses command-line options.
 * Unless running in WiX mode or already elevated, it relaunches itself elevated with the resolved
 * user, destination, SID and manifest, then exits. The elevated run takes a named mutex to allow
 * one instance, sets up analytics and runs the wizard until it closes. On leaving, the finally
 * block reports the outcome to analytics and the log, stops tasks, logging and analytics, cancels
 * pending work and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Mono.Options;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Analytics;

namespace WindowsInstaller
{
	public abstract class ProgramBase
	{
		Mutex instanceMutex;
		bool mutexWasCreated;
		InstallerWizard wizard;
		
		/// <summary>
		/// Called after Utilities.Init and before option parsing.
		/// </summary>
		protected abstract void PlatformInit ();
		
		/// <summary>
		/// Hook for subclasses to add options to the set before it is parsed.
		/// </summary>
		protected virtual void CustomizeOptions (OptionSet opts)
		{
		}
		
		protected void CommonMain (string mutexName, string[] args)
		{
			Application.ThreadException += Application_ThreadException;
			
			Application.EnableVisualStyles ();
			Application.SetCompatibleTextRenderingDefault (false);

			try {
				Utilities.Init ();
				
				PlatformInit ();
				
				var opts = new OptionSet () {
					{ "dnt", v => Utilities.DisableAnalytics = true },
					{ "wix", v => Utilities.WixMode = true },
					{ "user=", v => Utilities.UserName = v },
					{ "sid=", v => Utilities.UserSid = v },
					{ "destdir=", v => Utilities.HomeDirectory = v },
					{ "manifest=", v => Utilities.ForcedManifestUrl = v},
					{ "force-from-resources", v => Utilities.ForceManifestFromResources = true },
				};
				
				CustomizeOptions (opts);
				
				try {
					opts.Parse (args);
				} catch (OptionException) {}

				Utilities.DetermineUserName ();

				if (!Utilities.WixMode && !UacHelper.IsProcessElevated) {
					Process currentProcess = Process.GetCurrentProcess ();
					// The elevated copy receives the already-resolved user name and home
					// directory, so it acts for the launching user rather than the elevating
					// account.
					string arguments = "--user=" + QuoteArgument (Utilities.UserName) + " --destdir=" + QuoteArgument (Utilities.ActualHomeDirectory);
					if (!String.IsNullOrEmpty (Utilities.UserSid))
						arguments += " --sid=" + QuoteArgument (Utilities.UserSid);
					if (!String.IsNullOrEmpty (Utilities.ForcedManifestUrl))
						arguments += " --manifest=" + QuoteArgument (Utilities.ForcedManifestUrl);
					var psi = new ProcessStartInfo (Utilities.GetRealFilePath (currentProcess.MainModule.FileName)) {
						Verb = "runas",
						Arguments = arguments
					};
					try {
						Process.Start (psi);
					} catch (Exception e) {
						MessageBox.Show ("Exception caught: " + e.ToString (), "Failed to start elevated copy");
					}
					// The process exits with code 0 whether or not the elevated copy started, for
					// example when the UAC prompt is declined.
					Environment.Exit (0);
				}
				
				// Create a named Mutex so that we can check for an already runnning instance of this program.
				instanceMutex = new System.Threading.Mutex (true, mutexName, out mutexWasCreated);
				if (!mutexWasCreated) {
					// When another process holds the mutex, this waits up to one second for it to
					// be released; on timeout it reports the running instance and returns.
					if (!instanceMutex.WaitOne (1000)) {
						instanceMutex.Dispose ();
						instanceMutex = null;
						MessageBox.Show (WindowsInstaller.resources.WindowsInstaller_Program.InstanceAlreadyRunningText, 
								WindowsInstaller.resources.WindowsInstaller_Program.InstanceAlreadyRunningTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}
				}
				
				// On WiX mode, visual studio installer manages analytics and therefore enables them only if "dnt" was NOT specified
				// On standalone bootstrapper mode, we initialize telemetry
				var disableAnalytics = Utilities.DisableAnalytics;
				{
					AnalyticsEnable analyticsMode;
					if (Utilities.WixMode)
						// Wix mode
						analyticsMode = disableAnalytics ? AnalyticsEnable.Disable : AnalyticsEnable.DoNotChange;
					else
						// Standalone bootstrapper
						analyticsMode = disableAnalytics ? AnalyticsEnable.Disable : AnalyticsEnable.Initialize;

					Utilities.DisableAnalytics = disableAnalytics;
					Utilities.InitializeInstaller (analyticsMode);

					// Event: Successful launch
					Analytics.Event ("launchedInstaller");

					Log.Debug ("My location: {0}", Assembly.GetEntryAssembly ().Location);
					
					wizard = new InstallerWizard ();
					wizard.MaximizeBox = false;
					wizard.FormBorderStyle = FormBorderStyle.FixedDialog;
					// Blocks on the message loop until the wizard form closes.
					Application.Run (wizard);
				}
			} finally {
				// Event: End of installer
				InstallationState installationState = InstallationState.Instance;
				
				var analyticsData = new Dictionary<string, object> (StringComparer.Ordinal) {
					{ "installerRunDuration", installationState.Duration }
				};

				Analytics.Event ("completedInstaller", analyticsData);

				// A failed run logs Failure in place of its recorded status.
				if (installationState.Failure) {
					// Event: Installer failed
					Analytics.Event ("installCrashed", analyticsData);

					Utilities.LogStatus (InstallationStatus.Failure, installationState.FailureCause);
				} else {
					Utilities.LogStatus (installationState.Status, installationState.FailureCause);
				}

				// Event: Installer was cancelled -> send information on which page the user was when he cancelled it
				if (installationState.Status == InstallationStatus.Aborted) {
					string page = installationState.AbortedPageName;
					analyticsData["abortedOnPage"] = String.IsNullOrEmpty (page) ? "unknown" : page;
					Analytics.Event ("installCancelled", analyticsData);
				}

				// Completed is logged after the outcome status, whatever that outcome was.
				Utilities.LogStatus (InstallationStatus.Completed, installationState.FailureCause);

				TasksManager.Instance.Stop ();

				Log.QuitWriters ();

				// Wait for anything that still has to get sent out
				Analytics.Stop ();

				if (installationState.CancellationTokenSource != null && installationState.CancellationToken.CanBeCanceled)
					installationState.CancellationTokenSource.Cancel ();

				// The mutex is null here when it was never created or was already disposed after
				// the wait timed out.
				if (instanceMutex != null) {
					instanceMutex.ReleaseMutex ();
					instanceMutex.Dispose ();
					instanceMutex = null;
				}
			}
		}

		/// <summary>
		/// Wraps a value in double quotes for a Windows command line. Backslashes are doubled only
		/// when a quote follows them or the string ends. For example, C:\dir\ becomes "C:\dir\\",
		/// a"b becomes "a\"b", and null becomes "".
		/// </summary>
		static string QuoteArgument (string value)
		{
			var sb = new StringBuilder ("\"");
			int backslashes = 0;
			foreach (char ch in value ?? String.Empty) {
				if (ch == '\\') {
					backslashes++;
					continue;
				}
				if (ch == '"')
					sb.Append ('\\', backslashes * 2 + 1);
				else
					sb.Append ('\\', backslashes);
				sb.Append (ch);
				backslashes = 0;
			}
			sb.Append ('\\', backslashes * 2);
			sb.Append ('"');
			return sb.ToString ();
		}

		void Application_ThreadException (object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			Exception exc = e.Exception;
			// Each UI-thread exception is logged as Crashed before the message is built.
			Utilities.LogStatus (InstallationStatus.Crashed, InstallationFailureCause.Resources, exc, true);
			string title, message, details;
			if (exc == null) {
				title = WindowsInstaller.resources.WindowsInstaller_Program.TitleNoException;
				message = WindowsInstaller.resources.WindowsInstaller_Program.MessageNoException;
				details = null;
			} else if (exc.GetType () == typeof (InstallException)) {
				title = WindowsInstaller.resources.WindowsInstaller_Program.InstallExceptionInstallationFailed;
				message = exc.Message;
				details = null;
			} else {
				title = WindowsInstaller.resources.WindowsInstaller_Program.TitleExceptionBadProgram;
				message = String.Format (WindowsInstaller.resources.WindowsInstaller_Program.TitleExceptionMessage, exc.GetType (), exc.Message);
				details = exc.ToString ();
			}

			// The wizard field is set just before Application.Run. Once it exists, errors go to
			// its error page; otherwise a standalone dialog is shown and the application exits.
			if (wizard != null) {
				wizard.ShowErrorPage (exc, title);
				return;
			}

			using (ErrorDialog ed = new ErrorDialog (title, message, details)) {
				Utilities.LogStatus (InstallationStatus.Failure, InstallationFailureCause.Resources, null, true);
				ed.ShowDialog ();
				Application.Exit ();
			}
		}
	}
}
