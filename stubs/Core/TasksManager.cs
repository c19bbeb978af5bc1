/*
 * Stand-in for the outside installer core's task manager and download service. The initial task
 * detects the manifest's items under destdir; the download service copies each queued archive
 * from its file: or http: URL into a cache folder on one background thread, reporting the bytes
 * actually read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class TasksManager
	{
		public static TasksManager Instance { get; internal set; } = new TasksManager ();

		public DownloadService DownloadService { get; } = new DownloadService ();
		public Task InitialTask { get; private set; }
		public event Action<string> InitialTaskProgress;

		/// <summary>
		/// Starts the task when nobody has yet, then waits for it.
		/// </summary>
		public void WaitForTask (Task task, string name)
		{
			Log.Debug ("Waiting for task '{0}'", name);
			if (task.Status == TaskStatus.Created)
				task.Start ();
			task.Wait ();
		}

		internal void PrepareDetection ()
		{
			InitialTask = new Task (Detect);
		}

		public void DetectComponents ()
		{
			PrepareDetection ();
			InitialTask.Start ();
		}

		void Detect ()
		{
			var state = InstallationState.Instance;
			state.DetectionComplete = false;
			try {
				foreach (var si in state.SoftwareItems.Values) {
					InitialTaskProgress?.Invoke (String.Format ("Checking {0}...", si.Name));
					((SoftwareItem) si).Detect ();
				}
				Utilities.UpdateSoftwareItemsInstallationState ();
				InitialTaskProgress?.Invoke (String.Format ("{0} of {1} components need to be installed.", state.NumberOfInstallations, state.SoftwareItems.Count));
			} catch (Exception ex) {
				Log.Exception ("Detection failed", ex);
				state.DetectionException = ex;
			} finally {
				state.DetectionComplete = true;
			}
		}

		/// <summary>
		/// Fails, starting nothing, while a drive lacks the space the installation needs and the
		/// user has not chosen to ignore it.
		/// </summary>
		public bool StartDownloads ()
		{
			if (!InstallationState.Instance.IgnoreDiskSpace && Utilities.GetDrivesWithoutEnoughSpace () != null)
				return false;
			DownloadService.Start ();
			return true;
		}

		public void Stop ()
		{
			DownloadService.Stop ();
		}
	}

	public class DownloadServiceProgressUpdateEventArgs : EventArgs
	{
		public ulong Downloaded { get; set; }
		public ulong TotalToDownload { get; set; }
		public ulong UrlDownloadSize { get; set; }
		public double Speed { get; set; }
		public string Url { get; set; }
	}

	class Download
	{
		public Download (string owner, Uri url)
		{
			Url = url;
			CachePath = Path.Combine (Path.GetTempPath (), "installer-cache", owner + "-" + Path.GetFileName (url.LocalPath));
		}

		public Uri Url { get; private set; }
		public string CachePath { get; private set; }
		public string Subdirectory { get; set; }
		public long Size { get; set; }
		public bool Failed { get; set; }
		public ManualResetEvent Finished { get; } = new ManualResetEvent (false);
	}

	public class DownloadService
	{
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadStart;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadEnd;

		readonly Queue<Download> queue = new Queue<Download> ();
		Thread worker;
		volatile bool stopping;
		ulong downloaded, total;

		internal void Enqueue (Download download)
		{
			download.Failed = false;
			download.Finished.Reset ();
			InstallationState.Instance.DownloadFailure = false;
			download.Size = GetSize (download.Url);
			lock (queue) {
				queue.Enqueue (download);
				total += (ulong) Math.Max (download.Size, 0);
			}
		}

		static long GetSize (Uri url)
		{
			try {
				var request = WebRequest.Create (url);
				if (!url.IsFile)
					request.Method = "HEAD";
				using (var response = request.GetResponse ())
					return response.ContentLength;
			} catch (Exception) {
				return 0;
			}
		}

		internal void Start ()
		{
			lock (queue) {
				if (worker != null || queue.Count == 0)
					return;
				stopping = false;
				worker = new Thread (Run) { IsBackground = true, Name = "Downloads" };
				worker.Start ();
			}
		}

		internal void Stop ()
		{
			stopping = true;
			worker?.Join (2000);
		}

		void Run ()
		{
			var watch = Stopwatch.StartNew ();
			Raise (DownloadStart, null, 0, watch);
			while (true) {
				Download download;
				lock (queue) {
					if (queue.Count == 0 || stopping) {
						worker = null;
						downloaded = total = 0;
						break;
					}
					download = queue.Dequeue ();
				}
				Fetch (download, watch);
			}
			Raise (DownloadEnd, null, 0, watch);
		}

		void Fetch (Download download, Stopwatch watch)
		{
			string url = download.Url.ToString ();
			try {
				Log.Info ("Downloading {0} to {1}", url, download.CachePath);
				Directory.CreateDirectory (Path.GetDirectoryName (download.CachePath));
				using (var response = WebRequest.Create (download.Url).GetResponse ())
				using (var input = response.GetResponseStream ())
				using (var output = File.Create (download.CachePath)) {
					var buffer = new byte [64 * 1024];
					int read;
					while ((read = input.Read (buffer, 0, buffer.Length)) > 0 && !stopping) {
						output.Write (buffer, 0, read);
						downloaded += (ulong) read;
						Raise (ProgressUpdate, url, (ulong) response.ContentLength, watch);
					}
				}
				if (stopping)
					throw new OperationCanceledException ("Downloads stopped");
			} catch (Exception ex) {
				Log.Exception ("Download of {0} failed", ex, url);
				download.Failed = true;
				InstallationState.Instance.DownloadFailure = true;
			} finally {
				download.Finished.Set ();
			}
		}

		void Raise (EventHandler<DownloadServiceProgressUpdateEventArgs> handler, string url, ulong urlSize, Stopwatch watch)
		{
			try {
				handler?.Invoke (this, new DownloadServiceProgressUpdateEventArgs {
					Downloaded = downloaded,
					TotalToDownload = Math.Max (total, downloaded),
					UrlDownloadSize = urlSize,
					Speed = downloaded / Math.Max (watch.Elapsed.TotalSeconds, 0.001),
					Url = url,
				});
			} catch (Exception ex) {
				Log.Exception ("Download progress handler failed", ex);
			}
		}
	}
}
