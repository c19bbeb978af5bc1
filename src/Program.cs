/*
 * The start of the installer wizard: Main hands the command line to ProgramBase.CommonMain, and
 * PlatformInit fills in the Platform hooks the pages read.
 */
using System;

using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	class Program : ProgramBase
	{
		[STAThread]
		static void Main (string[] args)
		{
			new Program ().CommonMain ("WindowsInstaller.Fabrikam", args);
		}

		protected override void PlatformInit ()
		{
			Platform.Init ();
			Platform.ProductName = "Fabrikam SDK";
			// The only interaction the items ask for is closing Visual Studio.
			Platform.GetInteractionUI = state => new InteractionUI {
				Title = "Close Visual Studio",
				Subtitle = String.Format ("Visual Studio must not run while {0} is installed", state.Owner.Name),
				Control = new KillVSInteraction ()
			};
		}
	}
}
