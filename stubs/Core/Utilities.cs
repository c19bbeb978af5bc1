/*
 * Stand-in for the outside installer core's Utilities: the settings that the start's options set,
 * loading the manifest that --manifest= names, the installation state derived from the items,
 * disk space per drive, formatting, status logging and the small helpers the pages call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xamarin.Analytics;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public static class Utilities
	{
		public static string UserName { get; set; }
		public static string UserSid { get; set; }
		public static bool WixMode { get; set; }
		public static bool DisableAnalytics { get; set; }
		public static string HomeDirectory { get; set; }
		public static string ForcedManifestUrl { get; set; }
		public static bool ForceManifestFromResources { get; set; }

		public static string ActualHomeDirectory {
			get { return HomeDirectory ?? Environment.GetFolderPath (Environment.SpecialFolder.UserProfile); }
		}

		public static Bitmap StepDownladingOverlay { get; } = Badge (Color.RoyalBlue);
		public static Bitmap StepInstallingOverlay { get; } = Badge (Color.Orange);
		public static Bitmap StepFinishedOverlay { get; } = Badge (Color.ForestGreen);
		public static Bitmap StepErrorOverlay { get; } = Badge (Color.Red);

		static Bitmap Badge (Color color)
		{
			var badge = new Bitmap (16, 16);
			using (var g = Graphics.FromImage (badge))
			using (var brush = new SolidBrush (color))
				g.FillEllipse (brush, 0, 0, 15, 15);
			return badge;
		}

		/// <summary>
		/// Starts a new run: fresh state and tasks, and the log opened.
		/// </summary>
		public static void Init ()
		{
			InstallationState.Instance = new InstallationState ();
			TasksManager.Instance = new TasksManager ();
			Log.Open ();
			Log.Info ("Installer starting");
		}

		public static void DetermineUserName ()
		{
			if (String.IsNullOrEmpty (UserName))
				UserName = Environment.UserName;
		}

		/// <summary>
		/// Reads the manifest into the state's items, recording a failure as the detection
		/// exception, and prepares the initial detection task.
		/// </summary>
		public static void InitializeInstaller (AnalyticsEnable analyticsMode)
		{
			Analytics.Start (analyticsMode);
			var state = InstallationState.Instance;
			try {
				string manifest = ForcedManifestUrl;
				if (ForceManifestFromResources || String.IsNullOrEmpty (manifest))
					throw new InstallException ("No manifest: the program carries none in its resources, and none was given with --manifest=");
				Log.Info ("Reading manifest {0}, installing under {1}", manifest, ActualHomeDirectory);
				foreach (var item in SoftwareItem.LoadManifest (manifest))
					state.SoftwareItems [item.Id] = item;
			} catch (Exception ex) {
				Log.Exception ("Failed to read the manifest", ex);
				state.DetectionException = ex;
			}
			TasksManager.Instance.PrepareDetection ();
		}

		public static string GetRealFilePath (string path)
		{
			return Path.GetFullPath (path);
		}

		/// <summary>
		/// Derives from the items what the pages read: how many install, their licences and
		/// interactions, and the space they need on destdir's drive.
		/// </summary>
		public static void UpdateSoftwareItemsInstallationState ()
		{
			var state = InstallationState.Instance;
			var toInstall = state.SoftwareItems.Values.OfType<SoftwareItem> ().Where (si => si.NeedsInstall).ToList ();
			state.NumberOfInstallations = toInstall.Count;
			state.LicenseItems = toInstall.Where (si => !String.IsNullOrEmpty (si.License)).ToList<ISoftwareItem> ();
			state.UserInteractions = toInstall.Where (si => si.UserInteractionRequired).Select (si => si.Interaction).ToList<IUserInteractionState> ();
			state.UserInteractionNeeded = state.UserInteractions.Count > 0;
			var required = new Dictionary<string, long> ();
			var drive = DriveOf (ActualHomeDirectory);
			if (drive != null)
				required [drive.Name] = toInstall.Sum (si => si.InstallSize);
			state.RequiredDiskSpace = required;
		}

		static DriveInfo DriveOf (string path)
		{
			string full = Path.GetFullPath (path);
			return DriveInfo.GetDrives ().Where (d => full.StartsWith (d.Name, StringComparison.Ordinal)).OrderByDescending (d => d.Name.Length).FirstOrDefault ();
		}

		/// <summary>
		/// The drives with less free space than the installation needs there, or null when none.
		/// </summary>
		public static List<DriveInfo> GetDrivesWithoutEnoughSpace ()
		{
			var required = InstallationState.Instance.RequiredDiskSpace;
			var drives = DriveInfo.GetDrives ().Where (d => required.ContainsKey (d.Name) && d.AvailableFreeSpace < required [d.Name]).ToList ();
			return drives.Count == 0 ? null : drives;
		}

		public static double CalculatePercent (ulong part, ulong total)
		{
			return total == 0 ? 0 : part * 100.0 / total;
		}

		public static void FormatAmount (ulong amount, out decimal value, out string unit)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			value = amount;
			int i = 0;
			for (; value >= 1024 && i < units.Length - 1; i++)
				value /= 1024;
			value = Math.Round (value, 1);
			unit = units [i];
		}

		public static void FormatSpeed (double bytesPerSecond, out decimal value, out string unit)
		{
			FormatAmount ((ulong) Math.Max (bytesPerSecond, 0), out value, out unit);
			unit += "/s";
		}

		/// <summary>
		/// Logs the installation's status and records it as the state's current status.
		/// </summary>
		public static void LogStatus (InstallationStatus status, InstallationFailureCause cause = InstallationFailureCause.None, Exception exception = null, bool final = false)
		{
			var state = InstallationState.Instance;
			state.Status = status;
			if (cause != InstallationFailureCause.None)
				state.FailureCause = cause;
			Log.Info ("Installation status: {0}, cause: {1}{2}{3}", status, cause, final ? " (final)" : String.Empty, exception == null ? String.Empty : Environment.NewLine + exception);
		}

		public static void OpenInstallationLog ()
		{
			OpenUrlInDefaultBrowser (Log.FilePath);
		}

		public static void OpenUrlInDefaultBrowser (string url)
		{
			try {
				// Mono's shell execute finds no opener for a file or URL: on Unix the desktop's own is asked.
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					Process.Start (new ProcessStartInfo ("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
				else
					Process.Start (url);
			} catch (Exception ex) {
				Log.Exception ("Failed to open {0}", ex, url);
			}
		}

		public static void KillProcess (string name)
		{
			foreach (var process in Process.GetProcessesByName (name)) {
				try {
					process.Kill ();
					process.WaitForExit (5000);
				} catch (Exception ex) {
					Log.Exception ("Failed to end process {0}", ex, process.Id);
				}
			}
		}

		public static void ForEachQueryVariable (string query, Action<string> action)
		{
			foreach (string variable in (query ?? String.Empty).TrimStart ('?').Split ('&'))
				if (variable.Length > 0)
					action (Uri.UnescapeDataString (variable));
		}

		public static bool QueryVariableEquals (string variable, string value)
		{
			int equals = variable.IndexOf ('=');
			return equals >= 0 && variable.Substring (equals + 1) == value;
		}

		public static string GetDeepestExistingDir (string path)
		{
			while (!String.IsNullOrEmpty (path) && !Directory.Exists (path))
				path = Path.GetDirectoryName (path);
			return String.IsNullOrEmpty (path) ? null : path;
		}
	}
}
