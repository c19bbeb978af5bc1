/*
 * Stand-ins for parts of the outside installer core: the renderer of the manual installation
 * instructions, the Visual Studio detector and the command runner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Writes, per item, its download links with a fileopen: link that reveals each downloaded
	/// archive, a fileopen: link to the folder its archives go to
	/// and, when the manifest names one, a run: link to its setup program, and remembers them.
	/// </summary>
	public class InstallationDocsRenderer
	{
		readonly HashSet<string> knownUrls = new HashSet<string> ();

		public void Render (IList<ISoftwareItem> items, TextWriter writer, string title)
		{
			if (items.Count == 0)
				return;
			writer.WriteLine ("<html><head><title>{0}</title></head><body>", WebUtility.HtmlEncode (title ?? "Manual installation instructions"));
			foreach (var item in items.OfType<SoftwareItem> ()) {
				writer.WriteLine ("<h2>{0} {1}</h2><ol>", WebUtility.HtmlEncode (item.Name), WebUtility.HtmlEncode (item.VersionFull));
				foreach (var archive in item.Archives)
					writer.WriteLine ("<li>Download {0} to {1}</li>", Link (archive.Url.ToString (), Path.GetFileName (archive.Url.LocalPath)), Link ("fileopen:///" + UrlPath (archive.CachePath) + "?dir=0&file=1", archive.CachePath));
				writer.WriteLine ("<li>Extract it into {0}</li>", Link ("fileopen:///" + UrlPath (item.InstallDirectory) + "?dir=1", item.InstallDirectory));
				if (item.RunPath != null) {
					string run = Path.Combine (item.InstallDirectory, item.RunPath);
					writer.WriteLine ("<li>Run {0}</li>", Link ("run:////" + UrlPath (run), run));
				}
				writer.WriteLine ("</ol>");
			}
			writer.WriteLine ("</body></html>");
		}

		static string UrlPath (string path)
		{
			return path.Replace ('\\', '/');
		}

		string Link (string url, string text)
		{
			var uri = new Uri (url);
			knownUrls.Add (uri.ToString ());
			return String.Format ("<a href=\"{0}\">{1}</a>", WebUtility.HtmlEncode (uri.AbsoluteUri), WebUtility.HtmlEncode (text));
		}

		public bool IsKnownUrl (string url)
		{
			return knownUrls.Contains (url);
		}
	}

	public class VisualStudioDetector
	{
		public static readonly VisualStudioDetector VS2012 = new VisualStudioDetector ("11.0");
		public static readonly VisualStudioDetector VS2013 = new VisualStudioDetector ("12.0");
		public static readonly VisualStudioDetector VS2015 = new VisualStudioDetector ("14.0");

		VisualStudioDetector (string version)
		{
			Version = version;
			string programFiles = Environment.GetEnvironmentVariable ("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable ("ProgramFiles");
			if (!String.IsNullOrEmpty (programFiles))
				DevenvPath = Path.Combine (programFiles, "Microsoft Visual Studio " + version, "Common7", "IDE", "devenv.exe");
		}

		public string Version { get; private set; }
		public string DevenvPath { get; private set; }

		public bool IsPresent {
			get { return DevenvPath != null && File.Exists (DevenvPath); }
		}
	}
}

namespace Xamarin.Installer.Common
{
	public static class CommonUtilities
	{
		/// <summary>
		/// Runs the command with its arguments and waits for it; false when it cannot start.
		/// </summary>
		public static bool RunCommand (string command, out int exitCode, bool quiet = false, string[] args = null)
		{
			exitCode = -1;
			string arguments = String.Join (" ", (args ?? new string [0]).Select (a => "\"" + a.Replace ("\"", "\\\"") + "\""));
			try {
				using (var process = Process.Start (new ProcessStartInfo (command, arguments) { UseShellExecute = false, CreateNoWindow = quiet })) {
					process.WaitForExit ();
					exitCode = process.ExitCode;
					return true;
				}
			} catch (Exception ex) {
				Xamarin.Web.Installer.Log.Exception ("Failed to run {0} {1}", ex, command, arguments);
				return false;
			}
		}
	}
}
