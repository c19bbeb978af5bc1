/*
 * Static settings shared across the installer: hooks for the interaction UI and for pre- and
 * post-installation tasks, and a product name. Init brings up the web service layer.
 */
using System;
using MonoDevelop.Core.Web;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller {

	public static class Platform {
		public static Func<IUserInteractionState, InteractionUI> GetInteractionUI { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksSetupHandler { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksCleanupHandler { get; set; }

		static string productName;
		public static string ProductName {
			get {
				// A null or empty name reads back as "Unnamed Product".
				if (String.IsNullOrEmpty (productName))
					return "Unnamed Product";

				return productName;
			}
			set { productName = value; }
		}

		public static void Init ()
		{
			WebService.Initialize ();
		}
	}
}
