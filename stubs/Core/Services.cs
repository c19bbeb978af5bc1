/*
 * Plain stand-ins for services of the outside installer core that are not rebuilt here: analytics
 * writes its events to the installation log and sends nothing, the web service has nothing to set
 * up, and UacHelper tells whether the process runs as root or administrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Xamarin.Analytics;

namespace Xamarin.Analytics
{
	public enum AnalyticsEnable
	{
		Disabled,
		Default,
		Prompt,
	}
}

namespace MonoDevelop.Core.Web
{
	public static class WebService
	{
		public static void Initialize ()
		{
			Xamarin.Web.Installer.Log.Debug ("Web service stand-in: nothing to initialize.");
		}
	}
}

namespace Xamarin.Web.Installer
{
	public static class Analytics
	{
		static AnalyticsEnable mode = AnalyticsEnable.Disabled;

		internal static void Start (AnalyticsEnable analyticsMode)
		{
			mode = analyticsMode;
			Log.Info ("Analytics mode: {0}", mode);
		}

		public static void Event (string name, IDictionary<string, object> data = null)
		{
			if (mode == AnalyticsEnable.Disabled)
				return;
			string details = data == null ? String.Empty : String.Join (", ", data.Select (kvp => kvp.Key + "=" + kvp.Value));
			Log.Info ("Analytics event '{0}' {1}", name, details);
		}

		public static void Stop ()
		{
			mode = AnalyticsEnable.Disabled;
		}
	}

	public static class UacHelper
	{
		[DllImport ("libc")]
		static extern uint geteuid ();

		public static bool IsProcessElevated {
			get {
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					return geteuid () == 0;
				return new WindowsPrincipal (WindowsIdentity.GetCurrent ()).IsInRole (WindowsBuiltInRole.Administrator);
			}
		}
	}
}
