using System.Windows.Forms;

namespace WindowsInstaller
{
	/// <summary>
	/// The browser control of ManualInstallationWindow; it uses WebBrowser's own members only.
	/// </summary>
	public class WebBrowser2 : WebBrowser
	{
	}
}
