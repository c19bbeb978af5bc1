/*
 * Two xUnit tests drive the installer wizard against a generated Site through a Session, reading
 * controls on the UI thread via Ui and Read. One test checks that interaction pages skip an item
 * deselected mid-way, the other that an option already on disk shows as disabled.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Wizard.UI;
using Xamarin.Web.Installer;
using Xunit;

namespace WindowsInstaller.Tests
{
	/// <summary>
	/// The rules that the jobs rest on, where the job tests do not already take their path.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Each item gets this interaction, so each one would show its own interaction page.
		/// </summary>
		const string CloseDevenv = "<closeProcess name=\"devenv\" />";

		[Fact]
		public void Interactions_StepOverTheInteractionOfADeselectedItem ()
		{
			// Only b is selectable, so b is the only item the test can deselect.
			using (var site = new Site ().Item ("a", CloseDevenv).Item ("b", CloseDevenv, "selectable=\"true\"").Item ("c", CloseDevenv)) {
				site.Write ();
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("ProductSelectionPage");
					s.Next ();
					s.WaitPage ("InteractionsPage");
					// Every interaction shares InteractionsPage, so the banner subtitle is what
					// tells them apart.
					Func<string> subtitle = () => s.Ui (() => ((InternalWizardPage) s.Wizard.GetActivePage ()).Banner.Subtitle);
					Assert.Contains ("Item a", subtitle ());
					// Deselecting b while a's page is still shown should make the next Next skip b
					// and go to c.
					s.Ui (() => InstallationState.Instance.SoftwareItems ["b"].SelectedForInstallation = false);
					s.Next ();
					Session.WaitUntil (() => subtitle ().Contains ("Item c"), "the interaction of c");
					s.Next ();
					s.WaitPage ("InstallInfoPage");
				}
			}
		}

		[Fact]
		public void ProductSelection_InstalledOptionRowIsDisabled ()
		{
			using (var site = new Site ().Item ("sdk", "<option id=\"ios\" name=\"iOS\" url=\"i.zip\" />", "selectable=\"true\"")) {
				site.Archive ("i.zip");
				site.Write ();
				// This directory under Home is what makes the option count as already installed.
				System.IO.Directory.CreateDirectory (System.IO.Path.Combine (site.Home, "sdk", "ios"));
				using (var s = new Session (site)) {
					s.ToDetection ();
					s.WaitPage ("ProductSelectionPage");
					var row = s.Read (s.Find ("ProductsPanel"), c => c.Controls [1]);
					Assert.Equal ("iOS (already installed)", s.Read (row, c => c.Text));
					Assert.False (s.Read (row, c => c.Enabled));
				}
			}
		}
	}
}
