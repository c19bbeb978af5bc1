/*
 * Runs the start-up and shutdown sequence shared by the installer programs. CommonMain parses
 * command-line options into Utilities. Unless it is already elevated or running in WiX mode, it
 * relaunches itself elevated, passing the resolved user, home directory, SID and manifest. It then
 * takes a named mutex so only one copy runs, sets up analytics and shows the wizard. Its finally
 * block reports run duration and the outcome, stops tasks, logging and analytics, cancels pending
 * work and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Mono.Options;

using Xamarin.Analytics;
using Xamarin.Web.Installer;

using Analytics = Xamarin.Web.Installer.Analytics;
using Reporting = Xamarin.Web.Installer.Reporting;
using Resources = WindowsInstaller.resources.WindowsInstaller_Program;
using Environment = System.Environment;
using Thread = System.Threading.Thread;

namespace WindowsInstaller {
	/// <summary>
	/// Base class for all the installer applications. Implements common behaviour.
	/// </summary>
	public abstract class ProgramBase {
		Mutex instanceMutex;
		bool mutexWasCreated;
		/// <summary>
		/// Set just before Application.Run; the exception handler checks it to choose between the
		/// wizard's error page and a standalone dialog.
		/// </summary>
		InstallerWizard wizard;

		protected abstract void PlatformInit ();

		protected virtual void CustomizeOptions (OptionSet opts)
		{}

		protected void CommonMain (string mutexName, string[] args)
		{
			// Subscribed first so exceptions thrown on the UI thread during set-up or the wizard
			// reach the handler below.
			Application.ThreadException += Application_ThreadException;

			Application.EnableVisualStyles ();
			Application.SetCompatibleTextRenderingDefault (false);

			try {
				Utilities.Init ();
				PlatformInit ();

				var o = new OptionSet {
					{ "dnt", v => Utilities.DisableAnalytics = true },
					{ "wix", v => Utilities.WixMode  = true },
					{ "user=", v => Utilities.UserName = v },
					{ "sid=", v => Utilities.UserSid = v },
					{ "destdir=", v => Utilities.HomeDirectory = v },
					{ "manifest=", v => Utilities.ForcedManifestUrl = v },
					{ "force-from-resources", v => Utilities.ForceManifestFromResources = true },
				};
				CustomizeOptions (o);

				// A malformed option ends parsing silently, and the run continues with whatever
				// values were already set.
				try {
					o.Parse (args);
				} catch (OptionException) {
				}

				Utilities.DetermineUserName ();
				// The elevated copy receives the user name and home directory resolved here, so it
				// keeps the launching user's identity instead of resolving them again under
				// elevation.
				if (!Utilities.WixMode && !UacHelper.IsProcessElevated) {
					Process process = Process.GetCurrentProcess ();
					string param = "--user=" + QuoteArgument (Utilities.UserName) + " --destdir=" + QuoteArgument (Utilities.ActualHomeDirectory);
					if (!String.IsNullOrEmpty (Utilities.UserSid))
						param += " --sid=" + QuoteArgument (Utilities.UserSid);
					if (!String.IsNullOrEmpty (Utilities.ForcedManifestUrl))
						param += " --manifest=" + QuoteArgument (Utilities.ForcedManifestUrl);

					var startInfo = new ProcessStartInfo (Utilities.GetRealFilePath (process.MainModule.FileName)) {
						Verb      = "runas",
						Arguments = param
					};

					try {
						Process.Start (startInfo);
					} catch (Exception ex) {
						MessageBox.Show ("Exception caught: " + ex.ToString (), "Failed to start elevated copy");
					}
					// Exits whether or not the elevated start succeeded, so the unelevated copy
					// never shows the wizard.
					Environment.Exit (0);
				}

				// Asks for initial ownership; if the mutex already existed, this waits up to one
				// second for its release before reporting another running instance.
				instanceMutex = new Mutex (true, mutexName, out mutexWasCreated);
				if (!mutexWasCreated && !instanceMutex.WaitOne (1000)) {
					MessageBox.Show (Resources.InstanceAlreadyRunningText, Resources.InstanceAlreadyRunningTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
					// Clearing the field keeps the finally block from releasing a mutex this
					// process does not own.
					instanceMutex.Dispose ();
					instanceMutex = null;
					return;
				}

				bool disableAnalytics = Utilities.DisableAnalytics;
				AnalyticsEnable analyticsMode;
				// Without --dnt, a WiX run gets Default and an interactive run gets Prompt, so WiX
				// runs never ask for consent; with --dnt both get Disabled.
				if (Utilities.WixMode)
					analyticsMode = disableAnalytics ? AnalyticsEnable.Disabled : AnalyticsEnable.Default;
				else
					analyticsMode = disableAnalytics ? AnalyticsEnable.Disabled : AnalyticsEnable.Prompt;
				Utilities.DisableAnalytics = disableAnalytics;

				Utilities.InitializeInstaller (analyticsMode);
				Analytics.Event ("launchedInstaller");
				Log.Debug ("My location: {0}", Assembly.GetEntryAssembly ().Location);

				wizard = new InstallerWizard ();
				wizard.MaximizeBox = false;
				wizard.FormBorderStyle = FormBorderStyle.FixedDialog;
				Application.Run (wizard);
			} finally {
				var installState = InstallationState.Instance;
				var analyticsParams = new Dictionary<string, object> (StringComparer.Ordinal) {
					{ "installerRunDuration", installState.Duration }
				};
				Analytics.Event ("completedInstaller", analyticsParams);
				// A recorded failure replaces the state's own status in the log.
				if (installState.Failure) {
					Analytics.Event ("installCrashed", analyticsParams);
					Utilities.LogStatus (Reporting.InstallationStatus.Failed, installState.FailureCause);
				} else {
					Utilities.LogStatus (installState.Status, installState.FailureCause);
				}

				// A cancelled run also reports the page it was cancelled on, or "unknown" when
				// none was recorded.
				if (installState.Status == Reporting.InstallationStatus.Aborted) {
					string abortPageName = installState.AbortedPageName;
					analyticsParams ["abortedOnPage"] = String.IsNullOrEmpty (abortPageName) ? "unknown" : abortPageName;
					Analytics.Event ("installCancelled", analyticsParams);
				}
				Utilities.LogStatus (Reporting.InstallationStatus.WindowsInstallerFinished, installState.FailureCause);

				TasksManager.Instance.Stop ();

				Log.QuitWriters ();
				Analytics.Stop ();

				if (installState.CancellationTokenSource != null) {
					// Cancels only when a token source exists and its token can be cancelled.
					if (installState.CancellationToken.CanBeCanceled)
						installState.CancellationTokenSource.Cancel ();
				}

				if (instanceMutex != null) {
					instanceMutex.ReleaseMutex ();
					instanceMutex.Dispose ();
					instanceMutex = null;
				}
			}
		}

		/// <summary>
		/// Quotes for the Windows command-line parser: backslashes are doubled only before a quote
		/// or the closing quote. For example, C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
		/// Null gives "".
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

		void Application_ThreadException (object sender, ThreadExceptionEventArgs e)
		{
			Exception ex = e.Exception;
			Utilities.LogStatus (Reporting.InstallationStatus.UnhandledException, Reporting.InstallationFailureCause.Exception, ex, true);
			string title, message, detail;
			if (ex == null) {
				title = Resources.TitleNoException;
				message = Resources.MessageNoException;
				detail = null;
			} else if (ex.GetType () == typeof(InstallException)) {
				title = Resources.InstallExceptionInstallationFailed;
				message = ex.Message;
				detail = null;
			} else {
				title = Resources.TitleExceptionBadProgram;
				message = String.Format (Resources.TitleExceptionMessage, ex.GetType (), ex.Message);
				detail = ex.ToString ();
			}

			// Once the wizard exists, the error goes to its error page and the application keeps
			// running. Otherwise a modal dialog is shown, a Failed status is logged and the
			// application exits.
			if (wizard != null) {
				wizard.ShowErrorPage (ex, title);
				return;
			}

			using (var f = new ErrorDialog (title, message, detail, false)) {
				Utilities.LogStatus (Reporting.InstallationStatus.Failed, Reporting.InstallationFailureCause.Exception, null, true);
				f.ShowDialog ();
				Application.Exit ();
			}
		}
	}
}
