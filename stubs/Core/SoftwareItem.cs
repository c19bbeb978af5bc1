/*
 * Stand-in for the outside installer core's software items. Each item comes from one <item> of
 * the manifest (see stubs/sample/manifest.xml): it is installed when the file VERSION under
 * destdir/<path> holds its version, it downloads its archives through the DownloadService and
 * installs by extracting them under destdir/<path>.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Xamarin.Web.Installer
{
	public interface IImageResource
	{
		string FilePath { get; }
	}

	class FileImageResource : IImageResource
	{
		public string FilePath { get; set; }
	}

	public static class MiscExtensions
	{
		/// <summary>
		/// Loads the image file, or, when there is none, the program's resource named by fallback.
		/// </summary>
		public static T GetNativeImage<T> (this IImageResource image, string fallback = null) where T : Image
		{
			if (image != null && File.Exists (image.FilePath))
				return new Bitmap (image.FilePath) as T;
			return fallback == null ? null : WindowsInstaller.Properties.Resources.ResourceManager.GetObject (fallback) as T;
		}

		public static string RenderForUser (this Version version)
		{
			return version == null ? "unknown" : version.ToString ();
		}
	}

	public class UpdateSelectionOption
	{
		internal string Id;
		internal Uri Url;
		public string Name { get; internal set; }
		public bool AlreadyInstalled { get; internal set; }
		public bool Selected { get; set; }
		public IImageResource ProductIcon { get; internal set; }
	}
}

namespace Xamarin.Web.Installer.Installer
{
	public enum SoftwareItemDetectionResult
	{
		Checking,
		MissingOrInvalid,
		Valid,
	}

	public enum ErrorLocation
	{
		Software,
		Interactive,
	}

	public class SoftwareItemDetectionResultChangeEventArgs : EventArgs
	{
		public SoftwareItemDetectionResultChangeEventArgs (ISoftwareItem item)
		{
			SoftwareItem = item;
		}

		public ISoftwareItem SoftwareItem { get; private set; }
	}

	public class SoftwareItemStatusUpdateEventArgs : EventArgs
	{
		public string StatusText { get; set; }
	}

	public class SoftwareItemState
	{
		public object AssociatedControl { get; set; }
	}

	public class InteractionUI
	{
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public object Control { get; set; }
	}

	public interface IUserInteractionState
	{
		ISoftwareItem Owner { get; }
		bool IsVisible ();
		bool IsCompleted ();
	}

	/// <summary>
	/// Asks for the processes of one name, e.g. devenv, to be closed before its owner installs.
	/// </summary>
	public class CloseProcessInteraction : IUserInteractionState
	{
		public CloseProcessInteraction (ISoftwareItem owner, string processName)
		{
			Owner = owner;
			ProcessName = processName;
		}

		public ISoftwareItem Owner { get; private set; }
		public string ProcessName { get; private set; }

		public bool IsVisible ()
		{
			return Owner.NeedsInstall;
		}

		public bool IsCompleted ()
		{
			return Process.GetProcessesByName (ProcessName).Length == 0;
		}
	}

	public interface ISoftwareItem
	{
		string Name { get; }
		string VersionFull { get; }
		Version InstalledVersion { get; }
		bool IsSelectable { get; }
		bool SelectedForInstallation { get; set; }
		IList<UpdateSelectionOption> SelectionOptions { get; }
		bool NeedsInstall { get; }
		SoftwareItemDetectionResult DetectionResult { get; }
		IImageResource ProductIcon { get; }
		IImageResource StepIcon { get; }
		IImageResource RequirementIcon { get; }
		bool HasAdditionalInfo { get; }
		string License { get; }
		bool LicenseIsRtf { get; }
		bool LicenseShown { get; set; }
		bool LicenseAccepted { get; set; }
		bool UserInteractionRequired { get; }
		bool DownloadsEnqueued { get; }
		bool InstallationCompleted { get; set; }
		bool InstallationFailed { get; set; }
		SoftwareItemState State { get; }
		event EventHandler InstallationStart;
		event EventHandler<SoftwareItemStatusUpdateEventArgs> StatusUpdate;
		void SelectionOptionsChanged ();
		bool AreSelectionOptionsValid (out string notValidReason);
		bool GetAdditionalInfo (ref string title, ref string subtitle, ref string imageFile);
		void UserInteractionComplete (IUserInteractionState interaction);
		void EnqueueDownloads ();
		bool Install (uint attempt);
	}

	public class SoftwareItem : ISoftwareItem
	{
		readonly string path;
		readonly List<Download> archives = new List<Download> ();
		readonly List<Download> downloads = new List<Download> ();
		readonly XElement info;
		readonly Uri baseUri;
		bool interactionDone;

		SoftwareItem (XElement e, Uri baseUri)
		{
			this.baseUri = baseUri;
			Id = (string) e.Attribute ("id");
			Name = (string) e.Attribute ("name");
			VersionFull = (string) e.Attribute ("version");
			path = (string) e.Attribute ("path") ?? Id;
			InstallSize = (long?) e.Attribute ("installSize") ?? 0;
			IsSelectable = (bool?) e.Attribute ("selectable") ?? false;
			ProductIcon = StepIcon = RequirementIcon = Image ((string) e.Attribute ("icon"));
			foreach (var a in e.Elements ("archive"))
				archives.Add (new Download (Id, new Uri (baseUri, (string) a.Attribute ("url"))));
			SelectionOptions = e.Elements ("option").Select (o => new UpdateSelectionOption {
				Id = (string) o.Attribute ("id"),
				Name = (string) o.Attribute ("name"),
				Selected = (bool?) o.Attribute ("selected") ?? true,
				Url = new Uri (baseUri, (string) o.Attribute ("url")),
				ProductIcon = ProductIcon,
			}).ToList ();
			var license = e.Element ("license");
			if (license != null) {
				License = license.Value.Trim ();
				LicenseIsRtf = (bool?) license.Attribute ("rtf") ?? false;
			}
			info = e.Element ("info");
			var close = e.Element ("closeProcess");
			if (close != null)
				Interaction = new CloseProcessInteraction (this, (string) close.Attribute ("name"));
			RunPath = (string) e.Element ("run")?.Attribute ("path");
			if (String.IsNullOrEmpty (Id) || String.IsNullOrEmpty (Name) || String.IsNullOrEmpty (VersionFull))
				throw new InstallException ("Manifest item without id, name or version");
		}

		/// <summary>
		/// Reads the manifest at a path or URL; relative archive and icon URLs are resolved
		/// against it.
		/// </summary>
		internal static List<SoftwareItem> LoadManifest (string url)
		{
			Uri uri;
			if (!Uri.TryCreate (url, UriKind.Absolute, out uri))
				uri = new Uri (Path.GetFullPath (url));
			var doc = XDocument.Load (uri.ToString ());
			return doc.Root.Elements ("item").Select (e => new SoftwareItem (e, uri)).ToList ();
		}

		IImageResource Image (string file)
		{
			return file == null ? null : new FileImageResource { FilePath = new Uri (baseUri, file).LocalPath };
		}

		internal string Id { get; private set; }
		internal long InstallSize { get; private set; }
		internal CloseProcessInteraction Interaction { get; private set; }
		internal string RunPath { get; private set; }
		internal IEnumerable<Download> Archives { get { return archives; } }
		internal string InstallDirectory { get { return Path.Combine (Utilities.ActualHomeDirectory, path); } }

		public string Name { get; private set; }
		public string VersionFull { get; private set; }
		public Version InstalledVersion { get; private set; }
		public bool IsSelectable { get; private set; }
		public bool SelectedForInstallation { get; set; } = true;
		public IList<UpdateSelectionOption> SelectionOptions { get; private set; }
		public SoftwareItemDetectionResult DetectionResult { get; private set; }
		public IImageResource ProductIcon { get; private set; }
		public IImageResource StepIcon { get; private set; }
		public IImageResource RequirementIcon { get; private set; }
		public string License { get; private set; }
		public bool LicenseIsRtf { get; private set; }
		public bool LicenseShown { get; set; }
		public bool LicenseAccepted { get; set; }
		public bool DownloadsEnqueued { get; private set; }
		public bool InstallationCompleted { get; set; }
		public bool InstallationFailed { get; set; }
		public SoftwareItemState State { get; } = new SoftwareItemState ();
		public event EventHandler InstallationStart;
		public event EventHandler<SoftwareItemStatusUpdateEventArgs> StatusUpdate;

		public bool NeedsInstall {
			get {
				if (IsSelectable && !SelectedForInstallation)
					return false;
				return DetectionResult != SoftwareItemDetectionResult.Valid || SelectionOptions.Any (o => o.Selected && !o.AlreadyInstalled);
			}
		}

		public bool UserInteractionRequired {
			get { return Interaction != null && !interactionDone; }
		}

		public bool HasAdditionalInfo {
			get { return info != null; }
		}

		public bool GetAdditionalInfo (ref string title, ref string subtitle, ref string imageFile)
		{
			if (info == null)
				return false;
			title = (string) info.Attribute ("title");
			subtitle = (string) info.Attribute ("subtitle");
			imageFile = Image ((string) info.Attribute ("image"))?.FilePath;
			return true;
		}

		public void SelectionOptionsChanged ()
		{
			Utilities.UpdateSoftwareItemsInstallationState ();
		}

		/// <summary>
		/// An item selected for installation needs at least one of its options.
		/// </summary>
		public bool AreSelectionOptionsValid (out string notValidReason)
		{
			notValidReason = null;
			if (!SelectedForInstallation || SelectionOptions.Count == 0 || SelectionOptions.Any (o => o.Selected || o.AlreadyInstalled))
				return true;
			notValidReason = String.Format ("Select at least one option of {0}.", Name);
			return false;
		}

		public void UserInteractionComplete (IUserInteractionState interaction)
		{
			if (interaction == Interaction)
				interactionDone = true;
		}

		internal void Detect ()
		{
			SetDetectionResult (SoftwareItemDetectionResult.Checking);
			string versionFile = Path.Combine (InstallDirectory, "VERSION");
			string installed = File.Exists (versionFile) ? File.ReadAllText (versionFile).Trim () : null;
			Version version;
			InstalledVersion = Version.TryParse (installed, out version) ? version : null;
			foreach (var option in SelectionOptions)
				option.AlreadyInstalled = Directory.Exists (Path.Combine (InstallDirectory, option.Id));
			SetDetectionResult (installed == VersionFull ? SoftwareItemDetectionResult.Valid : SoftwareItemDetectionResult.MissingOrInvalid);
		}

		void SetDetectionResult (SoftwareItemDetectionResult result)
		{
			DetectionResult = result;
			InstallationState.Instance.OnDetectionResultChanged (this);
		}

		/// <summary>
		/// Queues the archives that are still missing: the item's own unless it is installed at
		/// its version, and those of the selected options not yet installed.
		/// </summary>
		public void EnqueueDownloads ()
		{
			downloads.Clear ();
			if (DetectionResult != SoftwareItemDetectionResult.Valid)
				downloads.AddRange (archives);
			foreach (var option in SelectionOptions.Where (o => o.Selected && !o.AlreadyInstalled))
				downloads.Add (new Download (Id, option.Url) { Subdirectory = option.Id });
			foreach (var download in downloads)
				TasksManager.Instance.DownloadService.Enqueue (download);
			DownloadsEnqueued = true;
		}

		/// <summary>
		/// Waits for the item's downloads, queueing again those that failed before, then extracts
		/// them under the item's folder and writes its version. Returns whether detection then
		/// finds the item installed.
		/// </summary>
		public bool Install (uint attempt)
		{
			var service = TasksManager.Instance.DownloadService;
			if (!DownloadsEnqueued)
				EnqueueDownloads ();
			foreach (var download in downloads.Where (d => d.Failed))
				service.Enqueue (download);
			service.Start ();
			InstallationStart?.Invoke (this, EventArgs.Empty);
			foreach (var download in downloads) {
				SetStatus ("Waiting for " + download.Url);
				download.Finished.WaitOne ();
				if (download.Failed)
					return false;
			}
			foreach (var download in downloads) {
				SetStatus (String.Format ("Installing {0} (attempt {1})", Path.GetFileName (download.CachePath), attempt));
				string target = Path.Combine (InstallDirectory, download.Subdirectory ?? String.Empty);
				using (var zip = ZipFile.OpenRead (download.CachePath)) {
					foreach (var entry in zip.Entries.Where (en => en.Name.Length > 0)) {
						string file = Path.Combine (target, entry.FullName);
						Directory.CreateDirectory (Path.GetDirectoryName (file));
						entry.ExtractToFile (file, true);
					}
				}
			}
			Directory.CreateDirectory (InstallDirectory);
			File.WriteAllText (Path.Combine (InstallDirectory, "VERSION"), VersionFull);
			Detect ();
			return DetectionResult == SoftwareItemDetectionResult.Valid && !SelectionOptions.Any (o => o.Selected && !o.AlreadyInstalled);
		}

		void SetStatus (string text)
		{
			StatusUpdate?.Invoke (this, new SoftwareItemStatusUpdateEventArgs { StatusText = text });
		}
	}
}
