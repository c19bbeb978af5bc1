/*
 * Holds process-wide settings: a product name with a fallback, settable hooks for the interaction
 * UI and for post-installation setup and cleanup, and Init, which calls WebService.Initialize.
 */
using System;
using MonoDevelop.Core.Web;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	public static class Platform 
	{
		static string productName;

		public static Func<IUserInteractionState, InteractionUI> GetInteractionUI { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksSetupHandler { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksCleanupHandler { get; set; }

		public static string ProductName {
			get {
				// A null or empty name yields "Unnamed Product".
				if (String.IsNullOrEmpty (productName))
					return "Unnamed Product";

				return productName;
			}

			set {
				productName = value;
			}
		}

		public static void Init ()
		{
			WebService.Initialize ();
		}
	}
}
