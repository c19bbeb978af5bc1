/*
 * Stand-in for the outside installer core's shared state: the software items read from the
 * manifest, what the detection found, what the user chose, the errors posted so far and the
 * outcome that the start reports on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public class InstallationState
	{
		public static InstallationState Instance { get; internal set; } = new InstallationState ();

		readonly DateTime started = DateTime.Now;

		public Dictionary<string, ISoftwareItem> SoftwareItems { get; } = new Dictionary<string, ISoftwareItem> ();
		public int NumberOfInstallations { get; internal set; }
		public bool UserInteractionNeeded { get; internal set; }
		public List<IUserInteractionState> UserInteractions { get; internal set; } = new List<IUserInteractionState> ();
		public List<ISoftwareItem> LicenseItems { get; internal set; } = new List<ISoftwareItem> ();
		public Dictionary<string, long> RequiredDiskSpace { get; internal set; } = new Dictionary<string, long> ();
		public bool IgnoreDiskSpace { get; set; }
		public bool DownloadFailure { get; set; }

		public bool Failure { get; set; }
		public InstallationFailureCause FailureCause { get; set; }
		public InstallationStatus Status { get; set; }
		public string AbortedPageName { get; set; }
		public TimeSpan Duration { get { return DateTime.Now - started; } }

		public bool DetectionComplete { get; internal set; }
		public Exception DetectionException { get; internal set; }
		public event EventHandler<SoftwareItemDetectionResultChangeEventArgs> DetectionResultChanged;

		public ErrorContext ErrorContext { get; set; }
		public List<ErrorContext> PostedErrors { get; } = new List<ErrorContext> ();
		public event EventHandler<ErrorServiceErrorPostedEventArgs> ErrorPosted;

		public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource ();
		public CancellationToken CancellationToken { get { return CancellationTokenSource.Token; } }

		public string MonoDevelopPath { get; set; }
		internal string WelcomeUrl { get; set; }

		public void OpenWelcomePage ()
		{
			if (!String.IsNullOrEmpty (WelcomeUrl))
				Utilities.OpenUrlInDefaultBrowser (WelcomeUrl);
		}

		internal void OnDetectionResultChanged (ISoftwareItem item)
		{
			DetectionResultChanged?.Invoke (this, new SoftwareItemDetectionResultChangeEventArgs (item));
		}

		internal void OnErrorPosted (ErrorContext error)
		{
			lock (PostedErrors)
				PostedErrors.Add (error);
			ErrorPosted?.Invoke (this, new ErrorServiceErrorPostedEventArgs ());
		}
	}

	public class ErrorContext
	{
		public string ErrorSummary { get; set; }
		public string ErrorDetail { get; set; }
		public Exception Exception { get; set; }
		public string ReturnToPage { get; set; }
	}

	public class ErrorServiceErrorPostedEventArgs : EventArgs
	{
	}

	public class ErrorService
	{
		public static ErrorService Instance { get; } = new ErrorService ();

		public void Post (string message, ErrorLocation location = ErrorLocation.Software, Exception exception = null)
		{
			Log.Error ("Error posted ({0}): {1}{2}", location, message, exception == null ? String.Empty : Environment.NewLine + exception);
			InstallationState.Instance.OnErrorPosted (new ErrorContext { ErrorSummary = message, Exception = exception });
		}
	}

	public class InstallException : Exception
	{
		public InstallException (string message, Exception innerException = null)
			: base (message, innerException)
		{
		}
	}
}
