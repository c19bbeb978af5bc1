/*
 * Drives the installer wizard end to end, one test per page or job: each test builds a scratch
 * Site with items and archives, writes its manifest, and starts a Session that runs the real
 * program on its own UI thread. Each Site must be written before the Session opens, because the
 * program reads the manifest at start. The tests step through pages with Next, Click and Answer,
 * wait on page names rather than fixed delays, and then check visible controls, the shared
 * InstallationState, files under Home, the fake programs' Calls and the part of the log this run
 * wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Wizard.UI;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xunit;

namespace WindowsInstaller.Tests
{
	/// <summary>
	/// One test for each job of the wizard, each through the running program.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Runs once with and once without --dnt; both runs must log the finished status, but only
		/// the run without the flag may log the two analytics events.
		/// </summary>
		[Theory]
		[InlineData (false)]
		[InlineData (true)]
		public void Start_ShowsWelcomeAndReportsOnExit (bool dnt)
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site, dnt ? new [] { "--dnt" } : new string [0])) {
					Assert.Equal ("WelcomePage", s.Page);
					string log = s.End ();
					Assert.Contains ("Installation status: WindowsInstallerFinished", log);
					Assert.Equal (!dnt, log.Contains ("Analytics event 'launchedInstaller'"));
					Assert.Equal (!dnt, log.Contains ("Analytics event 'completedInstaller'"));
				}
			}
		}

		/// <summary>
		/// Holding this named mutex before the program starts should make the program treat itself
		/// as a second instance. It then shows a message box, which is answered with OK, and ends
		/// without opening a wizard or logging the launch event.
		/// </summary>
		[Fact]
		public void Start_SecondInstance_ShowsMessageAndLeaves ()
		{
			using (var site = new Site ().Item ("a"))
			using (var held = new Mutex (true, "WindowsInstaller.Fabrikam")) {
				site.Write ();
				// This constructor does not wait for a wizard, because none is expected to appear.
				var s = new Session (new [] { "--manifest=" + site.Manifest, "--destdir=" + site.Home }, false);
				Session.Answer ("OK");
				string log = s.Join ();
				Assert.Empty (Session.Forms<InstallerWizard> ());
				Assert.DoesNotContain ("launchedInstaller", log);
				// The mutex is released on the thread that took it, before it is disposed.
				held.ReleaseMutex ();
			}
		}

		/// <summary>
		/// Throws from inside real window message handling, not from a direct call, so that the
		/// program's application-wide exception handler is what moves the wizard to ErrorPage.
		/// </summary>
		[Fact]
		public void Start_UnhandledException_GoesToErrorPageThatReturns ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					// A handler that throws while the window handles a message, as a click's would.
					s.Wizard.BeginInvoke ((Action) (() => {
						var page = s.Wizard.GetActivePage ();
						page.MouseUp += (o, e) => { throw new InvalidOperationException ("boom"); };
						var forms = typeof (Control).Assembly;
						var msg = forms.GetType ("System.Windows.Forms.Msg");
						// XplatUI and Msg are internal to the Windows Forms assembly, so they are
						// reached by reflection. The message is sent to the page's handle from
						// inside the BeginInvoke, on the wizard's own thread.
						forms.GetType ("System.Windows.Forms.XplatUI").GetMethod ("SendMessage", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new [] { typeof (IntPtr), msg, typeof (IntPtr), typeof (IntPtr) }, null)
							.Invoke (null, new object [] { page.Handle, Enum.ToObject (msg, 0x202), IntPtr.Zero, IntPtr.Zero });
					}));
					s.WaitPage ("ErrorPage");
					Assert.Contains ("boom", s.Text ("ErrorDetails"));
					Assert.Contains ("Installation status: UnhandledException", s.Log);
					// From the error page, Back must lead to the first page rather than leave the
					// wizard stuck.
					s.Click (s.Wizard.BackButton);
					s.WaitPage ("WelcomePage");
				}
			}
		}

		[Fact]
		public void Welcome_IsFirstAndNextGoesOn ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					Assert.Equal ("WelcomePage", s.Page);
					s.Next ();
					s.WaitPage ("XamarinEulaPage");
				}
			}
		}

		/// <summary>
		/// Next must start out disabled on the agreement page and become enabled only after the
		/// checkbox is clicked. The click is posted, so the test polls for the change instead of
		/// reading it at once.
		/// </summary>
		[Fact]
		public void Agreement_NextOnlyOnceAgreed ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.Next ();
					s.WaitPage ("XamarinEulaPage");
					Assert.False (s.Read (s.Wizard.NextButton, c => c.Enabled));
					s.Click ("AgreeCheckBox");
					Session.WaitUntil (() => s.Read (s.Wizard.NextButton, c => c.Enabled), "Next");
					s.Next ();
					s.WaitPage ("InstallInfoPage");
				}
			}
		}

		/// <summary>
		/// Each case writes a different manifest and names the page that detection should open by
		/// itself: XML cut short gives ErrorPage, an item with a VERSION already in Home gives
		/// CompletedPage, a selectable item gives product selection, and a closeProcess entry gives
		/// the interactions page.
		/// </summary>
		[Theory]
		[InlineData ("broken", "ErrorPage")]
		[InlineData ("installed", "CompletedPage")]
		[InlineData ("selectable", "ProductSelectionPage")]
		[InlineData ("interaction", "InteractionsPage")]
		[InlineData ("plain", "InstallInfoPage")]
		public void Detection_RunsAndMovesOnByItself (string manifest, string page)
		{
			using (var site = new Site ()) {
				site.Item ("a", manifest == "interaction" ? "<closeProcess name=\"devenv\" />" : "", manifest == "selectable" ? "selectable=\"true\"" : "");
				if (manifest == "installed")
					site.Installed ("a");
				site.Write (manifest == "broken" ? "<manifest><item" : null);
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage (page);
					// Detection has already moved on by this point, so its page is taken from the
					// wizard's page list and its message is read from there.
					var detection = s.Ui (() => s.Wizard.Pages.First (p => p.Name == "ComponentDetectionPage"));
					Assert.Contains ("components need to be installed", s.Text ("DetectionMessage", detection));
					if (manifest == "installed")
						Assert.True (s.Visible ("HaveEverythingAlready"));
				}
			}
		}

		/// <summary>
		/// The item has two options, Android selected and iOS not, and each option has its own
		/// archive at the site root.
		/// </summary>
		[Fact]
		public void ProductSelection_RowsUpdateTheSelectionAndWarn ()
		{
			using (var site = new Site ()) {
				site.Item ("sdk", "<option id=\"android\" name=\"Android\" selected=\"true\" url=\"a.zip\" /><option id=\"ios\" name=\"iOS\" selected=\"false\" url=\"i.zip\" />", "selectable=\"true\"");
				site.Archive ("a.zip");
				site.Archive ("i.zip");
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("ProductSelectionPage");
					var rows = s.Read (s.Find ("ProductsPanel"), c => c.Controls.Cast<Control> ().ToList ());
					// The panel holds one row for the item, followed by one row per option, in
					// manifest order.
					Assert.Equal (new [] { "Item sdk", "Android", "iOS" }, rows.Select (r => s.Read (r, c => c.Text)));
					var sdk = InstallationState.Instance.SoftwareItems ["sdk"];
					s.Click (s.Find ("ProductCheckBox", rows [1]));
					// Unchecking Android, the only selected option, brings up a box captioned
					// Warning. After OK, Android stays unselected in the shared state.
					Assert.Equal ("Warning", Session.Answer ("OK"));
					Assert.False (sdk.SelectionOptions [0].Selected);
					s.Click (s.Find ("ProductCheckBox", rows [2]));
					Session.WaitUntil (() => sdk.SelectionOptions [1].Selected, "iOS selected");
					// Clicking the item row off and then on again must leave Android selected,
					// both in its row control and in the state.
					s.Click (s.Find ("ProductCheckBox", rows [0]));
					s.Click (s.Find ("ProductCheckBox", rows [0]));
					Assert.True (s.Ui (() => ((SelectableProduct) rows [1]).IsSelected && sdk.SelectionOptions [0].Selected));
					s.Next ();
					s.WaitPage ("InstallInfoPage");
				}
			}
		}

		/// <summary>
		/// A long-running copy of sleep named devenv stands in for Visual Studio, so the
		/// closeProcess entry finds a process to wait for.
		/// </summary>
		[Fact]
		public void Interactions_HoldNextUntilVisualStudioIsForcedToQuit ()
		{
			using (var site = new Site ().Item ("a", "<closeProcess name=\"devenv\" />")) {
				site.Write ();
				var devenv = site.Run ("devenv");
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InteractionsPage");
					Assert.Equal ("Close Visual Studio", s.Ui (() => ((InternalWizardPage) s.Wizard.GetActivePage ()).Banner.Title));
					s.Next ();
					// Next is clicked but must not move on while devenv runs; the half-second
					// pause gives a page change time to happen if it wrongly would.
					Thread.Sleep (500);
					Assert.Equal ("InteractionsPage", s.Page);
					s.Click ("ForceVSQuit");
					// ForceVSQuit has to end the devenv process itself, within ten seconds.
					Assert.True (devenv.WaitForExit (10000));
					s.Next ();
					s.WaitPage ("InstallInfoPage");
				}
			}
		}

		/// <summary>
		/// Item a carries extra info and b does not. The info dialog is closed through the same
		/// Answer path that message boxes use, by its Close button's text.
		/// </summary>
		[Fact]
		public void InstallInfo_ListsComponentsWithExtraInfoAndBackDetectsAgain ()
		{
			using (var site = new Site ().Item ("a", "<info title=\"More about a\" subtitle=\"What a brings\" />").Item ("b")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					var items = s.Read (s.Find ("ComponentItemsPanel"), c => c.Controls.Cast<Control> ().ToList ());
					Assert.Equal (2, items.Count);
					s.Click (s.Find ("InfoLink", items [0]));
					ComponentExtraInfo info = null;
					Session.WaitUntil (() => (info = Session.Forms<ComponentExtraInfo> ().FirstOrDefault ()) != null, "extra info");
					Assert.Contains ("What a brings", (string) info.Invoke ((Func<string>) (() => info.Controls.Find ("Details", true) [0].Text)));
					Session.Answer (s.Read (info.Controls.Find ("Close", true) [0], c => c.Text).Replace ("&", ""));
					// Both items are marked installed before Back is clicked, so the detection
					// that Back runs again finds nothing left to do.
					site.Installed ("a").Installed ("b");
					s.Click (s.Wizard.BackButton);
					s.WaitPage ("CompletedPage");
					Assert.True (s.Visible ("HaveEverythingAlready"));
				}
			}
		}

		/// <summary>
		/// A size of 1 &lt;&lt; 60 bytes is 2^60, which is 2^20 = 1048576 when counted in TB (2^40
		/// bytes each); that is the only figure the DiskSpace list shows.
		/// </summary>
		[Fact]
		public void NotEnoughDiskSpace_ListsDrivesAndContinuesAnyway ()
		{
			using (var site = new Site ().Item ("a", size: 1L << 60)) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("NotEnoughDiskSpacePage");
					var rows = s.Read (s.Find ("DiskSpace"), c => ((ListView) c).Items.Cast<ListViewItem> ().Select (i => i.SubItems [1].Text).ToList ());
					Assert.Equal (new [] { "1048576TB" }, rows);
					Assert.False (s.Read (s.Wizard.NextButton, c => c.Enabled));
					s.Click ("ContinueAnyway");
					Session.WaitUntil (() => s.Read (s.Wizard.NextButton, c => c.Enabled), "Next");
					s.Next ();
					s.WaitPage ("InstallInfoPage");
					// Continuing anyway is recorded in the shared state as IgnoreDiskSpace.
					Assert.True (InstallationState.Instance.IgnoreDiskSpace);
				}
			}
		}

		/// <summary>
		/// One plain licence and one RTF licence. Each needs its own agreement click before Next
		/// works, and they come in item order; after the last one, both items are already
		/// installed.
		/// </summary>
		[Fact]
		public void Licences_EachInTurnNextOnlyOnceAgreed ()
		{
			using (var site = new Site ().Item ("a", "<license>Plain terms of a</license>").Item ("b", "<license rtf=\"true\">{\\rtf1\\ansi Rich terms of b\\par}</license>")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					s.Next ();
					foreach (string terms in new [] { "Plain terms of a", "Rich terms of b" }) {
						Session.WaitUntil (() => s.Page == "LicensePage" && s.Text ("LicenseText").Contains (terms), terms);
						Assert.False (s.Read (s.Wizard.NextButton, c => c.Enabled));
						s.Click ("AgreeCheckBox");
						Session.WaitUntil (() => s.Read (s.Wizard.NextButton, c => c.Enabled), "Next");
						s.Next ();
					}
					s.WaitPage ("CompletedPage");
				}
			}
		}

		[Fact]
		public void Progress_InstallsEachItemAndMovesOn ()
		{
			using (var site = new Site ().Item ("a").Item ("b")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					// The manifest is a file known to exist, so the completed page should offer
					// LaunchMonoDevelop.
					InstallationState.Instance.MonoDevelopPath = site.Manifest;
					s.Next ();
					s.WaitPage ("CompletedPage");
					Assert.True (s.Visible ("YouAreNowReady"));
					Assert.True (s.Visible ("LaunchMonoDevelop"));
					// Each archive is unpacked under Home/<id>, so b.zip's files/b.txt ends up at
					// Home/b/files/b.txt. A VERSION file of 1.0 is written for each item.
					Assert.Equal ("content of b.zip", File.ReadAllText (Path.Combine (site.Home, "b", "files", "b.txt")));
					Assert.Equal ("1.0", File.ReadAllText (Path.Combine (site.Home, "a", "VERSION")));
					var progress = s.Ui (() => s.Wizard.Pages.First (p => p.Name == "ProgressPage"));
					Assert.Equal (2, s.Read (s.Find ("ProgressPanel", progress), c => c.Controls.Count));
					Assert.Contains ("Installation status: Success", s.End ());
				}
			}
		}

		/// <summary>
		/// With a.zip deleted the download fails. The log must show a third attempt, and exactly
		/// one error must be posted before RetryOperations appears.
		/// </summary>
		[Fact]
		public void Progress_FailureTriesThreeTimesPostsAnErrorAndRetries ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				File.Delete (Path.Combine (site.Root, "a.zip"));
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					s.Next ();
					s.WaitPage ("ProgressPage");
					Session.WaitUntil (() => s.Visible ("RetryOperations"), "retry");
					Assert.Contains ("Retrying installation (attempt #3", s.Log);
					Assert.Single (InstallationState.Instance.PostedErrors);
					site.Archive ("a.zip");
					var retry = s.Find ("RetryOperations");
					Assert.True (s.Read (s.Wizard.NextButton, c => c.Enabled));
					// The retry click and the read of Next run in a single UI call, so Next is
					// checked as disabled right after the retry begins. Next was enabled while the
					// error stood.
					Assert.False (s.Ui (() => { Session.Call (retry, "OnClick", EventArgs.Empty); return s.Wizard.NextButton.Enabled; }));
					s.WaitPage ("CompletedPage");
					Assert.True (File.Exists (Path.Combine (site.Home, "a", "files", "a.txt")));
				}
			}
		}

		/// <summary>
		/// This skips the earlier pages by setting Failure and jumping straight to CompletedPage on
		/// the UI thread. ViewLog then opens the log file through the fake xdg-open.
		/// </summary>
		[Fact]
		public void Completed_ErrorsMessageAndViewLog ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.Ui (() => {
						InstallationState.Instance.Failure = true;
						s.Wizard.SetActivePage ("CompletedPage");
					});
					Assert.True (s.Visible ("ErrorsOccuredLabel"));
					Assert.False (s.Visible ("YouAreNowReady"));
					s.Click ("ViewLog");
					Session.WaitUntil (() => site.Calls.Contains ("xdg-open " + Session.LogPath), "the log opened");
					string log = s.End ();
					Assert.Contains ("Analytics event 'installCrashed'", log);
					Assert.Matches ("Installation status: (Failed|Failure)", log);
				}
			}
		}

		[Fact]
		public void PostedError_ShowsSummaryFinishOnlyAndManualInstructions ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					// The error is posted from the test thread, not the UI thread. The page must
					// then show it in a visible label, leave only Finish enabled, and open the
					// manual installation window with an error intro.
					ErrorService.Instance.Post ("Disk on fire");
					Assert.True (s.Ui (() => s.Wizard.GetActivePage ().Controls.OfType<Label> ().Any (l => l.Visible && l.Text == "Disk on fire")));
					Assert.True (s.Read (s.Wizard.FinishButton, c => c.Enabled));
					Assert.False (s.Read (s.Wizard.NextButton, c => c.Enabled));
					var window = Session.Forms<ManualInstallationWindow> ().Single ();
					Assert.StartsWith ("An error has occurred.", s.Text ("IntroLabel", window));
					s.Click (s.Ui (() => ((InternalWizardPage) s.Wizard.GetActivePage ()).MoreErrorInfoLink));
					s.WaitPage ("ErrorPage");
					Assert.Contains ("Disk on fire", s.Text ("ErrorDetails"));
				}
			}
		}

		/// <summary>
		/// a's archive is deleted and b is already installed. The manual instructions must
		/// therefore list only a, with three local links: a's archive, a's destination folder and
		/// a's setup program.
		/// </summary>
		[Fact]
		public void ManualInstructions_FromTheSystemMenuWithLocalLinks ()
		{
			using (var site = new Site ().Item ("a", "<run path=\"setup\" />").Item ("b").Installed ("b")) {
				site.Write ();
				File.Delete (Path.Combine (site.Root, "a.zip"));
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("InstallInfoPage");
					s.Ui (() => {
						// The message is passed straight to the wizard's WndProc, standing for the
						// system menu entry that opens the manual instructions window without any
						// error.
						var m = Message.Create (s.Wizard.Handle, 0x112, (IntPtr) 1, IntPtr.Zero);
						s.Wizard.GetType ().GetMethod ("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke (s.Wizard, new object [] { m });
					});
					var window = Session.Forms<ManualInstallationWindow> ().Single ();
					Assert.DoesNotContain ("An error", s.Text ("IntroLabel", window));
					var browser = (WebBrowser) s.Find ("BrowserPanel", window).Controls [0];
					string html = s.Read (browser, c => ((WebBrowser) c).DocumentText);
					Assert.Contains ("Item a", html);
					Assert.DoesNotContain ("Item b", html);
					var links = System.Text.RegularExpressions.Regex.Matches (html, "href=\"((?:fileopen|run):[^\"]+)\"").Cast<System.Text.RegularExpressions.Match> ().Select (m => System.Net.WebUtility.HtmlDecode (m.Groups [1].Value)).ToList ();
					Assert.Equal (3, links.Count);
					string archive = new Uri (links [0]).LocalPath.Substring (1);
					File.Delete (archive);
					// The archive is gone, so opening its link must not create a folder in its
					// place; explorer.exe is shown its parent folder instead.
					s.Ui (() => browser.Navigate (links [0]));
					Assert.False (Directory.Exists (archive));
					Assert.Contains ("explorer.exe " + Path.GetDirectoryName (archive) + "/\n", site.Calls);
					s.Ui (() => browser.Navigate (links [1]));
					// Opening the destination link creates Home/a if it is missing, then shows
					// that folder in explorer.exe.
					Assert.True (Directory.Exists (Path.Combine (site.Home, "a")));
					Assert.Contains ("explorer.exe " + Path.Combine (site.Home, "a") + "/", site.Calls);
					// A fake setup program is placed in Home/a before the run link is followed, so
					// the call it records proves the program was launched.
					site.FakeProgram ("setup", Path.Combine (site.Home, "a"));
					s.Ui (() => browser.Navigate (links [2]));
					Assert.Contains ("setup", site.Calls.Replace ("explorer.exe", ""));
					s.Click (s.Find ("OpenLogButton", window));
					Session.WaitUntil (() => site.Calls.Contains ("xdg-open " + Session.LogPath), "the log opened");
					s.Click (s.Find ("CloseButton", window));
					Session.WaitUntil (() => !Session.Forms<ManualInstallationWindow> ().Any (), "the window closed");
				}
			}
		}

		/// <summary>
		/// Answering No to the cancel box keeps the program running on the same page. Answering Yes
		/// ends it, and the log records the page it was on, the cancel event and an aborted status.
		/// </summary>
		[Fact]
		public void Cancel_AsksAndRecordsThePage ()
		{
			using (var site = new Site ().Item ("a")) {
				site.Write ();
				using (var s = new Session (site)) {
					s.Click (s.Wizard.CancelButton);
					Session.Answer ("No");
					Thread.Sleep (300);
					Assert.True (s.Running);
					Assert.Equal ("WelcomePage", s.Page);
					s.Click (s.Wizard.CancelButton);
					Session.Answer ("Yes");
					string log = s.Join ();
					Assert.Contains ("User cancelled the installation while on page: WelcomePage", log);
					Assert.Matches ("Installation status: (Cancelled|Aborted)", log);
					Assert.Contains ("Analytics event 'installCancelled'", log);
					Assert.Contains ("abortedOnPage=WelcomePage", log);
				}
			}
		}
	}
}
