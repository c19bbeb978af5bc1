using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WindowsInstaller;
using Xamarin.Web.Installer;
using Xunit;

namespace WindowsInstaller.Tests
{
	/// <summary>
	/// A scratch folder with a manifest, its archives, a destdir (Home) and a bin folder that goes
	/// first in PATH, where fake programs record how they were called in Calls.
	/// </summary>
	sealed class Site : IDisposable
	{
		public readonly string Root, Home, Manifest, Bin;
		readonly List<string> items = new List<string> ();
		readonly List<Process> processes = new List<Process> ();

		public Site ()
		{
			Root = Path.Combine (Path.GetTempPath (), "wi-test-" + Guid.NewGuid ().ToString ("N"));
			Home = Path.Combine (Root, "home");
			Bin = Path.Combine (Root, "bin");
			Manifest = Path.Combine (Root, "manifest.xml");
			Directory.CreateDirectory (Home);
			Directory.CreateDirectory (Bin);
			string path = Environment.GetEnvironmentVariable ("PATH");
			Environment.SetEnvironmentVariable ("PATH", Bin + ":" + String.Join (":", path.Split (':').Where (p => !p.Contains ("wi-test-"))));
			FakeProgram ("xdg-open");
			FakeProgram ("explorer.exe");
		}

		public string Calls {
			get { string f = Path.Combine (Root, "calls"); return File.Exists (f) ? File.ReadAllText (f) : String.Empty; }
		}

		public Site Item (string id, string body = "", string attributes = "", long size = 1024)
		{
			items.Add ($"<item id=\"{id}\" name=\"Item {id}\" version=\"1.0\" path=\"{id}\" installSize=\"{size}\" {attributes}><archive url=\"{id}.zip\" />{body}</item>");
			Archive (id + ".zip");
			return this;
		}

		public void Archive (string name)
		{
			string zip = Path.Combine (Root, name);
			File.Delete (zip);
			using (var archive = ZipFile.Open (zip, ZipArchiveMode.Create))
			using (var writer = new StreamWriter (archive.CreateEntry ("files/" + Path.ChangeExtension (name, ".txt")).Open ()))
				writer.Write ("content of " + name);
		}

		public Site Installed (string id, string version = "1.0")
		{
			Directory.CreateDirectory (Path.Combine (Home, id));
			File.WriteAllText (Path.Combine (Home, id, "VERSION"), version);
			return this;
		}

		public void Write (string text = null)
		{
			File.WriteAllText (Manifest, text ?? "<manifest>" + String.Concat (items) + "</manifest>");
		}

		/// <summary>
		/// A shell script that appends its name and arguments to Calls.
		/// </summary>
		public string FakeProgram (string name, string dir = null)
		{
			string file = Path.Combine (dir ?? Bin, name);
			File.WriteAllText (file, $"#!/bin/sh\necho \"{name} $*\" >> '{Path.Combine (Root, "calls")}'\n");
			Process.Start ("chmod", "+x '" + file + "'").WaitForExit ();
			return file;
		}

		/// <summary>
		/// Starts a long-running process under the given name.
		/// </summary>
		public Process Run (string name)
		{
			string file = Path.Combine (Root, name);
			File.Copy ("/bin/sleep", file, true);
			var process = Process.Start (file, "300");
			processes.Add (process);
			return process;
		}

		public void Dispose ()
		{
			foreach (var process in processes.Where (p => !p.HasExited))
				process.Kill ();
		}
	}

	/// <summary>
	/// One run of the program, started through its entry point on a UI thread of its own as the
	/// README's start command starts it, with --manifest and --destdir of the site.
	/// </summary>
	sealed class Session : IDisposable
	{
		public static readonly string LogPath = Path.Combine (Path.GetTempPath (), "WindowsInstaller.log");
		readonly Thread thread;
		readonly long logStart;
		Exception failure;

		public InstallerWizard Wizard { get; private set; }

		public Session (Site site, params string[] options)
			: this (new [] { "--manifest=" + site.Manifest, "--destdir=" + site.Home }.Concat (options).ToArray (), true)
		{
		}

		public Session (string[] args, bool waitForWizard)
		{
			Utilities.DisableAnalytics = Utilities.WixMode = Utilities.ForceManifestFromResources = false;
			Utilities.UserName = Utilities.UserSid = Utilities.HomeDirectory = Utilities.ForcedManifestUrl = null;
			// Each run subscribes its own handler; the earlier runs' handlers hold closed wizards.
			foreach (var field in typeof (Application).GetFields (BindingFlags.Static | BindingFlags.NonPublic).Where (f => f.FieldType == typeof (System.Threading.ThreadExceptionEventHandler)))
				field.SetValue (null, null);
			logStart = File.Exists (LogPath) ? new FileInfo (LogPath).Length : 0;
			thread = new Thread (() => {
				// Executed as the program, so that it is the entry assembly.
				try {
					AppDomain.CurrentDomain.ExecuteAssembly (typeof (InstallerWizard).Assembly.Location, args);
				} catch (Exception ex) {
					failure = ex;
				}
			});
			thread.SetApartmentState (ApartmentState.STA);
			thread.Start ();
			if (!waitForWizard)
				return;
			WaitUntil (() => (Wizard = Forms<InstallerWizard> ().FirstOrDefault ()) != null && Wizard.IsHandleCreated || !thread.IsAlive, "the wizard");
			if (failure != null)
				throw new Exception ("The program failed", failure);
			WaitUntil (() => Page != null, "the first page");
		}

		public static IEnumerable<T> Forms<T> () where T : Form
		{
			try {
				return Application.OpenForms.OfType<T> ().ToList ();
			} catch (InvalidOperationException) {
				return new T [0];
			}
		}

		public static void WaitUntil (Func<bool> condition, string what, int seconds = 60)
		{
			var watch = Stopwatch.StartNew ();
			while (!condition ()) {
				if (watch.Elapsed.TotalSeconds > seconds)
					throw new TimeoutException ("Waited in vain for " + what);
				Thread.Sleep (50);
			}
		}

		public T Ui<T> (Func<T> f)
		{
			return (T) Wizard.Invoke (f);
		}

		public void Ui (Action a)
		{
			Wizard.Invoke (a);
		}

		public string Page {
			get { return Ui (() => Wizard.GetActivePage ()?.Name); }
		}

		public global::Wizard.UI.WizardPage ActivePage {
			get { return Ui (() => Wizard.GetActivePage ()); }
		}

		public void WaitPage (string name)
		{
			WaitUntil (() => Page == name, "page " + name + " (now on " + Page + ")");
		}

		/// <summary>
		/// The control of that name on the active page, or on the given form.
		/// </summary>
		public Control Find (string name, Control within = null)
		{
			return Ui (() => (within ?? Wizard.GetActivePage ()).Controls.Find (name, true).FirstOrDefault ());
		}

		public T Read<T> (Control control, Func<Control, T> read)
		{
			return Ui (() => read (control));
		}

		public bool Visible (string name)
		{
			return Read (Find (name), c => c.Visible);
		}

		public string Text (string name, Control within = null)
		{
			return Read (Find (name, within), c => c.Text);
		}

		/// <summary>
		/// Clicks as the user does, without waiting for what the click opens.
		/// </summary>
		public void Click (Control control)
		{
			Wizard.BeginInvoke ((Action) (() => {
				var link = control as LinkLabel;
				if (link != null)
					Call (link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs (link.Links [0]));
				else
					Call (control, "OnClick", EventArgs.Empty);
			}));
		}

		public void Click (string name)
		{
			Click (Find (name));
		}

		public void Next ()
		{
			Assert.True (Read (Wizard.NextButton, c => c.Enabled), "Next is enabled on " + Page);
			Click (Wizard.NextButton);
		}

		public static object Call (object target, string method, params object[] args)
		{
			return target.GetType ().GetMethod (method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, args.Select (a => a.GetType ()).ToArray (), null).Invoke (target, args);
		}

		/// <summary>
		/// Through the welcome and agreement pages to the detection.
		/// </summary>
		public void ToDetection ()
		{
			Next ();
			WaitPage ("XamarinEulaPage");
			Click ("AgreeCheckBox");
			WaitUntil (() => Read (Wizard.NextButton, c => c.Enabled), "agreement");
			Next ();
		}

		/// <summary>
		/// Presses the button of that text on the message box or dialog that is open, and returns
		/// its caption.
		/// </summary>
		public static string Answer (string button)
		{
			Form box = null;
			Button target = null;
			WaitUntil (() => (box = Forms<Form> ().FirstOrDefault (f => !(f is InstallerWizard) && (target = f.Controls.OfType<Button> ().FirstOrDefault (b => b.Text.Replace ("&", "") == button)) != null)) != null, "a box with " + button);
			return (string) box.Invoke ((Func<string>) (() => {
				Call (target, "OnClick", EventArgs.Empty);
				return box.Text;
			}));
		}

		public bool Running {
			get { return thread.IsAlive; }
		}

		/// <summary>
		/// What this run has logged so far.
		/// </summary>
		public string Log {
			get {
				using (var stream = new FileStream (LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					stream.Position = Math.Min (logStart, stream.Length);
					return new StreamReader (stream, Encoding.UTF8).ReadToEnd ();
				}
			}
		}

		/// <summary>
		/// Waits for the run to end by itself, and returns its log.
		/// </summary>
		public string Join ()
		{
			Assert.True (thread.Join (TimeSpan.FromSeconds (60)), "the program ended");
			if (failure != null)
				throw new Exception ("The program failed", failure);
			return Log;
		}

		/// <summary>
		/// Ends the run as the application's exit does, and returns its log.
		/// </summary>
		public string End ()
		{
			if (thread.IsAlive)
				Wizard.BeginInvoke ((Action) Application.ExitThread);
			return Join ();
		}

		public void Dispose ()
		{
			if (thread.IsAlive)
				End ();
		}
	}
}
